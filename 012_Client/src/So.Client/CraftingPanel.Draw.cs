/*
 * Draws the workshop panel each frame and hands back one CraftingRequest, or null, for the caller
 * to act on. Draw first reconciles the incoming view with the panel's selection fields (_order,
 * _placed, _item, _section, _card). It then picks one screen: an order preview, a placed-order
 * notice, a recipe page, or the section chosen on the left rail, with the running slots above the
 * Refine, Modules and Ammo sections. The static helpers supply the rail's slot lines, order and
 * facility names, hand-slot checks, skill-gap and refusal texts, recipe tab grouping and the list
 * of recipes usable here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using So.Contracts;
using So.Sim.Crafting;
using So.Sim.Fitting;
using So.Sim.Skills;
using So.UI;

namespace So.Client;

/// <summary>
/// The workshop: browse the recipes known here, order builds and copies,
/// and watch and collect the running craft and research jobs.
/// </summary>
internal sealed partial class CraftingPanel : IFullPanel
{
    /// <summary>
    /// Runs once per frame and draws the chosen screen. Returns a request when the player acted or
    /// a reload is needed. Returns null when the panel is closed, a navigation click was handled,
    /// or nothing happened.
    /// </summary>
    public CraftingRequest Draw(UiContext ui, UiFont title, UiFont body, UiFont small,
        CraftingView view, long nowMs, string station, string status, uint statusColour,
        SkillSet skills = null, IndustryView industry = null,
        BuildPreview preview = null, CommandReceipt receipt = null,
        (uint, uint)? at = null, string origin = "sol", ScienceView science = null)
    {
        if (!Open) return null;
        _skills = skills;
        _science = science;
        _origin = origin;
        // A view for a different system or body than the one docked at is dropped, so the loading
        // screen shows instead of another station's stock.
        if (view != null && at != null && (view.SystemId, view.BodyId) != at.Value) view = null;
        _load.Notice(receipt);
        CraftingRequest request = null;
        float sc = ui.Scale;
        float pad = 18f * sc;
        float px = System.MathF.Min(1040f * sc, ui.Width - 32f * sc);
        float py = System.MathF.Min(660f * sc, ui.Height - 96f * sc);
        UiRect panel = HudChrome.FullPanel(ui, px, py);
        var window = PanelChrome.Window(ui, "crafting", ref panel, title, pad);
        // Every early return below still passes through the finally block, so the window chrome is
        // always disposed.
        try
        {
        string head = Loc.F("Workshop  ·  {0}", station);
        // Clears a selected item whose recipe the catalog no longer knows, so later lookups can
        // treat a non-null _item as a valid recipe.
        if (_item != null && CraftingCatalog.Default.Recipe(_item) == null) _item = null;
        // A recipe whose card is open is noted as looked at.
        if (_item != null) _looked.Add(_item);
        // The three screen flags are ordered by precedence: an open order beats a placed notice,
        // which beats a chosen recipe, so at most one of them is true. researching is checked
        // apart from them.
        bool researching = _section == WorkshopSection.Research && _startProject != null && view != null;
        bool prefilled = _order != null && view != null;
        bool done = !prefilled && _placed != null && view != null;
        bool recipeChosen = !prefilled && !done && _item != null && view != null;
        string chosen = _item == null ? "" : CraftingCatalog.Default.Recipe(_item) is { } rcName ? Loc.Name(rcName.Name) : "";
        // The breadcrumb trail follows the screen flags. An order opened from a recipe page keeps
        // that recipe's name as the middle crumb; otherwise the order's own name is shown.
        IReadOnlyList<string> trail = prefilled
            ? _orderFromItem && _item != null
                ? new[] { head, chosen, Loc.T("Order") }
                : new[] { head, OrderName(_order.Value), Loc.T("Order") }
            : done ? new[] { head, Loc.T("Order placed") }
            : recipeChosen ? new[] { head, chosen } : new[] { head };
        var backBar = StationChrome.BackBar(ui, panel, title, body, small, trail,
            "craft", pad, prefilled || done || recipeChosen || researching || _card.Open);
        if (backBar.Closed) { Close(); return null; }
        // Back undoes the deepest open screen via StepBack. In research it only drops the project
        // being started.
        if (backBar.Back && (prefilled || done || recipeChosen || _card.Open)) { StepBack(); return null; }
        if (backBar.Back && researching) { _startProject = null; return null; }
        // Crumb 0 is the workshop head and also clears the chosen recipe. Any other crumb leaves
        // the recipe open and drops only the order and the placed notice.
        if (backBar.Crumb is int crumb)
        {
            if (crumb == 0) { _order = null; _placed = null; _item = null; }
            else { _order = null; _placed = null; }
            return null;
        }
        float cy = backBar.Below + 6f * sc;
        // Without a view only the loading line is drawn. Its retry button turns into a Reload
        // request.
        if (view == null)
        {
            if (_load.Draw(ui, body, body, panel.X + pad, cy, Loc.T("Loading..."),
                    Loc.T("Couldn't load crafting here, try again."), Loc.T("Retry loading crafting"), "craft.retry",
                    null, LoadReason, small, Theme.Accent))
                return new CraftingRequest.Reload();
            return null;
        }
        _load.Loaded();
        if (_card.Open)
        {
            if (OwnFit is { } oFit)
            {
                // Counts the carded module across storage and hold. The floor gets a tiny epsilon
                // so a sum such as 2.9999999999 shows as 3, not 2.
                double owned = view.Storage.Concat(view.Hold)
                    .Where(st => st.Item == _card.Module).Sum(st => st.Quantity);
                _card.Draw(ui, title, body, small,
                    new UiRect(panel.X + pad, cy, panel.W - 2 * pad, panel.Bottom - pad - cy),
                    oFit, skills, new(ModuleInfoButtons.None,
                        Have: (int)Math.Floor(owned + 1e-9)));
                return null;
            }
        }
        // The coach line shows once per topic. The first time it appears it is marked seen, and
        // _coachShowing keeps it up while this panel lives.
        bool showCoach = Coach && !Offline && (_coachShowing || !WasSeen(CoachTopic));
        if (showCoach && !_coachShowing)
        {
            _coachShowing = true;
            MarkSeen(CoachTopic);
        }
        float foot = panel.Bottom - pad - small.LineHeight;
        // The body area stops above the footer status line and, when shown, above the coach line
        // too.
        float bodyBottom = foot - 6f * sc - (showCoach ? small.LineHeight + 6f * sc : 0f);
        if (showCoach)
            ui.Label(small, panel.X + pad, bodyBottom + 6f * sc,
                Hud.Fit(small, Pinned.Count > 0
                    ? Loc.T("Coach: Build makes the whole chain for you. Start with the job's module.")
                    : Loc.T("Coach: Build makes the whole chain for you; Run by hand under its Details does one step."),
                    panel.W - 2 * pad), Theme.Accent);
        var rail = RailItems(view, industry, nowMs);
        // When the remembered section's rail entry is hidden, the panel falls back to Make.
        if (!rail[(int)_section].Shown) _section = WorkshopSection.Make; // that desk is closed
        float railW = StationChrome.RailWidth(ui, body, rail);
        // Slot status sits at the bottom of the rail, where the player keeps
        // looking while they work.
        var summary = SlotSummary(view, nowMs);
        // The slot block's height is one header line plus padding plus one line per entry. With
        // two entries it is three line heights plus 14 units, scaled.
        float sumH = summary.Count == 0 ? 0f
            : small.LineHeight + 10f * sc + summary.Count * (small.LineHeight + 2f * sc);
        int tab = StationChrome.Rail(ui, new UiRect(panel.X + pad, cy, railW,
            MathF.Max(0f, bodyBottom - sumH - cy)), body, rail, (int)_section, "craft.tab");
        // Switching tabs clears the recipe, order, placed notice, page and pending research
        // project, so the new section opens at its top.
        if (tab >= 0)
        {
            _section = (WorkshopSection)tab;
            _item = null;
            _order = null;
            _placed = null;
            _page = 0;
            _startProject = null;
            // The science bench asks for its records when you open it.
            if (_section == WorkshopSection.Bench) request = new CraftingRequest.ScienceRefresh();
        }
        if (summary.Count > 0)
        {
            float y = bodyBottom - sumH + 8f * sc;
            ui.Label(small, panel.X + pad, y, Loc.T("SLOTS"), Theme.TextDim);
            y += small.LineHeight + 2f * sc;
            foreach (var (line, col) in summary)
            {
                ui.Label(small, panel.X + pad, y, Hud.Fit(small, line, railW - 8f * sc), col);
                y += small.LineHeight + 2f * sc;
            }
        }
        float x = panel.X + pad + railW + 16f * sc;
        var panes = new UiRect(x - pad, panel.Y, panel.Right - x + pad, bodyBottom + pad - panel.Y);
        // A request from the sub-screen wins. The tab's science refresh is only returned when the
        // sub-screen asked for nothing.
        if (prefilled)
            return DrawPreview(ui, body, small, panes, pad, cy, _order.Value, preview, industry, view, status, statusColour) ?? request;
        if (done)
        {
            DrawPlaced(ui, body, small, panes, pad, cy);
            return request;
        }
        if (recipeChosen)
            return DrawItem(ui, body, small, panes, pad, cy, view, industry, status, statusColour) ?? request;
        switch (_section)
        {
            case WorkshopSection.Refine:
            case WorkshopSection.Modules:
            case WorkshopSection.Ammo:
            {
                // Slot rows are drawn above the section and advance cy through ref, so the section
                // below starts under them. A tab request set this frame is kept over a slot click.
                var slot = DrawSlots(ui, body, small, panes, pad, ref cy, view, nowMs);
                if (request == null) request = slot;
                break;
            }
        }
        switch (_section)
        {
            case WorkshopSection.Orders:    request = DrawQueue(ui, body, small, panes, pad, cy, industry, view, nowMs) ?? request; break;
            case WorkshopSection.Hand:      request = DrawHand(ui, body, small, panes, pad, cy, view) ?? request; break;
            case WorkshopSection.Research:  request = DrawResearch(ui, body, small, panes, pad, cy, view, nowMs, origin) ?? request; break;
            case WorkshopSection.Bench:     request = DrawBench(ui, body, small, panes, pad, cy, view, nowMs) ?? request; break;
            case WorkshopSection.Rig:       request = DrawRig(ui, body, small, panes, pad, cy, view) ?? request; break;
            // Refine, Modules, Ammo and Make all reach DrawMake through this default, after their
            // slot rows.
            default:           request = DrawMake(ui, body, small, panes, pad, cy, view, industry) ?? request; break;
        }
        if (status.Length > 0)
        {
            float rightEdge = panel.Right - pad;
            // The status text is clipped to leave room for _pagerW, which a section's drawing may
            // set this frame.
            ui.Label(small, x, foot, Hud.Fit(small, status, rightEdge - x - _pagerW),
                statusColour);
        }
        // _pagerW is reset after use, so a section that draws no pager gets the full width next
        // frame.
        _pagerW = 0f;
        } finally { window.Dispose(); }
        return request;
    }

    /// <summary>The craft and research slots, one line each. Collect actions live
    /// beside the jobs; the rail copy is display-only so it stays usable while
    /// browsing another tab.</summary>
    private static List<(string Text, uint Colour)> SlotSummary(CraftingView view, long nowMs)
    {
        // Looks only at the first job of each kind. An idle craft slot gets a dim line, while an
        // empty research slot gets no line at all.
        var lines = new List<(string, uint)>();
        foreach (bool research in new[] { false, true })
        {
            CraftJob j = view.Jobs.FirstOrDefault(j => j.Research == research);
            string slot = research ? Loc.T("Research") : Loc.T("Craft");
            if (j == null) { if (!research) lines.Add((Loc.F("{0}: idle", slot), Theme.TextDim)); continue; }
            bool done = nowMs >= j.FinishesAtMs;
            // Time left is passed in seconds. A job finishing 90,000 ms from now shows
            // Duration(90.0).
            lines.Add((done ? Loc.F("{0}: done", slot) : Loc.F("{0}: {1}", slot, Duration((j.FinishesAtMs - nowMs) / 1000.0)),
                done ? Theme.Good : Theme.Accent));
        }
        return lines;
    }

    /// <summary>
    /// Draws one row per running job (craft, then research) with name, progress meter, time left
    /// and collect buttons. It moves y past the rows and returns the collect request that was
    /// clicked, if any.
    /// </summary>
    private CraftingRequest DrawSlots(UiContext ui, UiFont body, UiFont small,
        UiRect r, float pad, ref float y, CraftingView view, long nowMs)
    {
        CraftingRequest request = null;
        var cat = CraftingCatalog.Default;
        float sc = ui.Scale;
        float rowH = Em.Row(ui, body, 26f);
        float kindW = Em.Col(ui, small, 80f, [Loc.T("Craft"), Loc.T("Research")]);
        float holdW = Em.ButtonW(ui, small, Loc.T("To hold"), 110f);
        float collectW = Em.ButtonW(ui, small, Loc.T("To storage"), 110f);
        float handW = Em.ButtonW(ui, small, Loc.T("Collect"), 110f);
        bool any = false;
        foreach (bool research in new[] { false, true })
        {
            CraftJob job = view.Jobs.FirstOrDefault(j => j.Research == research);
            if (job == null) continue;
            any = true;
            string slot = research ? Loc.T("Research") : Loc.T("Craft");
            ui.Label(small, r.X + pad, y + (rowH - small.LineHeight) / 2f, slot, Theme.TextDim);
            float x = r.X + pad + kindW;
            // The span is at least 1 ms so a zero-length job cannot divide by zero. Started at 0,
            // finishing at 10,000 and now at 2,500 gives frac 0.25.
            long span = Math.Max(1, job.FinishesAtMs - job.StartedAtMs);
            double frac = Math.Clamp((nowMs - job.StartedAtMs) / (double)span, 0.0, 1.0);
            bool done = nowMs >= job.FinishesAtMs;
            // Collecting needs the hangar it was queued at.
            bool here = job.SystemId == view.SystemId && job.BodyId == view.BodyId;
            string away = Loc.T("Collect where it was queued");
            // rest is the right edge of the space left of the buttons. When the job sits
            // elsewhere, that space is the width of the away notice instead.
            float rest = r.Right - pad - (!here ? small.Measure(away)
                : research ? handW : holdW + collectW + 8f * sc) - 12f * sc;
            string what = research ? Name(job.Job) : $"{Name(job.Job)} x{job.Runs}";
            // The name takes 40% of the free width, capped at 260 scaled units. The meter then
            // takes 40% of what is left, between 40 and 200 units.
            float labelW = MathF.Min(260f * sc, (rest - x) * 0.4f);
            ui.Label(body, x, y + (rowH - body.LineHeight) / 2f, Hud.Fit(body, what, labelW), Theme.Text);
            x += labelW + 10f * sc;
            float meterW = MathF.Max(40f * sc, MathF.Min(200f * sc, (rest - x) * 0.4f));
            ui.Meter(new UiRect(x, y + (rowH - 6f * sc) / 2f, meterW, 6f * sc), frac,
                done ? Theme.Good : Theme.Accent);
            string when = done ? Loc.T("Done") : Loc.F("{0} left", Duration((job.FinishesAtMs - nowMs) / 1000.0));
            // Craft jobs whose outputs, multiplied by the run count, carry a certification fee
            // show that fee in credits after the time.
            if (!research && cat.Recipe(job.Job) is { } rc && CraftingCatalog.CertificationFee(rc,
                    rc.Outputs.Select(o => (o.Item1, o.Item2 * job.Runs))) is { } fee and > 0)
                when = Loc.F("{0}  ·  certification {1:N0} Cr", when, fee);
            float labelX = x + meterW + 10f * sc;
            ui.Label(small, labelX, y + (rowH - small.LineHeight) / 2f, Hud.Fit(small, when, rest - labelX),
                done ? Theme.Good : Theme.TextDim);
            float btnH = rowH - 4f * sc;
            if (!here)
                ui.Label(small, r.Right - pad - small.Measure(away),
                    y + (rowH - small.LineHeight) / 2f, away, Theme.TextDim);
            else if (research)
            {
                // The done flag goes to every collect button. Research collects with Collect(true,
                // false); craft output goes to the hold with (false, true) or to storage with
                // (false, false).
                if (ui.Button("craft.collect.research", new UiRect(r.Right - pad - handW, y + 2f * sc, handW, btnH),
                        Loc.T("Collect"), small, 4f * sc, done)) request = new CraftingRequest.Collect(true, false);
            }
            else
            {
                if (ui.Button("craft.collect.hold", new UiRect(r.Right - pad - collectW - 8f * sc - holdW, y + 2f * sc, holdW, btnH),
                        Loc.T("To hold"), small, 4f * sc, done)) request = new CraftingRequest.Collect(false, true);
                if (ui.Button("craft.collect.store", new UiRect(r.Right - pad - collectW, y + 2f * sc, collectW, btnH),
                        Loc.T("To storage"), small, 4f * sc, done)) request = new CraftingRequest.Collect(false, false);
            }
            y += rowH + 4f * sc;
        }
        // Adds a gap below the rows only when at least one job was drawn.
        if (any) y += 6f * sc;
        return request;
    }
    /// <summary>
    /// Report orders read as copies and Copy orders as blueprints. Anything else uses the recipe's
    /// name, or the raw id when no recipe is found.
    /// </summary>
    private static string OrderName((BuildKindCode Kind, string Id, int Runs) order)
        => order.Kind == BuildKindCode.Report ? Loc.F("Copies of {0}", Name(order.Id))
            : order.Kind == BuildKindCode.Copy ? Loc.F("Blueprints of {0}", Name(order.Id))
            : CraftingCatalog.Default.Recipe(order.Id)?.Name is { } rcName ? Loc.Name(rcName) : order.Id;

    /// <summary>
    /// Resets every order-form field to its default before showing the form. Online it marks the
    /// preview as requested and returns a Preview request with the default facility, no cargo and
    /// zero cargo runs. Offline the details start open and no request is made.
    /// </summary>
    private CraftingRequest OpenOrder(BuildKindCode kind, string job, int runs, bool fromItem = false)
    {
        _order = (kind, job, runs);
        _orderFromItem = fromItem;
        _facility = default;
        _buyAll = false;
        _details = Offline;
        _repeat = 0;
        _reserve = _split = false;
        _cargo = "";
        _cargoRuns = 0;
        _placed = null;
        // Offline there is no preview to ask for.
        if (Offline) return null;
        _previewLoad.Asked();
        return new CraftingRequest.Preview(kind, job, runs, _facility, "", 0);
    }

    /// <summary>
    /// Facilities unknown to the industry catalog read as the station workshop.
    /// </summary>
    private static string FacilityName(HullFacilityCode f)
        => CraftingCatalog.Default.Industry.Facility((HullFacility)f)?.Name is { } n ? Loc.Name(n) : Loc.T("Station workshop");

    /// <summary>A hand slot is free: no craft job is running, or the berth here has a slot to spare.</summary>
    private static bool HandSlotFree(CraftingView view, IndustryView industry)
    {
        // Having no jobs or only research jobs means the craft slot is free. Otherwise a berth is
        // needed, and this body's jobs plus the new one must stay under Slots: with 3 slots, one
        // job here allows another, but two jobs here do not.
        if (view.Jobs.All(j => j.Research)) return true;
        if (industry == null || !industry.Berth) return false;
        var mine = industry;
        return mine.Jobs.Count(j => j.SystemId == view.SystemId && j.BodyId == view.BodyId) + 1 < mine.Slots;
    }
    /// <summary>
    /// Returns null when skills are absent or nothing is missing. Otherwise it reports the first
    /// missing skill and rank and calls Encounter on that skill. A skill whose entry is not Live
    /// gets its home text added in lower case.
    /// </summary>
    internal static string SkillGap(RecipeDef rc, SkillSet skills)
    {
        if (skills == null || CraftingCatalog.MissingSkill(rc, skills) is not {} gap) return null;
        skills.Encounter(gap.Skill);
        var asked = skills.Catalog.Find(gap.Skill);
        string text = Loc.F("needs {0} {1}", Loc.Name(asked?.Name ?? gap.Skill), gap.Rank);
        return asked == null || asked.Live ? text : Loc.F("{0} ({1})", text,
            SkillsPanel.HomeText(asked.Home, Loc.T).ToLowerInvariant());
    }

    /// <summary>
    /// An unknown-recipe refusal that names a skill in its parameters shows that skill. All other
    /// cases fall back to the plain reason text.
    /// </summary>
    public static (string Text, uint Colour) Status(ReasonCode refused, IReadOnlyList<string> p)
        => refused == ReasonCode.UnknownRecipe && ReasonText.Skill(p) is {Length: >0} skill
            ? (Loc.F("You need {0} for that.", skill), Theme.Hostile) : Status(refused);

    public static (string Text, uint Colour) Status(ReasonCode refused) => refused switch
    {
        ReasonCode.None => ("", Theme.TextDim),
        ReasonCode.UnknownRecipe => (Loc.T("You have not learned that recipe yet, or a skill it needs is missing."), Theme.Hostile),
        ReasonCode.NoFacility => (Loc.T("This station lacks the facility."), Theme.Hostile),
        ReasonCode.NotEnoughItem => (Loc.T("Missing materials here."), Theme.Hostile),
        ReasonCode.NoSpace => (Loc.T("Not enough room in the hold; collect to storage."), Theme.Hostile),
        ReasonCode.CraftBusy => (Loc.T("That slot is busy or not finished."), Theme.Hostile),
        ReasonCode.InsufficientFunds => (Loc.T("Not enough credits for the lab rent or fee."), Theme.Hostile),
        ReasonCode.NotYourData => (Loc.T("You do not hold this planet."), Theme.Hostile),
        ReasonCode.NoFreeSlot => (Loc.T("Every body slot is in use."), Theme.Hostile),
        ReasonCode.WrongBody => (Loc.T("Dock where the job was queued."), Theme.Hostile),
        ReasonCode.QueueFull => (Loc.T("Your build queue is full (Production Planning holds more)."), Theme.Hostile),
        ReasonCode.NotDocked => (Loc.T("You need a hangar berth here."), Theme.Hostile),
        _ => (ReasonText.Of(refused), Theme.Hostile)
    };

    /// <summary>A recipe's tab: its place in the tab order, its key, and the
    /// display name. Grouping never renames a recipe; it only
    /// files it, so a hull and a repair drone are still found by what they are called.</summary>
    internal static (int Order, string Section, string Title) Group(RecipeDef rc)
    {
        // The checks run in order: a hull recipe is filed as Hulls even if it is also refining.
        // Modules sort at 3 plus their slot kind's value, and anything left over goes to Parts.
        if (rc.Hull.Length > 0) return (6, "hulls", Loc.T("Hulls"));
        if (CraftingCatalog.IsRefining(rc)) return (1, "refine", Loc.T("Refine"));
        // The first output decides the tab. A recipe with no outputs uses an empty name and lands
        // in Parts.
        string made = rc.Outputs.Count > 0 ? rc.Outputs[0].Item1 : "";
        // A module is filed by the kind of slot it fits, the Outfitter's own split, so
        // the shop that sells a module is the tab a player looks for it under.
        if (rc.Module && Modules.Find(made) is { } m)
            return (3 + (int)m.Type.Kind, "modules." + m.Type.Kind.ToString().ToLowerInvariant(),
                Loc.F("Modules · {0}", OutfitterTab.KindWord(m.Type.Kind)));
        if (made.StartsWith("ammo.", StringComparison.Ordinal))
            return (5, "ammo", Loc.T("Ammunition"));
        return (2, "parts", Loc.T("Parts"));
    }
    /// <summary>
    /// A recipe is listed when the player knows it, it suits the origin, and this station has its
    /// facility.
    /// </summary>
    internal static RecipeDef[] KnownHere(CraftingView view, string origin = "sol")
        => CraftingCatalog.Default.Recipes.Where(rc => view.Known.Contains(rc.Id) && ForPeople(rc, origin)
            && view.Facilities.Contains(rc.Facility)).ToArray();

    /// <summary>Grown recipes are for organic origins and printed ones for AI; other lists hide them.</summary>
    internal static bool ForPeople(RecipeDef rc, string origin) => rc.Id.StartsWith("grow.", StringComparison.Ordinal)
        ? origin == "organic"
        : !rc.Id.StartsWith("print.", StringComparison.Ordinal) || origin == "ai";

    /// <summary>
    /// Adds the first matching stack in storage to the first in the hold. Further stacks of the
    /// same item are not counted.
    /// </summary>
    private double Have(CraftingView view, string item)
        => (view.Storage.FirstOrDefault(i => i.Item == item)?.Quantity ?? 0)
         + (view.Hold.FirstOrDefault(i => i.Item == item)?.Quantity ?? 0);
}
