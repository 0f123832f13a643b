using So.ClientCore;
using So.Contracts;
using So.Sim.Economy;
using So.Sim.Fitting;
using So.Sim.Skills;
using So.UI;

namespace So.Client;

/// <summary>
/// The ships you own and the port's shipyard: the berth you hold here, naming one of your hulls, the
/// hulls a port sells and the ships pilots sell there.
/// </summary>
internal sealed partial class FleetPanel : IFullPanel
{
    /// <summary>A hull whose plan the player asked to open from its shipyard card.</summary>
    public string? PlanRequest { get; set; }

    private void DrawAnswer(UiContext ui, UiFont small, IFleetControl online, UiRect r)
    {
        var last = online.LastReceipt;
        // Only the answer to the last command this panel sent is shown; receipts for other
        // commands are ignored.
        if (last is null || last.CommandId != _lastCommand) return;
        var text = last.Accepted ? Loc.F("Done: {0}.", Loc.T(_lastAction)) : Loc.F("Refused: {0}", Reason(last.Reason));
        // A licence refusal is spelled out from the readiness of the hull being flown, when the
        // service has it.
        if (!last.Accepted && last.Reason == ReasonCode.NotLicensed && online.ReadyFor(_flyHull) is { } ready)
            text = Loc.F("Refused: {0}", LicenceText(SkillCatalog.Default, ready));
        ui.Label(small, r.X + 18 * ui.Scale, r.Bottom - 18 * ui.Scale - small.LineHeight, text,
            last.Accepted ? Theme.Good : Theme.Hostile);
    }

    /// <summary>The berth row: the tier of hull your berth at this port stores, and buying a berth here
    /// or the next step up.</summary>
    private float DrawBerth(UiContext ui, UiFont small, IFleetControl online, UiRect r, float y)
    {
        float s = ui.Scale, pad = 18 * s;
        // Leaving the port clears the flag, so the next docking asks for the hangars again.
        if (!online.IsDocked) { _hangarAsked = false; return y; }
        // Hangars are asked for once per docking, not every frame.
        if (!_hangarAsked) { _hangarAsked = true; online.QueryHangars(); }
        var hangars = online.Hangars;
        // The row waits until the hangars and the current location are known and more than five
        // prices are listed.
        if (hangars is null || (hangars.HereSystem == 0 && hangars.HereBody == 0) || hangars.HerePrices.Length <= 5) return y;
        string text = hangars.HereOwned ? Loc.F("Your berth here stores hulls up to T{0}.", HangarRules.MaxTier(hangars.HereStep))
            : Loc.T("No berth of yours here.");
        ui.Label(small, r.X + pad, y + 4 * s, text, Theme.Text);
        // Without a berth here, the offer is step 0 (buying one); with one, it is the next step
        // up.
        int next = hangars.HereOwned ? hangars.HereStep + 1 : 0;
        // Nothing is offered past the highest step this port allows.
        if (next <= hangars.HereMaxStep)
        {
            string cost = hangars.HereOwned ? Loc.F("Upgrade to T{0}: {1:N0} Cr", HangarRules.MaxTier(next), hangars.HerePrices[next])
                : Loc.F("Buy a berth (to T{0}): {1:N0} Cr", HangarRules.MaxTier(next), hangars.HerePrices[next]);
            float bw = 260 * s;
            if (ui.Button("fleet.berth", new UiRect(r.X + pad + small.Measure(text) + 14 * s, y, bw, 24 * s),
                Hud.Fit(small, cost, bw - 10 * s), small, 5 * s, online.Credits >= hangars.HerePrices[next]))
                Act(online, online.BuyBerth(next), "berth");
        }
        return y + 30 * s;
    }

    /// <summary>The Shipyard tab: the berth row, then the port's shipyard once it has loaded; away from
    /// a port, a note to dock.</summary>
    private void DrawYardTab(UiContext ui, UiFont body, UiFont small, IFleetControl online, FleetView fleet, UiRect r, float y)
    {
        float s = ui.Scale, pad = 18 * s;
        if (!online.IsDocked)
        {
            // DrawBerth is not reached away from a port, so its flag is reset here too.
            _hangarAsked = false;
            ui.Label(body, r.X + pad, y + 14 * s, Loc.T("Dock at a port to see its shipyard."), Theme.TextDim);
            return;
        }
        y = DrawBerth(ui, small, online, r, y);
        var yard = online.Shipyard;
        if (yard is null)
        {
            if (_yardLoad.Draw(ui, body, small, r.X + pad, y + 14 * s, Loc.T("Loading the shipyard…"), Loc.T("Couldn't load the shipyard, try again."),
                    Loc.T("Retry loading the shipyard"), "yard.retry", online.LastReceipt))
                _yardLoad.Asked(online.QueryShipyard());
            return;
        }
        _yardLoad.Loaded();
        DrawYard(ui, body, small, online, yard, new UiRect(r.X + pad, y, r.W - 2 * pad, r.Bottom - pad - y - 30 * s));
    }

    /// <summary>Starting to name one of your ships (a hull out in the world, carrying its name from then
    /// on): the name box opens on its row.</summary>
    private void StartNaming(FleetShipInfo ship)
    {
        _naming = ship.FleetId;
        _nameText = ship.Name;
        // The sent id is cleared so that a receipt from an earlier naming is not read as this
        // one's answer.
        _nameSent = Guid.Empty;
    }

    /// <summary>A free name for a ship (a hull out in the world): it carries the name from then on, a
    /// filtered one is refused, and a named ship can be reported. Returns the height it took.</summary>
    private float DrawNaming(UiContext ui, UiFont body, UiFont small, IFleetControl online, FleetView fleet, UiRect r)
    {
        float s = ui.Scale;
        var ship = fleet.Ships.FirstOrDefault(x => x.FleetId == _naming);
        // If the ship has left the fleet, naming closes and takes no height.
        if (ship is null) { _naming = 0; return 0; }
        var last = _nameSent != Guid.Empty && online.LastReceipt is { } receipt && receipt.CommandId == _nameSent ? receipt : null;
        // An accepted name closes the box; a refusal keeps it open with a message.
        if (last is not null && last.Accepted) { _naming = 0; return 0; }
        float y = r.Y;
        ui.Label(small, r.X, y, Hud.Fit(small, Loc.F("Name {0}: drawn on its nameplate. Names are filtered and can be reported.", ship.Name), r.W), Theme.TextDim);
        y += small.LineHeight + 6 * s;
        float h = MathF.Round(body.LineHeight + 14 * s);
        float okW = MathF.Max(90 * s, body.Measure(Loc.T("Save")) + 24 * s);
        float noW = MathF.Max(90 * s, body.Measure(Loc.T("Cancel")) + 24 * s);
        var box = new UiRect(r.X, y, r.W - okW - noW - 16 * s, h);
        bool enter = ui.Named(Loc.T("Ship name")).TextBox("fleet.name.text", box, ref _nameText, body, 32);
        // A name made only of spaces cannot be saved.
        bool ok = _nameText.Trim().Length > 0;
        // The non-short-circuit | and & draw the Save button every frame, even when Enter was
        // pressed in the box.
        if ((ui.Named(Loc.F("Save the name of {0}", ship.Name)).Button("fleet.name.save", new UiRect(box.Right + 8 * s, y, okW, h), Loc.T("Save"), body, 6 * s, ok, Theme.Accent) | enter) & ok)
        {
            // The name is sent trimmed.
            NameRequest = (_naming, _nameText.Trim());
            // Clearing focus stops the text box from taking further keys.
            ui.Focus(null);
        }
        if (ui.Button("fleet.name.cancel", new UiRect(box.Right + 16 * s + okW, y, noW, h), Loc.T("Cancel"), body, 6 * s, true)) _naming = 0;
        y += h + 4 * s;
        // A filtered name gets its own message; other failures get a general one, and there is
        // none before an answer.
        string msg = last is not null && last.Reason == ReasonCode.ShipNameRefused ? Loc.T("That name is not allowed. Try another.")
            : last is not null ? Loc.T("The name could not be set.") : "";
        if (msg.Length > 0) ui.Label(small, r.X, y, msg, Theme.Warning);
        // The returned height is measured from r.Y.
        return y + small.LineHeight + 10 * s - r.Y;
    }

    /// <summary>The shipyard: the hulls this port sells as a wrapping board of cards under a row of
    /// filters, then the ships pilots sell here.</summary>
    private void DrawYard(UiContext ui, UiFont body, UiFont small, IFleetControl online, ShipyardView yard, UiRect r)
    {
        float s = ui.Scale, y = r.Y;
        float rowH = Em.Row(ui, small, 24, 1);
        (string Id, string Label)[] filters = [("all", Loc.T("All")), ("ready", Loc.T("Ready to fly")), ("afford", Loc.T("Can afford"))];
        // The filter buttons are laid out from the row's right first, so the header label can be fitted
        // to the room they leave instead of drawing through them.
        float fx0 = r.Right;
        // Buttons are placed from the right edge leftward, and fx0 ends at the left edge of the
        // leftmost one.
        for (int i = filters.Length - 1; i >= 0; i--)
        {
            var (id, lbl) = filters[i];
            float fw = Em.ButtonW(ui, small, lbl, 60, 22);
            fx0 -= fw;
            if (ui.Named(Loc.F("Show {0}", lbl)).Button("yard.filter." + id, new UiRect(fx0, y, fw, rowH), lbl, small, rowH / 2f, true, _yardFilter == i ? Theme.Accent : null))
            { _yardFilter = i; _yardList.Reset(); }
            fx0 -= 6 * s;
        }
        // Both narrowing filters also require standing, since a hull below standing cannot be
        // bought either way.
        var offers = yard.Offers.Where(o => _yardFilter switch
        {
            1 => o.StandingOk && o.Ready,
            2 => o.StandingOk && o.Price <= online.Credits,
            _ => true
        }).ToArray();
        // The header counts every hull the yard sells, not just those passing the filter.
        string header = Loc.F("Shipyard at {0}: {1} hulls", online.SystemName(yard.SystemId), yard.Offers.Length);
        ui.Label(body, r.X, y + (rowH - body.LineHeight) / 2, Hud.Fit(body, header, fx0 - r.X - 12 * s), Theme.Accent);
        y += rowH + 8 * s;

        float gap = 10 * s, pad = 10 * s;
        float w = r.W - pad;
        int columns = YardColumns(ui, small, w);
        // For example, a width of 830 and a gap of 10 in four columns gives cards (830 - 30) / 4 =
        // 200 wide.
        float cw = (w - (columns - 1) * gap) / columns;
        float op = Em.Row(ui, small, 24);
        var view = new UiRect(r.X, y, r.W, MathF.Max(op, r.Bottom - y));
        bool Visible(float top, float height) => top + height >= view.Y && top <= view.Bottom;
        float head = body.LineHeight + 2 * s + MathF.Max(small.LineHeight, op);
        // room is the art height that would let two rows of cards fit in the view.
        float room = (view.H - gap) / 2 - head - 2 * gap - 6 * s;
        // Art is at most 0.56 of the card width. When two rows would leave art under a fifth of
        // the card width, it instead fills the view with one row. The result is never less than 24
        // scaled units.
        float art = MathF.Max(MathF.Min(48 * s, view.H - head - 3 * gap), MathF.Min(cw * 0.56f, room >= cw * 0.2f ? room : view.H - head - 3 * gap - 4 * s));
        art = MathF.Max(24 * s, art);
        float cardH = MathF.Round(gap + art + 6 * s + head + gap);
        // Rows are found by ceiling division: 7 offers in 3 columns make 3 rows.
        int rows = (offers.Length + columns - 1) / columns;
        float listingH = Em.Row(ui, small, 24, 1, 10);
        float lh = yard.Listings.Length > 0 ? small.LineHeight + 10 * s : 0;
        // The scroll height must add up exactly what the drawing below advances y by, or the
        // scroll range comes out wrong.
        float list = rows * (cardH + gap) + lh + yard.Listings.Length * (listingH + 4 * s)
            + (offers.Length == 0 ? body.LineHeight * 2 : 0);
        y = _yardList.Begin(ui, view, list);

        if (offers.Length == 0)
        {
            string note = yard.Offers.Length > 0 ? Loc.T("No hull here matches that filter.")
                : yard.LockReason.Length > 0 ? Loc.F("Their ships are sold only to speakers: {0}", yard.LockReason)
                : Loc.T("This yard sells no hulls.");
            ui.Label(body, r.X, y, Hud.Fit(body, note, r.W), yard.Offers.Length == 0 && yard.LockReason.Length > 0 ? Theme.Warning : Theme.TextDim);
            y += body.LineHeight * 2;
        }
        for (int rowI = 0; rowI < rows; rowI++)
        {
            // Off-screen rows are skipped whole but still advance y, so the rows below keep their
            // place.
            bool live = Visible(y, cardH);
            for (int col = 0; col < columns && rowI * columns + col < offers.Length; col++)
            {
                var o = offers[rowI * columns + col];
                if (live) DrawYardCard(ui, body, small, online, o, new UiRect(r.X + col * (cw + gap), y, cw, cardH), art);
            }
            y += cardH + gap;
        }

        if (yard.Listings.Length > 0)
        {
            if (Visible(y, small.LineHeight)) ui.Label(small, r.X, y + 2 * s, Loc.F("SHIPS PILOTS SELL HERE ({0})", yard.Listings.Length), Theme.TextDim);
            y += lh;
        }
        foreach (var buy in yard.Listings)
        {
            var card = new UiRect(r.X, y, r.W, listingH);
            // y advances before the visibility check, so hidden listings still take their space.
            y += listingH + 4 * s;
            if (!Visible(card.Y, card.H)) continue;
            string who = buy.Yours ? Loc.T("yours") : buy.Seller;
            string crafted = (buy.Crafter.Length > 0 ? Loc.F("  ·  built by {0}", buy.Crafter) : "")
                + (WornHulls.IsWorn(buy.HullId) ? Loc.T("  ·  condition Worn") : "")
                + (buy.Void.Length > 0 ? "  ·  " + VoidTag(buy.Void) : "");
            string label = Loc.F("Buy {0:N0}", buy.Price);
            float bw = Em.ButtonW(ui, small, label, 110, 20);
            ui.Label(small, card.X + pad, card.Y + (card.H - small.LineHeight) / 2,
                Hud.Fit(small, Loc.F("{0} ({1})  ·  {2}{3}  ·  appraised {4:N0}", buy.Name, GameClient.ItemName(buy.HullId), who, crafted, buy.Appraisal), card.W - bw - 28 * s),
                Theme.Text);
            var bx = new UiRect(card.Right - 8 * s - bw, card.Y, bw, card.H - 2 * s);
            // A listing of your own shows no Buy button.
            if (!buy.Yours && ui.Named(Loc.F("Buy {0} for {1:N0} Cr", buy.Name, buy.Price)).Button("yard.listing." + buy.FleetId, bx, label, small, 5 * s, online.Credits >= buy.Price))
                Act(online, online.ShipSale(ShipSaleCode.Buy, buy.FleetId, buy.Price), "buyship");
        }
        _yardList.End(ui);
    }

    /// <summary>Columns for the shipyard board: as many as fit at a width that keeps a card readable
    /// (name, price and the info button), between one and four.</summary>
    internal static int YardColumns(UiContext ui, UiFont small, float width)
    {
        // The narrowest card fits a seven-digit price and the Info button. For example, with a
        // floor of 260 at scale 1, a width of 830 gives (840 / 270) = 3 columns.
        float s = ui.Scale, floor = MathF.Max(200 * s, small.Measure(Loc.F("{0:N0} Cr", 9999999)) + InfoFold.Width(ui, small, null) + 40 * s);
        return Math.Clamp((int)((width + 10 * s) / (floor + 10 * s)), 1, 4);
    }

    /// <summary>One shipyard card: the hull's art above its name and price, and an Info button that asks
    /// for the hull's plan.</summary>
    private void DrawYardCard(UiContext ui, UiFont body, UiFont small, IFleetControl online,
        ShipyardOffer o, UiRect card, float renderH)
    {
        float s = ui.Scale, gap = 10 * s;
        ui.Panel(card, 6 * s);
        var art = new UiRect(card.X + gap, card.Y + gap, card.W - 2 * gap, renderH);
        ui.Draw.RoundRect(art, 4 * s, Theme.Backing(235));
        // With no portrait (a null or 0 handle), only the dark backing is drawn.
        if (ShipStage.Art?.Card(o.HullId, (int)MathF.Round(art.W), (int)MathF.Round(art.H)) is int portrait && portrait > 0)
            ui.Draw.Image(portrait, art, 0xFFFFFFFF);
        float top = art.Bottom + 6 * s, cw = card.W - 2 * gap;
        ui.Label(body, card.X + gap, top, Hud.Fit(body, o.Name, cw), Theme.Text);
        top += body.LineHeight + 2 * s;
        float op = Em.Row(ui, small, 24);
        float infoW = InfoFold.Width(ui, small, null);
        string price = Loc.F("{0:N0} Cr", o.Price);
        ui.Label(small, card.X + gap, top + (op - small.LineHeight) / 2, Hud.Fit(small, price, cw - infoW - 8 * s), Theme.Text);
        // Info only records the request; opening the plan is left to whoever reads PlanRequest.
        if (ui.Named(Loc.F("Plan and buy {0}: its fit, numbers, licence and price", o.Name)).Button("yard.info." + o.HullId, new(card.Right - gap - infoW, top, infoW, op), Loc.T("Info"), small, 4 * s, true))
            PlanRequest = o.HullId;
    }

    /// <summary>
    /// The top of a hull's plan: the buy button, the More and Licence folds, the hull's class and price,
    /// whether the pilot may fly it, the last command's answer, and whichever fold is open.
    /// </summary>
    internal float DrawPlanHeader(UiContext ui, UiFont body, UiFont small,
        IFleetControl online, ShipyardOffer o, UiRect r)
    {
        float s = ui.Scale, pad = 18 * s;
        float left = r.X + pad, w = r.W - 2 * pad;
        float top = r.Y + 4 * s;
        float row = Em.Row(ui, small, 26, 1);
        // The licence rows are fetched once and reused by the hint and the fold.
        var licences = RowsFor(online, o);
        string licenceWord = YardLicenceHint(o, licences);
        const string keyInfo = "info.", keyMore = "more.";
        string infoKey = keyInfo + o.HullId, moreKey = keyMore + o.HullId;
        string buyLabel = o.BuiltToOrder ? Loc.T("Order") : Loc.T("Buy");
        // Formatted once: the measure and the button's label must agree, or the label outgrows its own
        // button and the price clips.
        string priceLabel = Loc.F("{0} · {1:N0} Cr", buyLabel, o.Price);
        float buyW = Em.ButtonW(ui, small, priceLabel, 110, 24);
        float infoW = InfoFold.Width(ui, small, Loc.T("More"));
        // Three actions once a hull needs a licence: buy, more, licence. Measured before drawing, or
        // the widest language would draw through the buttons it cannot see.
        float licW = InfoFold.Width(ui, small, Loc.T("Licence"));
        // Buttons are laid out right to left, and bx ends at the leftmost one, which bounds the
        // name and class text below.
        float bx = r.Right - pad - buyW;
        // Buying needs both enough credits and standing.
        if (ui.Named(Loc.F("{0} {1} for {2:N0} Cr", buyLabel, o.Name, o.Price)).
            Button("yard.buy." + o.HullId, new(bx, top, buyW, row), priceLabel, small, 5 * s, online.Credits >= o.Price && o.StandingOk, Theme.Accent))
            Act(online, online.BuyShip(o.HullId, ""), "buy");
        bx -= 6 * s + infoW;
        if (_yardFolds.Press(ui, small, "yard.more." + o.HullId, moreKey, new(bx, top, infoW, row), Loc.T("More"), Loc.F("More for {0}: pattern, compare, skins", o.Name), null))
            OnlyFold(moreKey);
        // The Licence button appears only when there is something to say about the licence.
        if (licenceWord.Length > 0)
        {
            bx -= 6 * s + licW;
            if (_yardFolds.Press(ui, small, "yard.licence." + o.HullId, infoKey, new(bx, top, licW, row), Loc.T("Licence"), Loc.F("What {0}'s licence needs", o.Name), Theme.Warning))
                OnlyFold(infoKey);
        }
        // A tier 0 hull with standing met always reads Ready to fly.
        string word = o.StandingOk ? o.Tier != 0 && !o.Ready ? Loc.T("Licence needed") : Loc.T("Ready to fly")
            : YardStandingText(o);
        uint wordCol = o.StandingOk ? o.Tier != 0 && !o.Ready ? Theme.Warning : Theme.Good : Theme.Hostile;
        if (o.Worn) word = Loc.F("Worn, {0} here  ·  {1}", o.UsedStock, word);
        string makes = o.Tier == 0 ? Loc.T("starter hull") : Loc.F("T{0} {1}", o.Tier, Loc.T(o.ClassName.Replace('_', ' ')));
        string stock = o.PapersFee > 0 ? Loc.F("{0:N0} Cr (papers {1:N0})", o.Price, o.PapersFee) : Loc.F("{0:N0} Cr", o.Price);
        if (o.BuiltToOrder) stock += Loc.F("  +  {0:0.#} {1}", o.GateUnits, o.GateLabel);
        // The name takes at most half the room left of the buttons.
        float rw = bx - 12 * s - left, name = MathF.Min(body.Measure(o.Name), rw * 0.5f);
        ui.Label(body, left, top + (row - body.LineHeight) / 2, Hud.Fit(body, o.Name, name), Theme.Accent);
        float wx = left + name + 12 * s;
        // Clamped at zero, so a crowded row never asks for a negative width.
        ui.Label(small, wx, top + (row - small.LineHeight) / 2, Hud.Fit(small, makes + "  ·  " + stock, MathF.Max(0, left + rw - wx)), Theme.TextDim);
        top += row + 4 * s;
        StationChrome.Chip(ui, small, left, top, word, wordCol, w * 0.6f);
        var receipt = online.LastReceipt;
        if (receipt is not null && receipt.CommandId == _lastCommand)
        {
            string text = receipt.Accepted ? Loc.F("Done: {0}.", Loc.T(_lastAction)) : Loc.F("Refused: {0}", Reason(receipt.Reason));
            ui.Label(small, left + w * 0.6f + 12 * s, top + 2 * s, Hud.Fit(small, text, w * 0.4f - 12 * s), receipt.Accepted ? Theme.Good : Theme.Hostile);
        }
        top += small.LineHeight + 8 * s;
        if (_yardFolds.IsOpen(infoKey) || _yardFolds.IsOpen(moreKey))
        {
            float foldH = YardFoldHeight(ui, small, online, o, w - 20 * s);
            var fold = new UiRect(left, top, w, foldH);
            // The licence fold is edged in the warning colour; the More fold is plain.
            ui.Panel(fold, 6 * s, _yardFolds.IsOpen(infoKey) ? new uint?(Theme.Warning) : null);
            // The flown hull is the one in the pilot's insurance, or null if there is none.
            HullDef? flown = online.FlownInsurance?.HullId is { Length: > 0 } id ? Hulls.Find(id) : null;
            DrawYardFold(ui, small, online, o, licences, licenceWord, flown,
                new UiRect(fold.X + 10 * s, fold.Y + 6 * s, fold.W - 20 * s, fold.H - 12 * s));
            top += foldH + 6 * s;
        }
        return top - r.Y;
    }

    /// <summary>Opens one hull's fold alone; a compare opens its More fold and marks the hull compared.</summary>
    internal void OpenYardFold(string kind, string hullId)
    {
        // Closing everything first leaves only the requested fold open.
        _yardFolds.CloseAll();
        // A compare is shown inside the More fold, so it uses that fold's key.
        _yardFolds.Toggle((kind == "compare" ? "more" : kind) + "." + hullId);
        if (kind == "compare") _compare = hullId;
    }

    /// <summary>Keeps at most the given fold open, closing every other one.</summary>
    private void OnlyFold(string key)
    {
        // The state is read before closing, so the pressed fold keeps whatever state it has while
        // every other fold closes.
        bool open = _yardFolds.IsOpen(key);
        _yardFolds.CloseAll();
        if (open) _yardFolds.Toggle(key);
    }

    /// <summary>The height of a hull's open fold: the wrapped licence rows, or the More fold with its
    /// compare line.</summary>
    private float YardFoldHeight(UiContext ui, UiFont small, IFleetControl online, ShipyardOffer o, float width)
    {
        float s = ui.Scale, op = Em.Row(ui, small, 24, 1);
        if (_yardFolds.IsOpen("info." + o.HullId))
            return (2 + YardLicenceRows(o, RowsFor(online, o)).Sum(line => small.Wrap("· " + line, width - 16 * s).Count)) * small.LineHeight
                + 8 * s + 8 * s + op + 10 * s;
        // The compare line counts only for the hull being compared.
        float compare = _compare == o.HullId ? small.LineHeight + 8 * s : 0;
        return op + 8 * s + compare + 6 * s;
    }
}
