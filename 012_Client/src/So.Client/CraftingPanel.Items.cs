/*
 * Draws the detail parts of the crafting panel: one selected recipe with its outputs, inputs,
 * warnings and buttons; the list of blueprints, originals and augments on hand; a single
 * run-by-hand row; and the run-count stepper for an order. Each draw method returns at most one
 * CraftingRequest for a button clicked this frame, or null, for the caller to act on. They share
 * panel state such as _item, _order, _skills and the default catalog, and RunByHand and
 * RunsStepper also change _order and _item. Layout walks a y coordinate down, with every gap
 * multiplied by ui.Scale.
 */
using So.Contracts;
using So.Sim.Augments;
using So.Sim.Crafting;
using So.Sim.Fitting;
using So.Sim.Skills;
using So.UI;

namespace So.Client;

internal sealed partial class CraftingPanel : IFullPanel
{
    private CraftingRequest? DrawItem(UiContext ui, UiFont body, UiFont small, UiRect r, float pad, float y, CraftingView view, IndustryView industry,
                                      string status, uint statusColour)
    {
        CraftingRequest? act = null;
        // _item must already be set by the caller. If it has no recipe, nothing is drawn and no
        // request is made.
        RecipeDef? rec = CraftingCatalog.Default.Recipe(_item!);
        if (rec is null)
            return null;
        float s = ui.Scale; float x0 = r.X + pad; float w = r.W - 2 * pad;
        // Starter recipes count as known without being in view.Known.
        bool known = rec.Starter || view.Known.Contains(rec.Id);
        string? missingSkill = SkillGap(rec, _skills);

        // The title row becomes clickable for the info card only when the first output is a known
        // module and OwnFit is non-null.
        if (rec.Outputs.Count > 0 && OwnFit is not null && Modules.Find(rec.Outputs[0].Item) is not null
            && ui.Named(Loc.F("Info on {0}", Loc.Name(rec.Name))).ClickArea($"craft.open.{rec.Id}",
            new UiRect(x0, y - 2 * s, w, body.LineHeight + 4 * s)))
            _card.Show(rec.Outputs[0].Item, null);
        if (rec.Outputs.Count > 0)
            ItemIcons.Label(ui, body, x0, y, rec.Outputs[0].Item, Hud.Fit(body, Loc.Name(rec.Name),
                w - ItemIcons.Indent(ui, body)), Theme.Text);
        else
            ui.Label(body, x0, y, Hud.Fit(body, Loc.Name(rec.Name), w), Theme.Text);
        y += body.LineHeight + 8 * s;
        Line(ui, small, x0, w, ref y, Loc.F("Makes: {0}", string.Join(", ", System.Linq.Enumerable.Select(rec.Outputs,
            o => Amount(o.Item, o.Qty) + " " + Name(o.Item)))), Theme.Text);
        // Recycling returns depend on the player's skills, so this line appears only when that
        // call yields at least one item.
        var cells = CraftingCatalog.Default.RecycleReturns(rec, _skills).ToArray();
        if (cells.Length > 0)
            Line(ui, small, x0, w, ref y, Loc.F("Your recycling cells add: {0}", string.Join(", ", System.Linq.Enumerable.Select(cells,
                o => Amount(o.Item, o.Qty) + " " + Name(o.Item)))), Theme.Good);
        // If this port lacks the recipe's facility, the line turns hostile and gains a "not at
        // this port" suffix.
        bool facility = view.Facilities.Contains(rec.Facility);
        Line(ui, small, x0, w, ref y, Loc.F("At: {0}  ·  {1} a run{2}", FacilityWord(rec.Facility), Duration(rec.Seconds),
            facility ? "" : "  ·  " + Loc.T("not at this port")), facility ? Theme.TextDim : Theme.Hostile);
        if (rec.Outputs.Count > 0)
        {
            var od = Modules.Find(rec.Outputs[0].Item);
            if (od is not null)
            {
                // KeyStat gives a stat name and value. The ", value name" part is added only when
                // the name is non-empty.
                var (ks, kv) = OutfitterTab.KeyStat(od);
                Line(ui, small, x0, w, ref y, Loc.F("A size {0} {1} module{2}  ·  {3:0.#} PU, {4:0.#} t",
                    od.Type.Size.ToString().ToLowerInvariant(), OutfitterTab.KindWord(od.Type.Kind),
                    ks.Length > 0 ? Loc.F(", {0:0.#} {1}", kv, ks) : "", od.DrawPu, od.MassTonnes), Theme.TextDim);
            }
        }
        // What goes in a run, with how much of each is on hand.
        ui.Label(small, x0, y, Loc.T("NEEDS, FOR ONE RUN"), Theme.TextDim);
        y += small.LineHeight + 4 * s;
        foreach (var (item, qty) in rec.Inputs)
        {
            double have = Have(view, item);
            // The 1e-9 tolerance absorbs floating error. For example, have 4.9999999999 against
            // qty 5 gives 5.0000000009, which is not below 5, so the input is not marked short.
            bool short_ = have + 1e-9 < qty;
            ItemIcons.Label(ui, small, x0 + 8 * s, y, item, Hud.Fit(small,
                Loc.F("{0}  {1:0.#} / {2}", Name(item), have, Amount(item, qty)),
                w - 8 * s - ItemIcons.Indent(ui, small)), short_ ? Theme.Warning : Theme.Text);
            y += small.LineHeight + 4 * s;
        }
        y += 4 * s;
        if (!known)
            Line(ui, small, x0, w, ref y, Loc.T("You do not know this recipe yet: learn its blueprint."), Theme.Hostile);
        if (missingSkill is not null)
            Line(ui, small, x0, w, ref y, Loc.F("You need a skill for this: {0}.", missingSkill), Theme.Hostile);
        // This hint appears only when one run cannot be made from what is here now. It does not
        // disable Build.
        if (!CanMake(rec, view, 1))
            Line(ui, small, x0, w, ref y, Loc.T("Build makes or buys what is missing where it can; the order shows each step first."), Theme.TextDim);
        // Buttons on the bottom row, so a long panel still has them in reach.
        float btnAreaH = Em.Row(ui, body, 30f, 1, 10f);
        // The button row is anchored to the bottom of r, not to y. Buttons are laid right to left,
        // with bx moving left by each width plus 8 scaled units.
        float btnY = r.Bottom - pad - btnAreaH;
        float bx = r.Right - pad;
        float bw = Em.ButtonW(ui, body, Loc.T("Build"), 140f, 24f);
        bx -= bw;
        // Build needs the recipe known and no skill gap, but not the inputs. It opens a one-run
        // Component order, and the later buttons can overwrite act if also clicked.
        if (ui.Named(Loc.F("Build order: {0}", Loc.Name(rec.Name))).Button($"craft.build.{rec.Id}", new UiRect(bx, btnY, bw, btnAreaH),
            Loc.T("Build"), body, 4 * s, known && missingSkill is null, Theme.Accent))
            act = OpenOrder(BuildKindCode.Component, rec.Id, 1, true);
        // Print is offered only for known, non-starter recipes that produce no hull.
        if (known && !rec.Starter && rec.Hull.Length == 0)
        {
            float pw = Em.ButtonW(ui, small, Loc.T("Print"), 90f, 20f);
            bx -= pw + 8 * s;
            if (ui.Named(Loc.F("Print a blueprint of {0}", Loc.Name(rec.Name))).Button($"craft.print.{rec.Id}",
                new UiRect(bx, btnY, pw, btnAreaH), Loc.T("Print"), small, 4 * s, true))
                act = OpenOrder(BuildKindCode.Print, rec.Id, 1, true);
        }
        // Auto refining needs a refining recipe with exactly one input and refinery practice rank
        // 3 or more.
        if (CraftingCatalog.IsRefining(rec) && rec.Inputs.Count == 1)
        {
            int refSkill = _skills?.LiveRank("mining.refinery_practice") ?? 0;
            if (refSkill >= 3)
            {
                string ore = rec.Inputs[0].Item;
                bool auto = view.RefineOrder.Contains(ore);
                float aw = Em.ButtonW(ui, small, Loc.T("Auto"), 90f, 20f);
                bx -= aw + 8 * s;
                // The click sends the whole new list. It removes the ore if it is already there,
                // or appends it otherwise.
                if (ui.Named(auto ? Loc.F("Stop refining {0} automatically", Name(ore)) : Loc.F("Refine {0} automatically", Name(ore))).Button($"craft.auto.{rec.Id}", new UiRect(bx, btnY, aw, btnAreaH), Loc.T("Auto"), small, 4 * s, true, auto ? Theme.Accent : null))
                    act = new CraftingRequest.RefineOrder(auto
                        ? view.RefineOrder.Where(o => o != ore).ToArray()
                        : [.. view.RefineOrder, ore]);
            }
        }
        // The status text sits just above the button row.
        if (status.Length > 0)
            ui.Label(small, x0, btnY - small.LineHeight - 6 * s, Hud.Fit(small, status, w), statusColour);
        return act;
    }

    // What you have: each blueprint, original and augment with a single button.
    private CraftingRequest? DrawHand(UiContext ui, UiFont body, UiFont small, UiRect r, float pad, float y, CraftingView view)
    {
        CraftingRequest? act = null;
        var cat = CraftingCatalog.Default;
        float s = ui.Scale;
        float x = r.X + pad, right = r.Right - pad;
        // Used tonnage is each hold line's quantity times its unit mass, summed.
        double used = view.Hold.Sum(l => l.Quantity * cat.UnitTonnes(l.Item));
        ui.Label(small, x, y, Hud.Fit(small, Loc.F("In storage here and your hold  ·  hold {0:0.0} / {1:0} t", used, view.HoldCapacity), right - x), Theme.TextDim);
        y += small.LineHeight + 8 * s;

        // Rows are collected first so the shared button width and the scroll height are known
        // before any row is drawn.
        var rows = new List<(string Item, string Title, string Body, string Action, string Key, bool Enabled, Func<CraftingRequest?> Go)>();
        bool cardsKnow = (_skills?.LiveRank("manufacturing.blueprint_copying") ?? 0) >= 1;
        // Ordinal sorting keeps the row order the same on every frame.
        foreach (string item in OnHand(view).OrderBy(i => i, StringComparer.Ordinal))
        {
            double qty = Have(view, item);
            // Each item becomes at most one row: a teaching blueprint first, then an uncopied
            // original, then an augment. The continue statements stop later matches, and items
            // matching none are skipped.
            RecipeDef? teaches = cat.Teaches(item);
            if (teaches is not null)
            {
                bool known = view.Known.Contains(teaches.Id);
                rows.Add((item, Name(item), known ? Loc.T("You know this recipe already.") : Loc.F("Blueprint x{0:0}: learning it uses one up.", qty),
                    known ? Loc.T("Known") : Loc.T("Learn"), "craft.learn." + item, !known, () => new CraftingRequest.Learn(item)));
                continue;
            }
            // Only originals (Copy false) whose recipe exists are listed. Copying needs Blueprint
            // Copying rank 1 or more and at least one copy left.
            if (cat.Originals.Pattern(cat, item) is { Copy: false } orig && cat.Recipe(orig.Row.Recipe) is { } made)
            {
                rows.Add((item, Loc.F("Original: {0}", Loc.Name(made.Name)), Loc.F("{0} uses, {1} copies left{2}", orig.Uses, orig.Copies,
                    cardsKnow ? "" : "  ·  " + Loc.T("copying needs Blueprint Copying 1")), Loc.T("Copy"), "craft.copy." + item,
                    cardsKnow && orig.Copies > 0, () => OpenOrder(BuildKindCode.Copy, made.Id, 1, false)));
                continue;
            }
            if (AugmentCatalog.Find(item) is { } aug)
            {
                string kind = aug.Kind == AugmentKind.Development ? Loc.T("permanent, no slot") : Loc.T("fitted, destroyed if removed");
                // Installing is enabled only at a port whose facilities include "lab".
                bool ok = view.Facilities.Contains("lab");
                rows.Add((item, Loc.Name(aug.Name), ok ? Loc.F("Augment: {0}", kind) : Loc.F("Augment: {0}  ·  installed at a port with a lab", kind), Loc.T("Install"), "craft.install." + item, ok, () => new CraftingRequest.Install(item)));
            }
        }
        if (rows.Count == 0)
        {
            StationChrome.Empty(ui, body, small, x, y, right - x, Loc.T("No blueprints, augments or originals here."));
            return null;
        }
        // Each row takes a button line plus one small text line plus a 6-unit gap.
        float lh = Em.Row(ui, body, 30f, 1, 8f), linePitch = lh + small.LineHeight + 6 * s;
        // All buttons share the width of the widest distinct action label, so they line up.
        float cw = rows.Select(row => row.Action).Distinct().Max(a => Em.ButtonW(ui, small, a, 90f, 20f));
        // The list is at least one row tall even when little space remains below y.
        var listRect = new UiRect(x - 4 * s, y, right - x + 8 * s, MathF.Max(linePitch, r.Bottom - pad - y));
        float ry = _handList.Begin(ui, listRect, rows.Count * linePitch);
        // Clicks count only while the mouse is inside the list rectangle, so a button scrolled
        // partly out of view cannot fire.
        bool inside = listRect.Contains(ui.Mouse);
        foreach (var (item, title, line, action, key, enabled, go) in rows)
        {
            float rowY = ry;
            ry += linePitch;
            // Rows entirely outside the visible rectangle are not drawn, but ry has already
            // advanced, so the rows below stay in place.
            if (rowY + linePitch < listRect.Y || rowY > listRect.Bottom)
                continue;
            float cx = right - 10 * s - cw;
            ItemIcons.Label(ui, body, x, rowY + (lh - body.LineHeight) / 2, item, Hud.Fit(body, title, cx - 10 * s - x - ItemIcons.Indent(ui, body)), Theme.Text);
            ui.Label(small, x + ItemIcons.Indent(ui, body), rowY + lh, Hud.Fit(small, line, cx - 10 * s - x - ItemIcons.Indent(ui, body)), Theme.TextDim);
            if (ui.Named(Loc.F("{0} {1}", action, title)).Button(key, new UiRect(cx, rowY + 2 * s, cw, lh - 4 * s),
                action, small, 4 * s, enabled) && inside)
                act = go();
        }
        _handList.End(ui);
        return act;
    }

    // One recipe, run by hand here, with why it can or cannot start now.
    private CraftingRequest? RunByHand(UiContext ui, UiFont small, ref float y, float x, float right,
        string job, int runs, CraftingView view, IndustryView industry, string? label = null)
    {
        RecipeDef? r = CraftingCatalog.Default.Recipe(job);
        // Returns null both when the recipe is missing and when it produces a hull.
        if (r is not { Hull.Length: 0 })
            return null;
        float s = ui.Scale;
        float lh = Em.Row(ui, small, 26f, 1, 8f);
        string runByHand = Loc.T("Run by hand");
        float cw = Em.ButtonW(ui, small, runByHand, 110f, 20f);
        string? gap = SkillGap(r, _skills);
        // Starting needs the inputs for every run, a free hand slot, and no skill gap.
        bool enabled = CanMake(r, view, runs) && HandSlotFree(view, industry) && gap is null;
        // The first failing check, in this fixed order, becomes the reason shown. The last text
        // appears only when all checks pass.
        string why = !r.Starter && !view.Known.Contains(r.Id)
            ? Loc.T("not known")
            : !view.Facilities.Contains(r.Facility) ? Loc.F("needs {0}", FacilityWord(r.Facility))
            : gap is not null ? gap
            : !HandSlotFree(view, industry) ? Loc.T("no free slot")
            : !CanMake(r, view, runs) ? Loc.T("inputs not all here")
            : Loc.T("starts now in your craft slot");
        ui.Label(small, x, y + (lh - small.LineHeight) / 2, Hud.Fit(small,
            Loc.F("{0}  ·  {1}", label ?? Loc.F("{0} x{1}", Name(r.Outputs.Count > 0 ? r.Outputs[0].Item : r.Id), runs), why),
            right - cw - 10 * s - x), enabled ? Theme.Text : Theme.TextDim);
        CraftingRequest? act = null;
        if (ui.Named(Loc.F("Run {0} by hand", Loc.Name(r.Name))).Button("craft.make." + r.Id, new UiRect(right - cw, y, cw, lh),
            runByHand, small, 4 * s, enabled))
        {
            act = new CraftingRequest.Craft(r.Id, runs);
            // Starting a run clears the selected order and item.
            _order = null;
            _item = null;
        }
        y += lh + 4 * s;
        return act;
    }

    // The run count for an order, from the stepper. Also the hook that re-asks the
    // server for the breakdown whenever the run count changes.
    private CraftingRequest? RunsStepper(UiContext ui, UiFont small, UiRect r, float pad, float y,
        (BuildKindCode Kind, string Job, int Runs) order)
    {
        // The stepper appears only for Component orders whose recipe exists and makes no hull.
        if (order.Kind != BuildKindCode.Component || CraftingCatalog.Default.Recipe(order.Job) is not { Hull.Length: 0 })
            return null;
        float cw = StationChrome.StepperWidth(ui, small, $"{order.Runs}", Loc.T("Runs"));
        // The stepper yields null when the count did not change this frame. The count stays
        // between 1 and MaxRuns.
        if (StationChrome.Stepper(ui, small, "build.runs", r.Right - pad - cw, y, order.Runs, 1, MaxRuns, Loc.T("Runs"),
            null, "minus", "plus", Loc.T("runs of the order")) is not { } runs)
            return null;
        // The new count is kept even offline. Only the preview request is skipped then.
        _order = order with { Runs = runs };
        if (Offline)
            return null;
        // The load state is marked as asked before the Preview request is returned, carrying the
        // current facility and cargo choices.
        _previewLoad.Asked();
        return new CraftingRequest.Preview(order.Kind, order.Job, runs, _facility, _cargo, _cargoRuns);
    }

    /// <summary>Text wrapped to the width, one line under the other from y, with a small gap after.</summary>
    private static void Line(UiContext ui, UiFont font, float x, float w, ref float y, string text, uint colour)
    {
        // Each wrapped line moves y down by one line height. A 2-unit gap follows the last line.
        foreach (var line in font.Wrap(text, w))
        {
            ui.Label(font, x, y, line, colour);
            y += font.LineHeight;
        }
        y += 2 * ui.Scale;
    }
}
