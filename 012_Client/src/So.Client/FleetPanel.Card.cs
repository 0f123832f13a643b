/*
 * Draws a ship's own sheet in the fleet panel and the fold under a shipyard hull. DrawCard is the
 * sheet's entry point. It switches to DrawSale when the sale column is open and the ship can be
 * sold. Otherwise it draws the contract or condition row, insurance, void marks and builder lines,
 * then passes the running y on to DrawRelocate and DrawOrder. The fields _selected, _card (an
 * editable copy of the ship's order), _saleOpen, _more, _copyFrom, _saleStep and _compare carry
 * state between frames, and SelectFleetId and Select reset them. Each button that commands the
 * server goes through Act, which keeps the returned command Guid and a short word naming the
 * action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using So.ClientCore;
using So.Contracts;
using So.Sim.Fitting;
using So.Sim.Skills;
using So.Sim.World;
using So.UI;

namespace So.Client;

internal sealed partial class FleetPanel : IFullPanel {
    /// The fold under a shipyard hull: when its info is open, what flying it
    /// still needs and a way to train towards it; otherwise its pattern, a
    /// comparison with the hull being flown, and its skins.
    void DrawYardFold(UiContext ui, UiFont small, ClientCore.IFleetControl online,
        ShipyardOffer o, IReadOnlyList<Sim.Licences.ReadyRow> rows,
        string hint, HullDef? flown, UiRect r) {
        // Every pixel offset below is multiplied by the UI scale, so the layout grows with it.
        float s = ui.Scale;
        // One row height shared by every button in the fold, so buttons and labels centred with
        // (rowH - LineHeight) / 2 line up.
        float rowH = Em.Row(ui, small, 24f, 1, 8f);
        float y = r.Y;
        /// What the flying of it needs in the way of skills.
        if (_yardFolds.IsOpen("info." + o.HullId)) {
            ui.Label(small, r.X, y, Hud.Fit(small, Loc.F("Info ({0}): what flying it still needs", o.Name), r.W), Theme.Warning);
            y += small.LineHeight;
            foreach (var row in YardLicenceRows(o, rows)) {
                // Wrapping to r.W - 16*s with an 8*s left indent keeps a matching margin on both
                // sides of each bullet line.
                foreach (var rowLine in small.Wrap("· " + row, r.W - 16f * s)) {
                    ui.Label(small, r.X + 8f * s, y, rowLine, Theme.Text);
                    y += small.LineHeight;
                }
            }
            ui.Label(small, r.X, y, Hud.Fit(small, Loc.T("Buying never needs a licence; flying does."), r.W), Theme.TextDim);
            y += small.LineHeight + 8f * s;
            var skills = online.PilotSkills;
            // With no skill data, no training controls are drawn and only the licence rows above
            // remain.
            if (skills != null) {
                /// The level that needs training (the prerequisite chain first).
                var toTrain = LicenceSkillToTrain(skills, o, rows);
                if (toTrain != null) {
                    var (chosen, trainingFirst) = toTrain.Value;
                    if (trainingFirst != null) {
                        // idle is true when the tree's current choice already holds this level,
                        // meaning XP is already flowing there, so a label replaces the button.
                        var idle = skills.Choices.TryGetValue(trainingFirst.Tree, out var holder)
                                   && holder == trainingFirst.Id;
                        // There are three wordings: already chosen gives "Training", the wanted
                        // level itself gives "Train", and a prerequisite gives "Train first".
                        var trainWord = idle ? Loc.F("Training {0}", Loc.Name(trainingFirst.Name))
                            : trainingFirst == chosen ? Loc.F("Train {0}", Loc.Name(trainingFirst.Name))
                            : Loc.F("Train first: {0}", Loc.Name(trainingFirst.Name));
                        float trainW = Em.ButtonW(ui, small, trainWord, 120f, 20f);
                        if (idle) {
                            ui.Label(small, r.X, y + (rowH - small.LineHeight) / 2f, trainWord, Theme.Good);
                        } else {
                            // The tree is looked up only for the accessible name; if the catalog
                            // lacks it, the raw tree id is used instead.
                            var tree = skills.Catalog.Trees.FirstOrDefault(t => t.Id == trainingFirst.Tree);
                            if (ui.Named(Loc.F("Send your {0} XP to {1}",
                                    Loc.Name(tree?.Name ?? trainingFirst.Tree),
                                    Loc.Name(trainingFirst.Name))).Button(
                                    "yard.train." + o.HullId, new UiRect(r.X, y, trainW, rowH), trainWord, small,
                                    4f * s, edge: Theme.Good))
                                Act(online, online.TrainSkill(trainingFirst.Id), "train");
                        }
                        /// The canonical level beside it: same sheet, same screen.
                        string showWord = Loc.T("Show in Skills");
                        float showW = Em.ButtonW(ui, small, showWord, 100f, 20f);
                        if (ui.Named(Loc.F("Open {0} in the Skills screen", Loc.Name(chosen.Name))).Button(
                                "yard.skill." + o.HullId,
                                new UiRect(r.X + (idle ? small.Measure(trainWord) : trainW) + 10f * s, y, showW, rowH),
                                showWord, small, 4f * s))
                            SkillLinks.RequestOpen(chosen.Id);
                    }
                }
            }
            return;
        }
        /// Otherwise: the pattern, then the comparison with what is flown
        /// now, then the skins.
        float x = r.X;
        // A pattern price of zero means no pattern control at all.
        if (o.PatternPrice > 0) {
            if (o.PatternKnown) {
                ui.Label(small, x, y + (rowH - small.LineHeight) / 2f,
                    Loc.T("Pattern known"), Theme.Good);
                x += small.Measure(Loc.T("Pattern known")) + 14f * s;
            } else {
                /// Standing-gated: the button is off without the credits or
                /// the standing.
                var word = Loc.F("Pattern {0:N0}", o.PatternPrice);
                float w = Em.ButtonW(ui, small, word, 110f, 20f);
                // The button is enabled only when credits cover the price and the standing check
                // passes.
                if (ui.Named(Loc.F("Buy the pattern of {0} for {1:N0} Cr", o.Name, o.PatternPrice))
                    .Button("yard.pattern." + o.HullId, new(x, y, w, rowH),
                    word, small, 5f * s,
                    online.Credits >= o.PatternPrice && o.StandingOk))
                    Act(online, online.BuyHullPattern(o.HullId), "pattern");
                x += w + 8f * s;
            }
        }
        /// Compare: this hull beside the one being flown, because "what am
        /// I buying" is always "what does it do that my flying one cannot".
        var candidate = Hulls.Find(o.HullId);
        if (flown != null && candidate != null) {
            var word = Loc.F("Compare with your {0}", Loc.Name(flown.Name));
            float w = Em.ButtonW(ui, small, word, 120f, 20f);
            if (ui.Button("yard.compare." + o.HullId, new(x, y, w, rowH), word, small,
                            5f * s, edge: _compare == o.HullId ? Theme.Accent : null))
                _compare = _compare == o.HullId ? "" : o.HullId;
            x += w + 8f * s;
        }
        if (SkinsEnabled) {
            /// The browse route the Hangar also carries: a yard is where
            /// a marque is met, and often where a ship of it rests.
            float w = Em.ButtonW(ui, small, Loc.T("Skins"), 80f, 20f);
            if (ui.Named(Loc.F("Skins for {0}", o.Name)).Button("yard.skins." + o.HullId,
                    new(x, y, w, rowH), Loc.T("Skins"), small, 5f * s))
                SkinRequest = (SkinArt.Of(o.HullId), o.Name);
        }
        // y moves down one row even when no button in it was drawn.
        y += rowH + 8f * s;
        if (_compare == o.HullId && flown != null && candidate != null) {
            x = r.X;
            // Each tuple holds the label, the candidate's value, the flown hull's value, the unit,
            // and whether higher is better. Mass is the one where lower is better, and socket
            // counts are cast to double so every tuple has one type.
            foreach (var (label, a, b, unit, higher) in new[] {
                (Loc.T("Hold"), candidate.HoldTonnes, flown.HoldTonnes, "t", true),
                (Loc.T("Grid"), candidate.GridPu, flown.GridPu, "PU", true),
                (Loc.T("Sockets"), (double)candidate.Sockets.Count, (double)flown.Sockets.Count, "", true),
                (Loc.T("Top speed"), candidate.MaxSpeed, flown.MaxSpeed, "m/s", true),
                (Loc.T("Mass"), candidate.FittedMass, flown.FittedMass, "t", false)}) {
                string head = Loc.F("{0} {1:0.#} ", label, a);
                // The delta is candidate minus flown: a hold of 120 t against 80 t passes 40 with
                // higher set to true.
                var (tail, tone) = StationChrome.Delta(a - b, unit, higher, "0.#");
                // Stats stop at the first one that would cross r.Right; the rest are dropped, not
                // wrapped.
                if (x + small.Measure(head + tail) > r.Right) break;
                // ui.Label returns the drawn width, which advances x.
                x += ui.Label(small, x, y, head, Theme.TextDim);
                x += ui.Label(small, x, y, tail, tone) + 16f * s;
            }
        }
    }

    public void SelectFleetId(uint fleetId) {
        // Clearing _card makes DrawCard take a fresh copy of the new ship's order on its next
        // draw.
        _selected = fleetId;
        _card = null;
        _more = false;
        _saleOpen = false;
    }

    /// Selects a ship and opens its sheet on the sale column.
    internal void OpenSaleForSheet(uint fleetId) {
        // SelectFleetId sets _saleOpen to false, so the sale column must be opened after it.
        SelectFleetId(fleetId);
        _saleOpen = true;
    }

    void Select(FleetShipInfo ship) {
        _selected = ship.FleetId;
        // A record `with { }` makes a new instance, so edits on the card leave ship.Order
        // unchanged until sent.
        _card = ship.Order with { };
        _saleOpen = false;
        _more = false;
    }

    /// <summary>
    /// online is not used here; only the command id and the action word are kept.
    /// </summary>
    void Act(ClientCore.IFleetControl online, Guid command, string what) {
        _lastCommand = command;
        _lastAction = what;
    }

    void DrawCard(UiContext ui, UiFont body, UiFont small,
        ClientCore.IFleetControl online, FleetView fleet, FleetShipInfo ship, UiRect r) {
        float s = ui.Scale;
        // If the ship is no longer sellable, the sheet falls back to its orders while _saleOpen
        // stays as it is.
        if (_saleOpen && Sellable(ship)) {
            DrawSale(ui, body, small, online, ship, r);
            return;
        }
        // The order copy is made lazily, after SelectFleetId has cleared it.
        if (_card == null) _card = ship.Order with { };
        var card = _card;
        float y = r.Y;
        /// Targets are the known systems that exist in the galaxy.
        var targets = online.Known
            .Where(id => Galaxy.Launch.Find(id) != null)
            .OrderBy(id => id).ToArray();
        // With no known system in the galaxy, a single 0 keeps targets non-empty for DrawOrder.
        if (targets.Length == 0) targets = new[] { 0u };
        ui.Label(body, r.X, y, Loc.F("Order card: {0}", ship.Name), Theme.Accent);
        // Copy sources are the other ships in the fleet that are not Lost.
        var others = fleet.Ships.Where(x =>
            x.FleetId != ship.FleetId && x.Status != Contracts.FleetStatusCode.Lost).ToArray();
        string copy = others.Length == 0 ? "" :
            Loc.F("Copy from {0}", others[(_copyFrom + 1) % others.Length].Name);
        float copyW = Em.ButtonW(ui, small, copy, 170f, 20f);
        if (others.Length != 0 && ui.Button("card.copy",
                new(r.Right - copyW, y, copyW, Em.Row(ui, small, 24f)), copy, small, 5f * s))
            { _copyFrom = (_copyFrom + 1) % others.Length; card = _card = others[_copyFrom].Order with { }; }
        y += body.LineHeight + 10f * s;
        /// What the ship is: behaviour facts beside the orders, since they
        /// change what the orders do (a mercenary's only order is to end).
        if (ship.Wage > 0) {
            y = Row(ui, small, r, y, "Contract", out var wx);
            // Hours left is PaidUntilUnix minus now, clamped at zero. For example, 5400 s ahead
            // gives 1.5 h.
            double hours = Math.Max(0, ship.PaidUntilUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 3600.0;
            string words = ship.Unpaid
                ? Loc.F("{0:N0} Cr a day, unpaid: leaves at the next dock", ship.Wage)
                : Loc.F("{0:N0} Cr a day from your bank  ·  paid for {1:0.#} h more  ·  covers its own fuel and repairs", ship.Wage, hours);
            // The text width leaves 140*s free on the right for the End contract button.
            ui.Label(small, wx, y + 4f * s, Hud.Fit(small, words, r.Right - wx - 140f * s),
                ship.Unpaid ? Theme.Warning : Theme.Text);
            // Ending a contract is offered only while the ship is paid.
            if (!ship.Unpaid && ui.Button("card.merc.dismiss",
                    new(r.Right - 130f * s, y, 130f * s, 24f * s),
                    Loc.T("End contract"), small, 5f * s))
                Act(online, online.DismissMercenary(ship.FleetId), "contract");
            y += 32f * s;
        } else if (ship.OverhaulPrice > 0 && ship.BodyId != 0
                   && ship.Status != Contracts.FleetStatusCode.Lost) {
            y = Row(ui, small, r, y, "Condition", out var cx);
            string words = Loc.F("Overhaul {0:N0} Cr", ship.OverhaulPrice);
            ui.Label(small, cx, y + 4f * s,
                Loc.T("Worn: −5% shield, armour, hull and thrust"), Theme.TextDim);
            // The button is enabled only when credits cover the overhaul price.
            if (ui.Button("card.overhaul",
                    new(r.Right - 170f * s, y, 170f * s, 24f * s),
                    words, small, 5f * s, online.Credits >= ship.OverhaulPrice))
                Act(online, online.Overhaul(ship.FleetId), "overhaul");
            y += 32f * s;
        }
        /// Insurance lives here: the ship's preference, not a ledger, so it
        /// is kept for it and set on its own sheet.
        if (ship.Status != Contracts.FleetStatusCode.Lost && !ship.Captured && ship.UnitPrice > 0 && ship.Wage == 0) {
            y = Row(ui, small, r, y, "Insurance", out var ix);
            // Toggle advances ix by ref, so the three toggles sit side by side. Each sends all
            // three flags with only its own flipped.
            if (Toggle(ui, small, "card.ins.keep", ref ix, y,
                    ship.KeepInsured ? Loc.T("Keep insured: on") : Loc.T("Keep insured: off"), ship.KeepInsured))
                Act(online, online.SetInsurance(ship.FleetId, !ship.KeepInsured, ship.PvpCover, ship.ReplaceIfUninsured), "Insurance");
            if (Toggle(ui, small, "card.ins.pvp", ref ix, y,
                    Loc.F("PvP cover ({0:N0} Cr a unit)", ship.PvpCover ? ship.PvpUnitPrice : ship.UnitPrice), ship.PvpCover))
                Act(online, online.SetInsurance(ship.FleetId, ship.KeepInsured, !ship.PvpCover, ship.ReplaceIfUninsured), "Insurance");
            if (Toggle(ui, small, "card.ins.replace", ref ix, y,
                    Loc.T("Replace if uninsured"), ship.ReplaceIfUninsured))
                Act(online, online.SetInsurance(ship.FleetId, ship.KeepInsured, ship.PvpCover, !ship.ReplaceIfUninsured), "Insurance");
            y += 28f * s;
            ui.Label(small, r.X + 90f * s, y,
                Loc.F("Units held: {0}", ship.Units + ship.PvpUnits)
                  + (ship.PvpUnits > 0 ? Loc.F(" ({0} with PvP cover)", ship.PvpUnits) : "")
                  + Loc.T("  ·  a unit pays one loss, destroyed or captured; only PvP cover pays a loss to players"), Theme.TextDim);
            y += small.LineHeight + 4f * s;
            if (ship.Units + ship.PvpUnits > 0) {
                // Cover is partial when the insured value is below the unit price, and then the
                // line takes the warning tone.
                bool partial = ship.InsuredValue < ship.UnitPrice;
                ui.Label(small, r.X + 90f * s, y,
                    Loc.F("Covered {0:N0} of {1:N0} Cr", ship.InsuredValue, ship.UnitPrice)
                    + (partial ? Loc.T("  ·  the rest is not covered: Keep insured on tops it up") : ""),
                    partial ? Theme.Warning : Theme.TextDim);
                y += small.LineHeight + 4f * s;
            }
            ui.Label(small, r.X + 90f * s, y, Loc.T("Not covered: loss to a black hole."), Theme.Warning);
            y += small.LineHeight + 8f * s;
        } else if (ship.Captured) {
            ui.Label(small, r.X, y, Loc.T("Captured hull: bound to you (it cannot be sold or gifted intact) and not insurable."), Theme.TextDim);
            y += small.LineHeight + 8f * s;
        }
        /// The ship's void marks and what they bind.
        if (ship.Void.Length > 0) {
            ui.Label(small, r.X, y, Hud.Fit(small,
                VoidTag(ship.Void) + Loc.T("  ·  void guns bound to their sockets (+10%); morphed crew bound to this ship"), r.W), VoidCard.Edge);
            y += small.LineHeight + 8f * s;
        }
        if (ship.Crafter.Length > 0 || ship.CommissionDue > 0) {
            string words = ship.Crafter.Length > 0 ? Loc.F("Built by {0}", ship.Crafter) : "";
            // The separator is added only when a builder name already leads the line.
            if (ship.CommissionDue > 0)
                words += (words.Length > 0 ? "  ·  " : "") + Loc.F("Commissioning {0:N0} Cr is paid at its first undock", ship.CommissionDue);
            ui.Label(small, r.X, y, Hud.Fit(small, words, r.W), Theme.TextDim);
            y += small.LineHeight + 8f * s;
        }
        /// Move before the order rows so those stay on static anchors.
        y = DrawRelocate(ui, small, online, ship, r, y);
        // The order rows edit the card copy and take the targets list built above.
        DrawOrder(ui, body, small, online, fleet, ship, r, y, targets, card);
    }

    /// What can be put up for sale here: held, not Lost, not captured,
    /// present, and not employed (a contracted mercenary is worked off, not sold).
    internal static bool Sellable(FleetShipInfo ship) =>
        ship.Status != Contracts.FleetStatusCode.Lost && !ship.Captured && ship.BodyId != 0 && ship.Wage == 0;

    /// The sell column of the ship's own sheet: list it at the yard, or say
    /// what the listing is and offer to take it back.
    void DrawSale(UiContext ui, UiFont body, UiFont small,
        ClientCore.IFleetControl online, FleetShipInfo ship, UiRect r) {
        float s = ui.Scale;
        float y = r.Y;
        ui.Label(body, r.X, y, Loc.F("Sell {0}", ship.Name), Theme.Accent);
        // Back only closes the sale column and sends nothing.
        float backW = Em.ButtonW(ui, small, Loc.T("Back to its orders"), 150f, 20f);
        if (ui.Button("card.sale.back", new UiRect(r.Right - backW, y, backW, Em.Row(ui, small, 24f)),
                Loc.T("Back to its orders"), small, 5f * s))
            _saleOpen = false;
        y += body.LineHeight + 10f * s;
        y = Row(ui, small, r, y, "Sale", out var sx);
        // A positive listed price means a listing exists; cancelling sends a price of 0.
        if (ship.ListedPrice > 0) {
            ui.Label(small, sx, y + 4f * s, Loc.F("Listed at {0:N0} Cr here", ship.ListedPrice), Theme.Text);
            if (ui.Button("card.sale.cancel", new UiRect(sx + 220f * s, y, 130f * s, 24f * s),
                    Loc.T("Cancel listing"), small, 5f * s))
                Act(online, online.ShipSale(Contracts.ShipSaleCode.Cancel, ship.FleetId, 0), "sale");
        } else {
            // The asking base is the hull's catalog price, or 0 when the hull is unknown.
            long ask = Hulls.Find(ship.Hull)?.Price ?? 0;
            // The price is ask × (1 + 0.1·_saleStep), and never below 1. With ask 50,000, step -2
            // gives 40,000 and step 20 gives 150,000. An unknown hull lists at 1.
            long price = Math.Max(1, (long)Math.Round(ask * (1 + 0.1 * _saleStep)));
            if (ui.Named(Loc.T("Lower the asking price")).Button("card.sale.down",
                    new UiRect(sx, y, 26f * s, 24f * s), "-", small, 5f * s))
                _saleStep = Math.Max(-9, _saleStep - 1);
            ui.Label(small, sx + 34f * s, y + 4f * s, Loc.F("{0:N0} Cr", price), Theme.Text);
            if (ui.Named(Loc.T("Raise the asking price")).Button("card.sale.up",
                    new UiRect(sx + 150f * s, y, 26f * s, 24f * s), "+", small, 5f * s))
                _saleStep = Math.Min(20, _saleStep + 1);
            if (ui.Button("card.sale.list", new UiRect(sx + 186f * s, y, 130f * s, 24f * s),
                    Loc.T("List for sale"), small, 5f * s))
                Act(online, online.ShipSale(Contracts.ShipSaleCode.List, ship.FleetId, price), "sale");
            /// The starter hull cannot be sold to the yard for scrap.
            if (ship.Hull != HullDef.Starter.Id
                && ui.Named(Loc.T("Sell to the yard for scrap")).Button("card.sale.yard",
                    new UiRect(sx + 324f * s, y, 130f * s, 24f * s),
                    Loc.T("Sell to yard"), small, 5f * s))
                Act(online, online.ShipSale(Contracts.ShipSaleCode.SellToYard, ship.FleetId, 0), "sale");
        }
        y += 32f * s;
    }
}
