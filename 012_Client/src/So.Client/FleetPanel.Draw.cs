/*
 * Draws the Fleet panel each frame from the fleet snapshot held by the IFleetControl, either as
 * its own window or inside an area a host hands in. Without a snapshot it shows only the loading
 * or retry line. With one it either hands off to the yard tab, or stacks sections top to bottom:
 * range and caps, paging, resume, drone filter, berth, shipyard purchase, the flown hull, yard
 * orders and wrecks. It then fills a ship list on the left and a detail card on the right. The
 * running y offset is advanced by each section in turn, so reordering blocks moves everything
 * below them. Fields such as _selected, _saleOpen, _families, _split, _naming, _lastAction and
 * _wrecksAsked keep state between frames, and each player action goes through Act with a short
 * label.
 */
using SystemMath = System.Math;
using Contracts = So.Contracts;

using System;
using System.Linq;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Licences;
using So.Sim.Skills;
using So.Sim.Fitting;
using So.UI;

namespace So.Client;

/// <summary>The Fleet panel: your ships, what each is doing, and the standing orders.</summary>
internal sealed partial class FleetPanel : IFullPanel
   {
    /// <summary>Draws the Fleet panel: the list of your other ships and your orders to them.</summary>
    public void Draw(UiContext ui, UiFont title, UiFont body, UiFont small, IFleetControl online, UiRect? area = null)
      {
        // A closed panel returns before anything else, so _names is only refreshed on frames where
        // the panel is open.
        if (!Open)
            return;
        // Stored before the loading check below, so it is current even on frames that stop at the
        // loading line.
        _names = online;
        float s = ui.Scale, pad = 18f * s;
        // Embedded drawing skips the window chrome and, further down, the shipyard purchase
        // button.
        bool embedded = area != null;
        using var win = ui.WindowScope();
        UiRect r;
        float top;
        // With a given area the host owns the frame; the panel uses the whole area and starts at
        // its top edge.
        if (area is { } ar)
          {
            r = ar;
            top = r.Y;
          }
        else
          {
            // The standalone window resets YardTab on every frame before the check below, so the
            // yard tab can only stay shown when the panel is embedded.
            YardTab = false;
            r = HudChrome.FullPanel(ui, 1180f * s, 700f * s);
            PanelChrome.BeginWindow(ui, "fleet", ref r, title, pad);
            var fh = PanelChrome.Begin(ui, r, title, body, Loc.T("Fleet"), "fleet", pad);
            if (fh.Closed) Close();
            PanelChrome.Hint(ui, ref fh, small, GameAction.Fleet);
            top = fh.Below;
          }
        float w = r.W;
        var fleet = online.Fleet;
        // A null fleet means no snapshot has arrived yet; everything after this point needs one.
        if (fleet is null)
          {
            // Not a blank panel while the first answer is on its way.
            if (_load.Draw(ui, body, small, r.X + pad, top + 20f * s, Loc.T("Loading your fleet…"),
                Loc.T("Couldn't load your fleet, try again."), Loc.T("Retry loading your fleet"), "fleet.retry", online.LastReceipt))
                _load.Asked(online.QueryFleet());
            return;
          }
        // Reached only with a snapshot in hand, so the loading state is marked finished before any
        // drawing that depends on it.
        _load.Loaded();
        float y = top + 6.0f * s;
        // The yard tab replaces the whole list and card, but the answer line is still drawn so
        // replies to yard actions stay visible.
        if (YardTab)
          {
            DrawYardTab(ui, body, small, online, fleet, r, y);
            DrawAnswer(ui, small, online, r);
            return;
          }

        // MineCargoShare is formatted as a percentage, so 0.75 reads "75%"; the last slot shows
        // either that Hostile is learned or the skill it needs.
        string caps = Loc.F("Range {0} jumps   ·   miners {1}, haulers {2}, scouts {3}, salvagers {4}, escorts {5}   ·   guards {6} a group, groups of {7}   ·   usable cargo {8:P0}   ·   Hostile permitted {9}", fleet.RangeJumps, fleet.MinersAllowed, fleet.HaulersAllowed,
            fleet.ScoutsAllowed, fleet.SalvagersAllowed, fleet.EscortsAllowed, fleet.GuardsPerGroup, fleet.GroupSize, fleet.MineCargoShare,
            fleet.HostilePermitted ? Loc.T("learned") : Loc.T("needs Remote Control 3"));
        ui.Label(small, r.X + pad, y, Hud.Fit(small, caps, r.W - 2 * pad), Theme.TextDim);
        y += small.LineHeight + 10.0f * s;
        // The range text assumes sixteen ships a page: on zero-based page 2 with 8 ships shown of
        // 40 it reads "Ships 33-40 of 40". Previous is enabled only above page 0, Next only while
        // Page + 1 < Pages.
        if (fleet.Pages > 1)
          {
            float pb = 90.0f * s, ph = 24.0f * s;
            ui.Label(small, r.X + pad, y + 4 * s, Loc.F("Ships {0}-{1} of {2}", fleet.Page * 16 + 1, fleet.Page * 16 + fleet.Ships.Length, fleet.Total), Theme.TextDim);
            if (ui.Button("fleet.page.prev", new UiRect(r.Right - pad - 2 * pb - 6.0f * s, y, pb, ph), Loc.T("Previous"), small, 5f * s, fleet.Page > 0))
                online.QueryFleet(fleet.Page - 1);
            if (ui.Button("fleet.page.next", new UiRect(r.Right - pad - pb, y, pb, ph), Loc.T("Next"), small, 5f * s, fleet.Page + 1 < fleet.Pages))
                online.QueryFleet(fleet.Page + 1);
            y += ph + 6.0f * s;
          }
        if (fleet.ResumePending)
          {
            ui.Label(small, r.X + pad, y + 4 * s, Loc.T("Your ships finished their trips and waited while you were away."), Theme.Warning);
            // The button is placed just past the measured notice, with the same text measured as
            // was drawn.
            float rx = r.X + pad + small.Measure(Loc.T("Your ships finished their trips and waited while you were away.")) + 14 * s;
            if (ui.Button("fleet.resume", new UiRect(rx, y, Em.ButtonW(ui, small, Loc.T("Resume all"), 140f, 20f), Em.Row(ui, small, 24f, 1, 6f)), Loc.T("Resume all"), small, 5f * s, true))
                Act(online, online.ResumeAll(), "resume all");
            y += 30.0f * s;
          }
        if (online.LiveRank("salvage.drone_salvage_handling") >= 1)
          {
            ui.Label(small, r.X + pad, y + 4 * s, Loc.T("Salvage drones bring back:"), Theme.Text);
            float fx = r.X + pad + small.Measure(Loc.T("Salvage drones bring back:")) + 10 * s;
            // Each family is one bit of a five-bit mask; all five together make 31.
            foreach ((int bit, string n) in new[] { (1, "Structure"), (2, "Circuit"), (4, "Energy"), (8, "Ices and gases"), (16, "Life") })
              {
                if (Toggle(ui, small, "fleet.drones." + bit, ref fx, y, Loc.T(n), (_families & bit) != 0))
                  {
                    // XOR flips the clicked family; a result of 0 is ignored, so the last ticked
                    // family cannot be unticked. With all five ticked the mask is sent as 0, while
                    // unticking Energy from 31 sends 27.
                    int back = _families ^ bit;
                    if (back != 0)
                      {
                        _families = back;
                        Act(online, online.SetSalvageFilter(_families == 31 ? 0 : _families), "drone filter");
                      }
                  }
              }
            y += 30.0f * s;
          }
        // DrawBerth draws its own rows and returns the y where the next section starts.
        y = DrawBerth(ui, small, online, r, y);

        // Anchored to the panel's top right, not to y, so the purchase button sits level with the
        // title whatever sections are shown.
        var yardTogR = new UiRect(r.Right - pad - 260f * s, r.Y + pad, 200f * s, 30f * s);
        if (!embedded && online.IsDocked)
          {
            // _lastAction is set to "yard" before querying, so the request is not repeated every
            // frame while the shipyard answer is still pending.
            if (online.Shipyard is null && online.ShipyardViews == 0 && _lastAction != "yard")
              {
                _lastAction = "yard";
                online.QueryShipyard();
              }
            var offers = online.Shipyard?.Offers;
            if (offers is { Length: >= 1 } yardOffers)
              {
                // Only the first offer gets a button, enabled only when credits cover the price
                // and standing allows it.
                var offer = yardOffers[0];
                if (ui.Button("fleet.buy." + offer.HullId, yardTogR, Hud.Fit(small, Loc.F("Buy {0}  {1:N0} Cr", offer.Name, offer.Price), yardTogR.W - 12 * s), small, 6f * s,
                    online.Credits >= offer.Price && offer.StandingOk))
                    Act(online, online.BuyShip(offer.HullId), "buy");
              }
          }

        // The hull you are sitting in: flown-hull insurance and a wear-down overhaul.
        var fly = online.FlownInsurance;
        // The flown-hull section is drawn only when the control has insurance data for the hull
        // being flown.
        if (fly is not null)
          {
            // Falls back to the raw hull id when the hull catalog has no entry for it.
            string flyName = Hulls.Find(fly.HullId)?.Name ?? fly.HullId;
            if (online.FlownVoid.Length > 0)
                flyName += "  ·  " + VoidTag(online.FlownVoid);
            float fx2 = r.X + pad;
            ui.Label(small, fx2, y + 4 * s, Loc.F("You fly: {0}", flyName), Theme.Text);
            fx2 += small.Measure(Loc.F("You fly: {0}", flyName)) + 14 * s;
            if (fly.Coverable)
              {
                // Each toggle resends all three insurance flags with only the clicked one flipped,
                // so one click never changes the other two.
                if (Toggle(ui, small, "flown.ins.keep", ref fx2, y,
                    fly.KeepInsured ? Loc.T("Keep insured: on") : Loc.T("Keep insured: off"), fly.KeepInsured))
                    Act(online, online.SetInsurance(0, !fly.KeepInsured, fly.PvpCover, fly.ReplaceIfUninsured), "Insurance");
                // The price shown follows the current choice: the PvP unit price while PvP cover
                // is on, the plain unit price otherwise.
                if (Toggle(ui, small, "flown.ins.pvp", ref fx2, y, Loc.F("PvP cover ({0:N0} Cr a unit)", fly.PvpCover ? fly.PvpUnitPrice : fly.UnitPrice), fly.PvpCover))
                    Act(online, online.SetInsurance(0, fly.KeepInsured, !fly.PvpCover, fly.ReplaceIfUninsured), "Insurance");
                if (Toggle(ui, small, "flown.ins.replace", ref fx2, y, Loc.T("Replace if uninsured"), fly.ReplaceIfUninsured))
                    Act(online, online.SetInsurance(0, fly.KeepInsured, fly.PvpCover, !fly.ReplaceIfUninsured), "Insurance");
                // Covered value reads 0 when no units are held. With units, the line turns to a
                // warning when cover falls short: 3 units covering 600,000 of a 900,000 Cr
                // appraisal shows as a warning.
                ui.Label(small, fx2 + 6 * s, y + 4 * s,
                    Loc.F("Units {0}  ·  covers {1:N0} of {2:N0} Cr", fly.Units + fly.PvpUnits, fly.Units + fly.PvpUnits > 0 ? fly.InsuredValue : 0, fly.Appraisal),
                    fly.Units + fly.PvpUnits > 0 && fly.InsuredValue < fly.Appraisal ? Theme.Warning : Theme.TextDim);
              }
            else
                ui.Label(small, fx2, y + 4 * s,
                    fly.Limited ? Loc.T("Limited supply: not insurable; a wreck leaves sections you can recover and rebuild") : Loc.T("A Workboat is free and never insured: lose it and your escape pod brings you a new one"), Theme.TextDim);
            y += 30.0f * s;
            // The black hole exclusion is shown only for hulls that can be insured at all.
            if (fly.Coverable)
              {
                ui.Label(small, r.X + pad, y, Loc.T("Not covered: loss to a black hole."), Theme.Warning);
                y += small.LineHeight + 6.0f * s;
              }
            // Overhaul is offered only while docked and when the snapshot quotes a positive price.
            if (fly.OverhaulPrice > 0 && online.IsDocked)
              {
                string ovh = Loc.F("Overhaul {0:N0} Cr", fly.OverhaulPrice);
                if (ui.Named(Loc.T("Overhaul the hull you fly")).Button("flown.overhaul", new UiRect(r.X + pad, y, Em.ButtonW(ui, small, ovh, 150f), 24f * s), ovh, small, 5f * s, online.Credits >= fly.OverhaulPrice))
                    Act(online, online.Overhaul(0), "overhaul");
                // The note is placed by repeating the button's width calculation, so both must
                // stay in step.
                ui.Label(small, r.X + pad + Em.ButtonW(ui, small, ovh, 150f) + 10f * s, y + 4 * s, Loc.T("Worn: −5% shield, armour, hull and thrust"), Theme.TextDim);
                y += 30.0f * s;
              }
          }
        foreach (var o in fleet.Orders)
          {
            string orderName = Hulls.Find(o.HullId)?.Name ?? o.HullId;
            // A shortfall at or below 1e-9 counts as none, and the line shows time to readiness,
            // clamped so an overdue order shows 0 h. 5,400 s ahead reads 1.5 h. With a shortfall
            // it names the missing amount and material instead.
            string orderLine = o.ShortUnits <= 1e-9
                ? Loc.F(o.Claim ? "Claim: {0} arrives at {1} in {2:0.#} h" : "On the slip: {0} at {1}, ready in {2:0.#} h", orderName, online.SystemName(o.SystemId), SystemMath.Max(0, o.ReadyUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 3600.0)
                : Loc.F(o.Claim ? "Claim: {0} waits for {1:0.#} {2} at {3}: nobody holds it" : "On order: {0} waits for {1:0.#} {2} at {3}: consign it, or pilots must list it", orderName, o.ShortUnits, o.Material, online.SystemName(o.SystemId));
            float orderCancelW = Em.ButtonW(ui, small, Loc.T("Cancel"), 70f, 16f);
            ui.Label(small, r.X + pad, y + 4 * s,
                Hud.Fit(small, orderLine, r.W - 2 * pad - orderCancelW - 10.0f * s),
                o.ShortUnits > 1e-9 ? Theme.Warning : Theme.Text);
            // Cancel is offered only for orders still waiting on material.
            if (o.ShortUnits > 1e-9)
              {
                if (ui.Named(Loc.F("Cancel {0}", orderName)).Button("fleet.order.cancel." + o.OrderId, new UiRect(r.Right - pad - orderCancelW, y, orderCancelW, 24f * s), Loc.T("Cancel"), small, 5f * s))
                    Act(online, online.CancelYardOrder(o.OrderId), "cancel order");
              }
            y += 28.0f * s;
          }

        // Ships you tried to save that are waiting at the gate: every amount, every cost, and
        // what each button does, all said rather than guessed.
        if (!_wrecksAsked)
          {
            // The flag is set before querying, so the wreck list is requested once per panel
            // instance and not on every frame.
            _wrecksAsked = true;
            online.QueryWrecks();
          }
        // At most three wrecks are listed; a null wreck list yields an empty loop.
        foreach (var wr in online.Wrecks?.Wrecks.Take(3) ?? System.Array.Empty<Contracts.RareWreckInfo>())
          {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Despite its name this holds seconds left, clamped at zero; the text divides by 3600,
            // so 9,000 s reads 2.5 h.
            long hoursLeft = SystemMath.Max(0, wr.DeadlineUnix - now);
            string wreckLine = wr.State switch
              {
                // The deadline is in there because the recovery offer expires with it, and a
                // player decides on a price and a date, not on "it is waiting".
                Contracts.RareWreckStateCode.AtWreck => Loc.F("Wreck of your {0} in {1}: {2} sections, {3:0.0} h to recover them", wr.HullName, online.SystemName(wr.SystemId), wr.Sections, hoursLeft / 3600.0),
                Contracts.RareWreckStateCode.Hauling => Loc.F("{0}: a hired crew brings every section to {1} in {2:0.0} h", wr.HullName, online.SystemName(wr.HangarSystem), SystemMath.Max(0, wr.ReadyUnix - now) / 3600.0),
                Contracts.RareWreckStateCode.Recovered => Loc.F("{0}: every section is in your hangar at {1}", wr.HullName, online.SystemName(wr.HangarSystem)),
                Contracts.RareWreckStateCode.Rebuilding => Loc.F("{0}: rebuilding at {1}, done in {2:0.0} h", wr.HullName, online.SystemName(wr.HangarSystem), SystemMath.Max(0, wr.ReadyUnix - now) / 3600.0),
                _ => Loc.F("{0}: {1}", wr.HullName, Loc.T(wr.State.ToString())),
              };
            // The wreck text keeps the left 55% of the width; its button starts at 56% and takes
            // 40%, leaving a small gap.
            ui.Label(small, r.X + pad, y + 4 * s, Hud.Fit(small, wreckLine, w * 0.55f),
                wr.State == Contracts.RareWreckStateCode.AtWreck ? Theme.Warning : Theme.TextDim);
            var wb = new UiRect(r.X + pad + w * 0.56f, y, w * 0.4f, 24f * s);
            if (wr.State == Contracts.RareWreckStateCode.AtWreck)
              {
                string line = wr.QuoteInTime
                    ? Loc.F("Recover all: hired crew, arrives in {0:0.0} h, {1:N0} Cr", SystemMath.Max(0, wr.QuoteArrivesUnix - now) / 3600.0, wr.QuoteCost)
                    : Loc.T("Recover all: no crew can reach your hangar before the deadline");
                // Enabled only when the quoted crew arrives before the deadline and credits are
                // not below the quoted cost.
                if (ui.Button("wreck.recover." + wr.WreckId, wb, Hud.Fit(small, line, wb.W - 12 * s), small, 5f * s, wr.QuoteInTime && !(online.Credits < wr.QuoteCost)))
                    Act(online, online.CommandWreck(wr.WreckId, Contracts.RareWreckCommandCode.RecoverAll), "Recover all");
              }
            else if (wr.State == Contracts.RareWreckStateCode.Recovered)
              {
                string line = Loc.F("Rebuild here: {0:N0} Cr, {1:0.0} h", wr.RebuildCost, wr.RebuildSeconds / 3600.0);
                // Rebuilding needs the player docked as well as enough credits.
                if (ui.Button("wreck.rebuild." + wr.WreckId, wb, Hud.Fit(small, line, wb.W - 12 * s), small, 5f * s, online.IsDocked && !(online.Credits < wr.RebuildCost)))
                    Act(online, online.CommandWreck(wr.WreckId, Contracts.RareWreckCommandCode.Rebuild), "Rebuild");
              }
            y += 28.0f * s;
          }

        // The ship list takes 46% of the width; the detail card fills what is left to its right.
        float listW = MathF.Round(w * 0.46f);
        float rowButtonH = Em.Row(ui, small, 24.0f, 1, 6f);
        float headH = SystemMath.Max(body.LineHeight, rowButtonH);
        // Row height is the larger of 74 scaled units and what the header plus two small lines and
        // spacing need, so large fonts grow rows rather than overlap them.
        float rowH = SystemMath.Max(74.0f * s, 22.0f * s + headH + 2 * small.LineHeight);
        // Kept so the detail column starts level with the first ship row.
        float detailY = y;
        if (fleet.Ships.Length == 0)
            ui.Label(body, r.X + pad, y, Loc.T("You own no other ships yet. Dock at a station and buy one."), Theme.TextDim);
        foreach (var sh in fleet.Ships)
          {
            var row = new UiRect(r.X + pad, y, listW, rowH - 6 * s);
            // A row that would come within 40 scaled units of the bottom padding ends the loop,
            // and later ships are not drawn.
            if (y + rowH > r.Bottom - pad - 40.0f * s)
                break;
            bool chosen = sh.FleetId == _selected;
            // An unlabelled button covers the row as its click target; the name and status lines
            // are drawn over it.
            if (ui.Named(Loc.F("Select {0}", sh.Name)).Button($"fleet.row.{sh.FleetId}", row, "", body, 6f * s, true, chosen ? Theme.Accent : (uint?)null))
                Select(sh);
            // Colour priority: lost first, then ships needing the player, then fighting, then
            // plain text.
            uint st = sh.Status == Contracts.FleetStatusCode.Lost ? Theme.Hostile : NeedsYou(sh) ? Theme.Fuel : sh.Fighting ? Theme.Hostile : Theme.Text;
            string status = StatusText(online, sh);
            ui.Label(small, row.X + 10 * s, row.Y + 8 * s + headH,
                Hud.Fit(small, status, row.W - 20 * s), st);
            ui.Label(small, row.X + 10 * s, row.Y + 10 * s + headH + small.LineHeight,
                Hud.Fit(small, OrderText(online, sh.Order), row.W - 20 * s), Theme.TextDim);
            float bx = row.Right - 8 * s;
            // One of the row's buttons, laid right to left from bx along the row's top.
            bool DrawSelectedButton(string key, string label, bool enabled)
            {
                // Each call shifts bx left by the button's width plus a 6-unit gap, so buttons
                // appear right to left in call order and the first one drawn sits rightmost.
                float bw = Em.ButtonW(ui, small, label, 0f, 16f);
                bx -= bw;
                bool hit = ui.Named(Loc.F("{0}: {1}", label, sh.Name)).Button($"fleet.{key}.{sh.FleetId}",
                    new UiRect(bx, row.Y + 6 * s, bw, rowButtonH), label, small, 4f * s, enabled);
                bx -= 6 * s;
                return hit;
            }
            if (Sellable(sh))
              {
                // On an unselected ship the click selects it and opens the sale pane; on the
                // selected ship it toggles the pane.
                if (DrawSelectedButton("more", chosen && _saleOpen ? Loc.T("Less") : Loc.T("More"), true))
                  {
                    if (!chosen) Select(sh);
                    _saleOpen = !chosen || !_saleOpen;
                  }
              }
            // Skin and Name appear only when skins are enabled, and naming is not offered for lost
            // ships.
            if (SkinsEnabled && DrawSelectedButton("skin", Loc.T("Skin"), true))     SkinRequest = (SkinArt.Of(sh.Hull), sh.Name);
            if (SkinsEnabled && sh.Status != Contracts.FleetStatusCode.Lost && DrawSelectedButton("name", Loc.T("Name"), true)) StartNaming(sh);
            if (sh.Status == Contracts.FleetStatusCode.Lost)
              {
                if (DrawSelectedButton("replace", Loc.F("Replace {0:N0} Cr", sh.ReplacePrice), online.Credits >= sh.ReplacePrice)) Act(online, online.ReplaceShip(sh.FleetId), "replace");
              }
            else
              {
                // Redeploy appears only for a holding ship that has a previous order to repeat.
                if (sh.Status == Contracts.FleetStatusCode.Holding && sh.HasLastOrder && DrawSelectedButton("redeploy", Loc.T("Redeploy as before"), true))
                    Act(online, online.RedeployShip(sh.FleetId), "redeploy");
                // Escorts get the escort command set instead of Recall.
                if (sh.Order.Job == Contracts.FleetJobCode.Escort)
                  {
                    if (DrawSelectedButton("retreat", Loc.T("Retreat"), true)) Act(online, EscortOrder(online, sh.FleetId, Contracts.EscortCommandCode.Retreat), "retreat");
                    if (DrawSelectedButton("hold", Loc.T("Hold"), true)) Act(online, EscortOrder(online, sh.FleetId, Contracts.EscortCommandCode.Hold), "hold");
                    if (DrawSelectedButton("attack", Loc.T("Attack my target"), true)) Act(online, EscortOrder(online, sh.FleetId, Contracts.EscortCommandCode.AttackTarget), "attack my target");
                    if (DrawSelectedButton("follow", Loc.T("Follow"), true)) Act(online, EscortOrder(online, sh.FleetId, Contracts.EscortCommandCode.Follow), "follow");
                    if (DrawSelectedButton("collect", Loc.T("Collect"), true)) Act(online, EscortOrder(online, sh.FleetId, Contracts.EscortCommandCode.Collect), "collect");
                    int tac = online.LiveRank("leadership.escort_tactics");
                    // Unlike the five commands above, Screen and Focus go to CommandEscort with 0
                    // rather than this ship's id.
                    if (tac >= 1 && DrawSelectedButton("screen", Loc.T("Screen"), true)) Act(online, online.CommandEscort(0, Contracts.EscortCommandCode.DefendYou), "screen");
                    if (tac >= 2 && DrawSelectedButton("focus", Loc.T("Focus"), true)) Act(online, online.CommandEscort(0, Contracts.EscortCommandCode.Focus), "focus");
                    int ord = online.LiveRank("leadership.escort_orders");
                    // The target depends on _split: with 0 this ship's id is sent and split 0;
                    // with 1 or 2 the id is 0 and the split value is passed.
                    if (ord >= 1 && DrawSelectedButton("holdhere", Loc.T("Hold here"), true)) Act(online, online.CommandEscortAt(_split == 0 ? sh.FleetId : 0, Contracts.EscortCommandCode.HoldHere, _split), "hold here");
                    if (ord >= 2 && DrawSelectedButton("guard", Loc.T("Guard my target"), true)) Act(online, online.CommandEscortAt(sh.FleetId, Contracts.EscortCommandCode.Guard, 0), "guard");
                    // Each click cycles _split 0→1→2→0; the label names the current setting.
                    if (ord >= 3 && DrawSelectedButton("split", _split == 1 ? Loc.T("Orders: first half") : _split == 2 ? Loc.T("Orders: second half") : Loc.T("Orders: this escort"), true)) _split = (_split + 1) % 3;
                  }
                else if (sh.Status != Contracts.FleetStatusCode.Following && DrawSelectedButton("recall", Loc.T("Recall"), true))
                    Act(online, online.RecallShip(sh.FleetId), "recall");
                // Requirements are read only when docked, the ship has a body and its hull is in
                // the catalog. An unknown hull gives an empty list, and All() over an empty list
                // is true, so Fly stays enabled.
                var need = online.IsDocked && sh.BodyId != 0 && Hulls.Find(sh.Hull) is { } kept ? online.ReadyRows(kept) : Array.Empty<ReadyRow>();
                if (online.IsDocked && sh.BodyId != 0 && DrawSelectedButton("fly", Loc.T("Fly"), need.All(fr => fr.Met)))
                  {
                    // Remember which kind of hull is at the controls.
                    Act(online, online.TakeCommand(sh.FleetId), "fly");
                    // Recorded right after the command is handed to Act, without waiting for any
                    // answer.
                    _flyHull = sh.Hull;
                  }
                // Say why the pilot cannot take the helm of a hull he owns, and take him
                // straight to the skill that raises it.
                if (!need.All(fr => fr.Met) && need.FirstOrDefault(fr => !fr.Met) is { } short0)
                  {
                    string why = short0.Kind switch
                      {
                        ReadyRowKind.Training => Loc.F("needs {0} hull training T{1}", Loc.T(short0.Family.ToString()), short0.Tier),
                        ReadyRowKind.Papers => Loc.F("needs tier {0} papers", short0.Tier),
                        ReadyRowKind.Language => Loc.F("needs {0} at Working", TongueName(short0.Skill)),
                        _ => Loc.F("needs {0}", CellName(SkillCatalog.Default, short0.Skill, short0.Rank)),
                      };
                    // The reason shares the row with the buttons above it; give it only the
                    // room they have not taken.
                    float reasonAvail = (bx - 8 * s) - (row.X + 10 * s + SystemMath.Min(body.Measure(sh.Name), 120 * s) + 8 * s);
                    // Under 40 scaled units the reason is dropped, though bx still moves 8 units
                    // left.
                    if (reasonAvail <= 40 * s) why = "";
                    else why = Hud.Fit(small, why, reasonAvail);
                    // whyW is 0 when the reason was dropped, so the click area below gets no
                    // width.
                    float whyW = small.Measure(why);
                    bx -= whyW + 8 * s;
                    if (why.Length > 0)
                        ui.Label(small, bx, row.Y + 6 * s + (rowButtonH - small.LineHeight) / 2f, why, Theme.Warning);
                    // Only the skill kind gets a click area into Skills. The other three kinds
                    // have no single skill to open, and "commerce:depth1" is redirected to
                    // "commerce.direct".
                    if (why.Length > 0 && short0.Kind is not (ReadyRowKind.Training or ReadyRowKind.Papers or ReadyRowKind.Language))
                        if (ui.Named(Loc.F("Open {0} in Skills", CellName(SkillCatalog.Default, short0.Skill, short0.Rank))).ClickArea($"fleet.needs.{sh.FleetId}", new UiRect(bx, row.Y + 6 * s, whyW, rowButtonH)))
                            SkillLinks.RequestOpen(short0.Skill == "commerce:depth1" ? "commerce.direct" : short0.Skill);
                  }
              }
            // Name cut to what the row has left, so it never runs under the buttons.
            ui.Label(body, row.X + 10 * s, row.Y + 6 * s,
                Hud.Fit(body, sh.Name, bx - 8 * s - (row.X + 10 * s)),
                chosen ? Theme.Accent : Theme.Text);
            // Rows advance by the full height while each button rect is 6 scaled units shorter,
            // giving the gap between rows.
            y += rowH;
          }

        // The detail column starts 20 scaled units right of the list and runs to the right
        // padding.
        float dx = r.X + pad + listW + 20 * s, dw = r.Right - pad - dx;
        var sel = fleet.Ships.FirstOrDefault(sh => sh.FleetId == _selected);
        // When a ship is being named, DrawNaming returns the height it used, and the card or
        // message starts below it.
        float nameTop = detailY + (_naming != 0 ? DrawNaming(ui, body, small, online, fleet, new UiRect(dx, detailY, dw, r.Bottom - pad - detailY - 30.0f * s)) : 0);
        // Three cases: nothing selected, a lost ship showing its cause, or the full order card.
        if (sel is null)
            ui.Label(body, dx, nameTop, Loc.T("Select a ship to see or change its order."), Theme.TextDim);
        else if (sel.Status == Contracts.FleetStatusCode.Lost)
            ui.Label(body, dx, nameTop, Hud.Fit(body, Loc.F("Lost: {0}", sel.LostCause), dw), Theme.Hostile);
        else
            DrawCard(ui, body, small, online, fleet, sel, new UiRect(dx, nameTop, dw, r.Bottom - pad - nameTop - 30.0f * s));
        // Drawn last so the answer line sits on top of whatever the panel drew this frame.
        DrawAnswer(ui, small, online, r);
      }
  }
