using System;
using System.Collections.Generic;
using System.Linq;
using So.Contracts;
using So.UI;
using So.Sim.Crafting;
using So.Sim.Skills;

namespace So.Client;

internal sealed partial class CraftingPanel : IFullPanel
{
    /// <summary>The preview of one selected order: its steps, the time, the hull
    /// facility, the fees, the slip rent and what is missing, with the price of
    /// the missing inputs at this port. Confirm returns a request to place the
    /// order; Back steps back. Returns the request asked for, or null.</summary>
    private CraftingRequest DrawPreview(UiContext ui, UiFont body, UiFont small, UiRect r, float pad, float y,
        (BuildKindCode Kind, string Job, int Runs) order, BuildPreview p, IndustryView industry,
        CraftingView view, string status, uint statusColour)
    {
        var s = ui.Scale;
        var w = r.W;
        var bh = Em.Row(ui, small, 26, 1, 8f);
        // A preview counts only if it matches the order's kind, job and runs. Anything else is a
        // reply to an earlier order and is not shown.
        var live = p is not null && p.Kind == order.Kind && p.Job == order.Job && p.Runs == order.Runs;
        // The header row: the order line, fitted beside the Runs stepper of a
        // module recipe that is not a hull.
        var x = pad;
        var hullRecipe = order.Kind == BuildKindCode.Module
            ? CraftingCatalog.Default.Recipe(order.Job) : null;
        // Width is reserved for the Runs stepper only when the module recipe has an empty Hull.
        var rw = hullRecipe is { Hull: { Length: 0 } }
            ? StationChrome.StepperWidth(ui, small, $"{order.Runs}", Loc.T("Runs")) + 12 * s : 0f;
        var headerH = System.MathF.Max(body.LineHeight, bh);
        ui.Label(body, r.X + x, y + (headerH - body.LineHeight) / 2,
            Hud.Fit(body, Loc.F("{0} x{1}", OrderName(order), order.Runs), w - 2 * x - rw),
            Theme.Text);
        var current = RunsStepper(ui, small, r, x, y + (headerH - bh) / 2, order);
        // A stepped run, or any other change to the order, returns here, so
        // nothing below sees a stale run.
        if (current is not null || _order != order) return current;
        y += headerH + 8 * s;

        // Offline the order's one step is listed by hand and Confirm stays disabled.
        if (Offline)
        {
            ui.Label(small, r.X + x, y, Hud.Fit(small, Loc.T("DETAILS  ·  the order's one step"), w - 2 * x),
                Theme.TextDim);
            y += small.LineHeight + 6 * s;
            var offline = RunByHand(ui, small, ref y, r.X + x, r.Right - x, order.Job, order.Runs, view, industry);
            if (status.Length > 0)
                ui.Label(small, r.X + x, y + 6 * s, Hud.Fit(small, status, w - 2 * x), statusColour);
            if (DrawOrderActions(ui, small, r, pad, enabled: false, body).Back) StepBack();
            return offline;
        }
        if (!live)
        {
            // Until the preview matches the order, the loading state is shown.
            if (_previewLoad.Draw(ui, small, small, r.X + x, y,
                    Loc.T("Working out the order..."), Loc.T("Couldn't work out the order, try again."),
                    Loc.T("Retry working out the order"), "build.retry", loadingColour: Theme.Accent))
            {
                // Asks again with the same order, facility and cargo.
                _previewLoad.Asked();
                // Marks the ask as outstanding before the new preview request goes out.
                return new CraftingRequest.Preview(order.Kind, order.Job, order.Runs, _facility, _cargo, _cargoRuns);
            }
            if (DrawOrderActions(ui, small, r, pad, enabled: false).Back) StepBack();
            return null;
        }
        _previewLoad.Loaded();

        // The cargo-module picker for a hull order: the choice joins this same
        // build order, nothing runs until it is confirmed here.
        var fx = r.X + pad;
        CraftingRequest cargoChosen = null;
        if (order.Kind == BuildKindCode.Module
            && CraftingCatalog.Default.Recipe(order.Job) is { Hull.Length: > 0 } hull)
        {
            var cargoes = CraftingCatalog.Default.Recipes.Where(rc => CargoModule(rc, hull))
                .Select(rc => rc.Id).ToArray();
            if (cargoes.Length > 0 && _cargoPicker.IsOpen("build.cargo"))
            {
                // Option 0 is "No cargo modules", so picker index i maps to cargoes[i - 1].
                var options = new List<(string Label, string Detail, string Item)> { (Loc.T("No cargo modules"), null, null) };
                options.AddRange(cargoes.Select(id => (Name(id), (string)null,
                    CraftingCatalog.Default.Recipe(id)?.Outputs[0].Item1)));
                var picked = _cargoPicker.Draw(ui, new UiRect(r.X + pad, y, w - 2 * pad, r.Bottom - pad - y),
                    body, small, Loc.T("CARGO MODULES FOR THIS HULL"), options,
                    _cargoRuns == 0 ? 0 : Array.IndexOf(cargoes, _cargo) + 1);
                // With the picker open and nothing picked, the frame ends here and nothing below
                // is drawn.
                if (picked < 0) return null;
                if (picked == 0)
                {
                    _cargo = "";
                    _cargoRuns = 0;
                }
                else
                {
                    var cargo = cargoes[picked - 1];
                    // Choosing a cargo module sets the count to at least 2 and keeps a larger one.
                    // For example, 0 becomes 2 and 5 stays 5.
                    _cargoRuns = Math.Max(2, _cargoRuns);
                    _cargo = cargo;
                }
                // Any pick asks for a fresh preview that carries the new cargo.
                return new CraftingRequest.Preview(order.Kind, order.Job, order.Runs, _facility, _cargo, _cargoRuns);
            }
            if (cargoes.Length > 0)
            {
                var cargoLabel = _cargoRuns == 0 ? Loc.T("+ Cargo modules") : Name(_cargo);
                var cbw = Em.ButtonW(ui, small, $"{cargoLabel}  v", 140f, 24);
                // The same wrap rule as Wrap: start a new row only if the current one already
                // holds something.
                if (fx > r.X + pad && fx + cbw > r.Right - pad)
                {
                    fx = r.X + pad;
                    y += bh + 6 * s;
                }
                _cargoPicker.Choice(ui, "build.cargo", new UiRect(fx, y, cbw, bh), cargoLabel, small, name: Loc.T("Add cargo modules to this order"));
                fx += cbw + 8 * s;
                if (_cargoRuns > 0)
                    if (Stepper("build.cargoruns", _cargoRuns, 1, 8,
                            Loc.T("Count"), $"{_cargoRuns}", Loc.T("cargo modules in the order")) is { } cr)
                    {
                        _cargoRuns = cr;
                        cargoChosen = new CraftingRequest.Preview(order.Kind, order.Job, order.Runs, _facility, _cargo, _cargoRuns);
                    }
                EndRow();
            }
        }

        if (p.Refused != ReasonCode.None)
        {
            // A missing skill is named where the catalog can say which one.
            string line;
            // The skill is named only for a NotPresent refusal of a module recipe whose gap
            // SkillGap can name. Every other refusal uses the generic status text.
            if (p.Refused == ReasonCode.NotPresent && order.Kind == BuildKindCode.Module
                && CraftingCatalog.Default.Recipe(order.Job) is { } plan
                && SkillGap(plan, _skills) is { } gap)
                line = Loc.F("You need a skill for this: {0}.", gap);
            else
                line = Status(p.Refused).Text;
            Line(line, Theme.Hostile);
        }
        Line(Loc.F("Time {0}  ·  {1}  ·  {2} jobs",
                Duration(p.Seconds), p.AtBerth ? Loc.T("your hangar's work slot") : Loc.T("the visiting work slot"), p.Steps.Length),
            Theme.Text);
        // A default facility means the preview names none, so the line is left out.
        if (p.Facility != default)
            Line(Loc.F("Assembly at: {0}", FacilityName(p.Facility)), Theme.Text);

        // The facility a hull is worked at, chosen where more than one is
        // available; a new choice asks for a fresh preview.
        if (CraftingCatalog.Default.Recipe(order.Job) is { Hull.Length: > 0 } && industry is not null && industry.HullFacilities.Length > 1)
        {
            foreach (var shipYard in industry.HullFacilities)
            {
                // Clicking the facility already chosen does nothing. A different one is kept in
                // _facility so later previews and the cargo picker carry it.
                if (Pill($"build.facility.{shipYard}", FacilityName(shipYard),
                    p.Facility == shipYard) && p.Facility != shipYard)
                {
                    _facility = shipYard;
                    cargoChosen = new CraftingRequest.Preview(order.Kind, order.Job, order.Runs, shipYard, _cargo, _cargoRuns);
                }
            }
            EndRow();
        }

        // The percentage is loss over material value. For example, 150 of 1000 shows 15%. The
        // MaterialValue > 0 guard keeps the division from a zero divisor.
        if (p.ExpectedLoss > 0 && p.MaterialValue > 0)
            Line(Loc.F("Expected combine loss: {0:N0} cr ({1:0.#}% of material value)",
                    p.ExpectedLoss, 100 * p.ExpectedLoss / p.MaterialValue), Theme.Warning);
        if (p.SlipRent > 0)
            Line(Loc.F("Slip rent: {0:N0} Cr, paid when assembly starts", p.SlipRent), Theme.Text);
        if (p.Fee > 0)
            Line(Loc.F("Copy fee: {0:N0} Cr, paid when copying starts", p.Fee), Theme.Text);
        if (p.CommissioningFee > 0)
            Line(Loc.F("Commissioning: {0:N0} Cr, paid at the hull's first undock", p.CommissioningFee), Theme.Text);

        if (p.Missing.Length == 0)
            Line(Loc.T("Everything needed is here or can be made here."), Theme.Good);
        else
        {
            Line(Loc.T("Missing:"), Theme.TextDim);
            // At most 8 missing inputs are listed.
            foreach (var m in p.Missing.Take(8))
            {
                // A negative UnitPrice means not sold here. Only sold inputs get a local-specialty
                // note, and only when LocalVariant is set.
                var specialty = m.UnitPrice >= 0 && LocalVariant?.Invoke(m.Item) is { } variant
                    ? Loc.F("  ·  local specialty: {0}", variant) : "";
                Line((m.UnitPrice >= 0
                        ? Loc.F("  {0} {1}  ·  {2:N0} cr each", Name(m.Item), Amount(m.Item, m.Quantity), m.UnitPrice)
                        : Loc.F("  {0} {1}  ·  not sold here", Name(m.Item), Amount(m.Item, m.Quantity))) + specialty,
                    m.UnitPrice >= 0 ? Theme.Text : Theme.Hostile);
                // Where an input is not sold here: the ports known to sell it,
                // and the recipes that make it.
                if (_whereOpen && m.UnitPrice < 0)
                {
                    // With no WhereToGet callback, no ports are listed.
                    IReadOnlyList<string> ports = WhereToGet?.Invoke(m.Item) ?? Array.Empty<string>();
                    var makers = CraftingCatalog.Default.Recipes
                        .Where(rc => rc.Outputs.Any(o => o.Item1 == m.Item))
                        .Select(rc => Loc.Name(rc.Name)).Take(2).ToArray();
                    foreach (var port in ports) Line(Loc.F("      sold at {0}", port), Theme.TextDim);
                    if (makers.Length > 0)
                        Line(Loc.F("      or make it: {0}", string.Join(", ", makers)), Theme.TextDim);
                    if (ports.Count == 0 && makers.Length == 0)
                        Line(Loc.T("      no market you know sells it; explore, or buy the blueprint"), Theme.TextDim);
                }
            }
            // The Buy all toggle only appears when something can be bought. Its state goes into
            // the Place request.
            if (p.BuyCredits > 0)
                if (Pill("build.buyall", Loc.F("Buy all: {0:N0} Cr{1}", p.BuyCredits, p.AllBuyable ? "" : Loc.T(" (some not sold here)")), _buyAll,
                    tip: Loc.T("Buy all missing inputs sold here"))) _buyAll = !_buyAll;
            if (Pill("build.market", Loc.T("Open the Market"), false, tip: Loc.T("Open the Market to buy the missing inputs; Back returns to this order")))
                MarketRequested = true;
            if (!p.AllBuyable)
                if (Pill("build.where", _whereOpen ? Loc.T("Hide where to get it") : Loc.T("Where to get it"), _whereOpen,
                    tip: Loc.T("Where the inputs this port does not sell can be had"))) _whereOpen = !_whereOpen;
            EndRow();
            // The wait note shows whenever something will stay unbought.
            if (!p.AllBuyable || !_buyAll)
                Line(Loc.T("The order waits for anything still missing; waiting jobs reserve nothing."), Theme.TextDim);
        }
        if (Pill("build.details", _details ? Loc.T("Hide details") : Loc.T("Details"), _details))
            _details = !_details;
        // From rank 2 of production planning a module order can repeat while
        // its inputs last.
        if (order.Kind == BuildKindCode.Module)
            if (_skills?.LiveRank("manufacturing.production_planning") >= 2)
                if (Stepper("build.repeat", _repeat, 0, 9,
                        Loc.T("Runs of the order"), _repeat == 0 ? Loc.T("once") : Loc.F("x{0}", _repeat + 1),
                        Loc.T("repeats while inputs last")) is { } rp) _repeat = rp;
        // Build order planning: reserving the order's stock against other
        // orders, and splitting its steps with the nearest other hangar.
        if (order.Kind == BuildKindCode.Module)
            if (_skills?.LiveRank("manufacturing.build_order_planning") is >= 1)
                if (Pill("build.reserve", Loc.T("Reserve stock"), _reserve,
                    tip: Loc.T("Reserve this order's stock so other orders skip it"))) _reserve = !_reserve;
        if (order.Kind == BuildKindCode.Module)
            if (_skills?.LiveRank("manufacturing.build_order_planning") is >= 3)
                if (Pill("build.split", Loc.T("Split with a hangar"), _split,
                    tip: Loc.T("Run the steps your nearest other hangar can make there; its parts are shipped here")))
                    _split = !_split;
        EndRow();

        // Keeps clear of the Back/Confirm row, whose height uses the same Em.Row(body, 30, 1, 10)
        // as DrawOrderActions when given body.
        var bottom = r.Bottom - pad - Em.Row(ui, body, 30, 1, 10f) - 8 * s;
        if (_details)
        {
            var plus = Em.Row(ui, small, 26, 1, 8f) + 4 * s;
            // Several steps can share a job. Only its first step gets the run-by-hand control.
            var toggled = new HashSet<string>(StringComparer.Ordinal);
            foreach (var st in p.Steps)
            {
                // Steps that would reach the status line are not drawn.
                if (y + plus > bottom - small.LineHeight) break;
                var line = Loc.F("{0} x{1}  ·  {2}{3}", Name(st.Job), st.Runs, Duration(st.Seconds),
                    st.Final ? Loc.T("  ·  the order's item") : "");
                // In a module order, each step that is not a hull can be run by
                // hand, once per job; every other step is only listed.
                if (order.Kind == BuildKindCode.Module && CraftingCatalog.Default.Recipe(st.Job) is { Hull.Length: 0 }
                    && toggled.Add(st.Job))
                {
                    if (RunByHand(ui, small, ref y, r.X + pad, r.Right - pad, st.Job, st.Runs, view, industry, line) is { } toggle)
                        cargoChosen = toggle;
                }
                else
                    Line(line, st.Final ? Theme.Text : Theme.TextDim);
            }
        }
        if (status.Length > 0)
            ui.Label(small, r.X + pad, bottom - small.LineHeight - 4 * s, Hud.Fit(small, status, w - 2 * pad), statusColour);
        // Confirm is enabled only when the preview has no refusal.
        var (back, confirm) = DrawOrderActions(ui, small, r, pad, enabled: p.Refused == ReasonCode.None, body);
        if (back)
            StepBack();
        else if (confirm)
        {
            // Confirm overrides any request set earlier this frame, since the order is placed with
            // every choice made here.
            cargoChosen = new CraftingRequest.Place(order.Kind, order.Job, order.Runs,
                p.Facility, _buyAll, _repeat, _reserve, _split, _cargo, _cargoRuns);
            // Kept for DrawPlaced. Clearing _order and _item leaves the preview.
            _placed = (OrderName(order), order.Runs, p.Steps.Length, p.Seconds);
            _order = null;
            _item = null;
            this.MarkSeen(OrdersTopic);
        }

        // Holds whichever request was set last this frame: a cargo count, a facility, a hand run,
        // or the Place.
        return cargoChosen;

        // A line of text under the rows, fitted to the panel; an open row of pills ends first.
        void Line(string text, uint colour)
        {
            EndRow();
            ui.Label(small, r.X + pad, y, Hud.Fit(small, text, w - 2 * pad), colour);
            y += small.LineHeight + 2 * s;
        }

        // A toggle in the current row, accented while on; the row wraps where it runs out.
        bool Pill(string id, string label, bool on, string tip = null)
        {
            var pw = Em.ButtonW(ui, small, label, 0f, 24);
            Wrap(pw);
            var hit = ui.Named(tip ?? label).Button(id, new UiRect(fx, y, pw, bh), label, small, 4 * s, edge: on ? Theme.Accent : null);
            fx += pw + 8 * s;
            return hit;
        }

        // A number stepper in the current row; the new value when it was stepped.
        int? Stepper(string id, int value, int min, int max, string label, string valueText, string tip)
        {
            var sw = StationChrome.StepperWidth(ui, small, valueText, label);
            Wrap(sw);
            var next = StationChrome.Stepper(ui, small, id, fx, y, value, min, max, label, valueText, name: tip);
            fx += sw + 8 * s;
            return next;
        }

        // Starts a new row when a piece this wide no longer fits on the current one.
        void Wrap(float width)
        {
            // A piece wider than the panel still goes on an empty row instead of wrapping again
            // and again.
            if (fx > r.X + pad && fx + width > r.Right - pad) EndRow();
        }

        // Closes the current row of pills: the next row starts at the left edge below it.
        void EndRow()
        {
            // A no-op at the left edge, so Line after a closed row adds no blank gap.
            if (fx <= r.X + pad) return;
            fx = r.X + pad;
            y += bh + 6 * s;
        }
    }

    /// <summary>The Back and Confirm buttons under an order, in the same place
    /// whatever the window shows; Confirm is disabled when it must be.</summary>
    private static (bool Back, bool Confirm) DrawOrderActions(UiContext ui, UiFont small, UiRect r, float pad, bool enabled, UiFont body = null)
    {
        var s = ui.Scale;
        var font = body ?? small;
        var bh = Em.Row(ui, font, 30, 1, 10f);
        var cw = Em.ButtonW(ui, font, Loc.T("Confirm"), 160f, 24);
        var back = Em.ButtonW(ui, font, Loc.T("Back"), 110f, 24);
        // Confirm sits at the bottom right, with Back 8*s to its left.
        var confirm = new UiRect(r.Right - pad - cw, r.Bottom - pad - bh, cw, bh);
        var wentBack = ui.Named(Loc.T("Back to the recipes")).Button("build.back", new UiRect(confirm.X - 8 * s - back, confirm.Y, back, bh), Loc.T("Back"), font);
        var confirmed = ui.Button("build.confirm", confirm, Loc.T("Confirm"), font, enabled: enabled, edge: Theme.Accent);
        return (wentBack, confirmed);
    }

    /// <summary>The screen after an order is placed: what was queued, and the
    /// buttons to see the orders or make something else.</summary>
    private CraftingRequest DrawPlaced(UiContext ui, UiFont body, UiFont small, UiRect r, float pad, float y)
    {
        var s = ui.Scale;
        // Returns null when nothing has been placed.
        if (_placed is not (var name, var runs, var steps, var seconds)) return null;
        var w = r.W - 2 * pad;
        foreach (var l in body.Wrap(Loc.F("Queued: {0} x{1}. {2} jobs, done in about {3} once everything it needs is here.", name, runs, steps, Duration(seconds)), w))
        {
            ui.Label(body, r.X + pad, y, l, Theme.Good);
            y += body.LineHeight;
        }
        y += 12 * s;
        var h = Em.Row(ui, small, 28, 1, 10f);
        var goX = Em.ButtonW(ui, small, Loc.T("See orders"), 140f, 24);
        var again = Em.ButtonW(ui, small, Loc.T("Make something else"), 160f, 24);
        if (ui.Button("craft.placed.orders", new UiRect(r.X + pad, y, goX, h), Loc.T("See orders"), small,
            edge: Theme.Accent))
        {
            _placed = null;
            _section = WorkshopSection.Orders;
        }
        if (ui.Button("craft.placed.make", new UiRect(r.X + pad + goX + 8 * s, y, again, h),
            Loc.T("Make something else"), small)) { _placed = null; _section = WorkshopSection.Make; }
        return null;
    }

    /// <summary>A recipe that makes a cargo module one of the hull's sockets takes.</summary>
    private static bool CargoModule(RecipeDef rc, RecipeDef hull)
        => rc.Module && rc.Outputs.Count > 0
            && So.Sim.Fitting.Modules.Find(rc.Outputs[0].Item) is { Type.Kind: So.Sim.Fitting.ModuleKind.Cargo } m
            && So.Sim.Fitting.Hulls.Find(hull.Hull) is { } h && h.Sockets.Any(x => x.Takes(m));
}
