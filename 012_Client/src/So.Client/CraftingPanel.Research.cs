/*
 * Draws the research and rig pages of the crafting panel each frame, and each call returns at most
 * one CraftingRequest for the caller to act on. The research page keeps the chosen project id in
 * _startProject between frames. While that id matches a listed project, the start page replaces
 * the list, and its Back or Start button clears the id again. The _filter, _page and _labs fields
 * carry the search text, the current page and the lab count across frames. The rig page builds its
 * rows from the items in storage and hold, then draws them inside the _rigList scroll area.
 */
using So.Contracts;
using So.Sim;
using So.Sim.Crafting;
using So.Sim.Fitting;
using So.Sim.Skills;
using So.UI;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace So.Client;

/// <summary>
/// Crafting: recipes, research and rigging.
/// </summary>
internal sealed partial class CraftingPanel : IFullPanel
{
    /// <summary>
    /// The research page: suggested projects, the own lab here and every
    /// project, filtered and paged; a chosen project opens its start page.
    /// </summary>
    private CraftingRequest? DrawResearch(UiContext ui, UiFont body, UiFont small, UiRect r, float pad, float y, CraftingView view, long nowMs, string origin)
    {
        CraftingRequest? request = null;
        float s = ui.Scale;
        // The project list is built once per call and reused for the start-page lookup, the
        // suggestions, the open and later counts, and the paging.
        IReadOnlyList<ResearchDef> projects = Projects(view, origin);
        string? startId = _startProject;
        // If the remembered id is no longer among the listed projects, the code falls through and
        // clears it below, so a stale id cannot reopen a start page later.
        if (startId != null && projects.FirstOrDefault(p => p.Id == startId) is { } start)
            return DrawResearchStart(ui, body, small, r, pad, y, view, nowMs, start);
        _startProject = null;

        // Own labs take precedence over an NPC lab, and an NpcLabTier of 0 or less counts as no
        // lab. A lab's level is shown as repeated I's, so a level 3 lab reads "Lab III".
        string labs = view.OwnLabs.Length != 0
            ? Loc.F("Own labs: {0}", string.Join(", ", view.OwnLabs.Select(l => Loc.F("Lab {0}", new string('I', l.Level)))))
            : view.NpcLabTier > 0 ? Loc.F("Labs here: NPC lab T{0}", view.NpcLabTier)
            : Loc.T("No lab at this port");
        ui.Label(small, r.X + pad, y, Hud.Fit(small, labs, r.W - 2f * pad), Theme.Accent);
        y += small.LineHeight + 6f * s;

        IReadOnlyList<ResearchDef> suggested = Suggested(projects, view, nowMs);
        // Only a lab of yours in the current system and on the current body counts as "here". Labs
        // elsewhere appear only in the header line.
        LabInfo? own = view.OwnLabs.FirstOrDefault(l => l.SystemId == view.SystemId && l.BodyId == view.BodyId);
        // The own-lab card takes the slot after the suggestions, so it shows whenever HoldsHere is
        // true or such a lab exists, even with no suggestions.
        bool ownCard = HoldsHere || own != null;
        int cards = suggested.Count + (ownCard ? 1 : 0);
        if (cards > 0)
        {
            ui.Label(small, r.X + pad, y, Loc.T("SUGGESTED"), Theme.TextDim);
            y += small.LineHeight + 4f * s;
            float gap = 10f * s;
            // Worked example with r.W 1000, pad 20 and scale 1: (960 + 10) / 210 = 4.6, which
            // truncates to 4 columns. The count is then capped by the number of cards and kept at
            // least 1.
            int columns = Math.Max(1, Math.Min(cards, (int)((r.W - 2f * pad + gap) / (200f * s + gap))));
            // Continuing the example, (960 - 3 * 10) / 4 = 232.5 per card. Cards past the column
            // count are never drawn, so only one row of cards shows.
            float cardW = (r.W - 2f * pad - (columns - 1) * gap) / columns;
            float cardH = StationChrome.CardHeight(ui, body, small, true, true);
            for (int i = 0; i < cards && i < columns; i++)
            {
                UiRect cell = new(r.X + pad + i * (cardW + gap), y, cardW, cardH);
                if (i < suggested.Count)
                {
                    ResearchDef project = suggested[i];
                    var state = ResearchState(project, view, nowMs);
                    // A project with exactly one unlock names it; any other count is shown as a
                    // number of recipes.
                    string unlocks = project.Unlocks.Count == 1
                        ? Loc.F("unlocks {0}", Name(project.Unlocks[0]))
                        : Loc.F("unlocks {0} recipes", project.Unlocks.Count);
                    (string, uint) status = !state.Item5 ? (Loc.T("inputs missing"), Theme.Hostile)
                        : view.Jobs.Any(j => j.Research) ? (Loc.T("lab busy"), Theme.Warning)
                        : (Loc.T("ready to start"), Theme.Good);
                    // The status shows missing inputs first, then any running research job, then
                    // ready. A Card result of 1 stores the project id, so the start page opens
                    // from the next draw onward.
                    if (StationChrome.Card(ui, cell, body, small, SuggestId + project.Id, Loc.Name(project.Name),
                            Loc.F("T{0} · {1} · {2:N0} Cr · {3}", project.Tier, Duration(state.Item1.Seconds), state.Item1.Credits, unlocks),
                            status, null, Loc.T("Start…"), true, null, true, null,
                            Loc.F("Start {0}", Loc.Name(project.Name)), null) == 1)
                        _startProject = project.Id;
                }
                else
                {
                    // With no lab here, level is 0, the card offers Build, and the building check
                    // below stays false.
                    int level = own?.Level ?? 0;
                    bool building = own != null && own.ReadyAtMs > nowMs;
                    string title = level > 0 ? Loc.F("Your lab here: Lab {0}", new string('I', level)) : Loc.T("Your lab here");
                    // Time left is in seconds: a ReadyAtMs 90 000 ms past nowMs shows as
                    // Duration(90).
                    string line = building ? Loc.F("building, {0} left", Duration((own!.ReadyAtMs - nowMs) / 1000d))
                        : level > 0 ? Loc.F("upgrade to Lab {0}", new string('I', level + 1))
                        : Loc.T("none yet: build one on your holding");
                    // The button is disabled while a build is running. Build and Upgrade both send
                    // the same BuildLab request.
                    if (StationChrome.Card(ui, cell, body, small, OwnLabId, title, line,
                            (Loc.T("your holding"), Theme.Accent), null,
                            level > 0 ? Loc.T("Upgrade") : Loc.T("Build"), !building, null, true, null,
                            Loc.T("Build or upgrade your lab here"), null) == 1)
                        request = new CraftingRequest.BuildLab();
                }
            }
            y += cardH + 10f * s;
        }

        // A project counts as open when its prerequisites are met (Item3) and it is not yet done
        // (Item4). Later counts the remaining projects that are not done. Example: 10 projects, 3
        // done, and 5 of the other 7 with prerequisites met gives 5 open and 2 later.
        int open = projects.Count(p =>
        {
            var state = ResearchState(p, view, nowMs);
            return state.Item3 && !state.Item4;
        });
        int later = projects.Count(p => !ResearchState(p, view, nowMs).Item4) - open;
        float filterW = MathF.Min(300f * s, r.W * 0.4f);
        ui.Label(small, r.X + pad, y + (PanelChrome.FilterHeight(ui, small) - small.LineHeight) / 2f,
            Hud.Fit(small, Loc.F("ALL PROJECTS ({0} open · {1} later)", open, later), r.W - 2f * pad - filterW - 12f * s), Theme.TextDim);
        // A change to the filter returns the list to its first page.
        if (PanelChrome.Filter(ui, "craft.filter", new UiRect(r.Right - pad - filterW, y, filterW, small.LineHeight + 8f * s), small, ref _filter, null))
            _page = 0;
        y += PanelChrome.FilterHeight(ui, small) + 6f * s;

        // Matching is a case-insensitive substring test on the localised name. An empty filter
        // keeps every project.
        List<ResearchDef> shown = projects
            .Where(p => string.IsNullOrEmpty(_filter) || Loc.Name(p.Name).Contains(_filter, StringComparison.OrdinalIgnoreCase))
            .ToList();
        float rowH = Em.Row(ui, body, 30f, 1, 8f);
        float pitch = rowH + small.LineHeight + 4f * s;
        float pagerY = r.Bottom - pad - small.LineHeight;
        // Each project takes a button row plus a small line below it. perPage is how many such
        // pitches fit between y and the pager, with a minimum of 1.
        int perPage = Math.Max(1, (int)((pagerY - 8f * s - y) / pitch));
        float buttonH = rowH - 4f * s;
        float buttonW = MathF.Max(Em.ButtonW(ui, small, Loc.T("Start…"), 90f, 16f), Em.ButtonW(ui, small, Loc.T("Done"), 90f, 16f));
        float x = r.X + pad;
        // This keeps _page valid after the list shrinks. Example: 23 shown at 10 per page gives a
        // highest page of 22 / 10 = 2. With nothing shown, _page is 0.
        _page = Math.Clamp(_page, 0, Math.Max(0, (shown.Count - 1) / perPage));
        float buttonX = r.Right - pad - buttonW;
        // The name column takes at most 260 scaled pixels or 42% of the space left of the button.
        // The info text gets the rest.
        float nameW = MathF.Min(260f * s, (buttonX - 10f * s - x) * 0.42f);
        foreach (ResearchDef project in shown.Skip(_page * perPage).Take(perPage))
        {
            var state = ResearchState(project, view, nowMs);
            ui.Label(body, x, y + (rowH - body.LineHeight) / 2f, Hud.Fit(body, Loc.Name(project.Name), nameW),
                state.Item4 ? Theme.Good : state.Item3 ? Theme.Text : Theme.TextDim);
            string after = project.Needs.Count == 0 ? "" : Loc.F(" · after {0}", string.Join(", ", project.Needs.Select(Name)));
            string info = Loc.F("T{0} · {1} · {2} · {3:N0} cr", project.Tier, state.Item6, Duration(state.Item1.Seconds), state.Item1.Credits)
                + (state.Item1.Rumour ? Loc.T(" · rumour") : "") + after;
            float infoX = x + nameW + 10f * s;
            ui.Label(small, infoX, y + (rowH - small.LineHeight) / 2f, Hud.Fit(small, info, buttonX - 10f * s - infoX), Theme.TextDim);
            string unlocks = Loc.F("unlocks {0}", string.Join(", ", project.Unlocks.Select(Name)));
            // The second line sits under the row and turns Hostile when the inputs are not all at
            // hand (Item5).
            ui.Label(small, x + 12f * s, y + rowH, Hud.Fit(small, Loc.F("{0}    needs  {1}", unlocks, state.Item7), r.Right - pad - x - 12f * s),
                state.Item5 ? Theme.TextDim : Theme.Hostile);
            // The button needs only "not done" and "prerequisites met". A missing lab or missing
            // inputs still lets the start page open, and that page explains the problem.
            if (ui.Named(state.Item4 ? Loc.F("{0} is done", Loc.Name(project.Name)) : Loc.F("Start {0}", Loc.Name(project.Name)))
                    .Button("craft.research." + project.Id, new UiRect(buttonX, y + 2f * s, buttonW, buttonH),
                        state.Item4 ? Loc.T("Done") : Loc.T("Start…"), small, 4f * s, !state.Item4 && state.Item3, null))
                _startProject = project.Id;
            y += pitch;
        }

        // Ceiling division: 23 shown at 10 per page gives 3 pages, and 0 shown gives 0. The pager
        // shows only when there is more than one page.
        int pages = (shown.Count + perPage - 1) / perPage;
        if (pages > 1)
        {
            string previous = Loc.T("Previous");
            string next = Loc.T("Next");
            string label = Loc.F("Page {0} of {1}", _page + 1, pages);
            float pagerW = Pager.Width(ui, small, previous, next, label);
            // The pager's width plus a margin is stored in _pagerW for use outside this method.
            _pagerW = pagerW + 12f * s;
            Pager.Draw(ui, "craft", r.Right - pad - pagerW, pagerY - 6f * s, small, previous, next, label, ref _page, pages);
        }
        return request;
    }

    /// <summary>
    /// The start page of one project: what it costs and needs, how many
    /// labs to put on it, and the go and back buttons.
    /// </summary>
    private CraftingRequest? DrawResearchStart(UiContext ui, UiFont body, UiFont small, UiRect r, float pad, float y, CraftingView view, long nowMs, ResearchDef project)
    {
        float s = ui.Scale;
        var state = ResearchState(project, view, nowMs);
        float x = r.X + pad;
        float w = r.W - 2f * pad;

        // This local helper wraps text to the page width and advances the captured y, so later
        // controls stack below whatever lines were written.
        void Line(string text, uint colour)
        {
            foreach (string line in small.Wrap(text, w))
            {
                ui.Label(small, x, y, line, colour);
                y += small.LineHeight + 2f * s;
            }
        }

        ui.Label(body, x, y, Hud.Fit(body, Loc.F("Research: {0}", Loc.Name(project.Name)), w), Theme.Accent);
        y += body.LineHeight + 8f * s;
        Line(Loc.F("Tier {0}  ·  {1}  ·  {2}  ·  {3:N0} Cr", project.Tier, state.Item6, Duration(state.Item1.Seconds), state.Item1.Credits)
            + (state.Item1.Rumour ? Loc.T("  ·  a rumour shortens it") : ""), Theme.Text);
        Line(Loc.F("Unlocks: {0}", string.Join(", ", project.Unlocks.Select(Name))), Theme.Text);
        if (project.Inputs.Count > 0)
            Line(Loc.F("Needs: {0}", state.Item7), state.Item5 ? Theme.TextDim : Theme.Hostile);
        if (project.Needs.Count > 0)
            Line(Loc.F("After: {0}", string.Join(", ", project.Needs.Select(Name))), state.Item3 ? Theme.TextDim : Theme.Hostile);
        // Only the first matching note shows, in this order: already done, no suitable lab, then a
        // busy lab slot.
        if (state.Item4)
            Line(Loc.T("Already researched."), Theme.Good);
        else if (!state.Item2)
            Line(Loc.F("No lab of tier {0} here or of yours: research it at a port with one.", project.Tier), Theme.Hostile);
        else if (view.Jobs.Any(j => j.Research))
            Line(Loc.T("Your lab slot is busy until the running project is done."), Theme.Warning);
        y += 8f * s;

        // The lab-count stepper appears only when a suitable lab is available (Item2). It keeps
        // _labs between 1 and 6, and a changed value comes back as an int.
        if (state.Item2
            && StationChrome.Stepper(ui, small, "craft.labs", x, y, _labs, 1, 6, Loc.T("Labs"), null, "less", "more", Loc.T("labs on the project")) is int labs)
            _labs = labs;

        float rowH = Em.Row(ui, small, 30f, 1, 10f);
        float startW = Em.ButtonW(ui, small, Loc.T("Start"), 140f, 24f);
        float backW = Em.ButtonW(ui, small, Loc.T("Back"), 110f, 24f);
        // The Start button sits in the bottom-right corner, and Back sits to its left with an
        // 8-pixel gap.
        UiRect go = new(r.Right - pad - startW, r.Bottom - pad - rowH, startW, rowH);
        bool back = ui.Named(Loc.T("Back to the projects"))
            .Button("craft.research.back", new UiRect(go.X - 8f * s - backW, go.Y, backW, rowH), Loc.T("Back"), small, 4f * s, true, null);
        bool begin = ui.Named(Loc.F("Start {0}", Loc.Name(project.Name)))
            .Button("craft.research.go", go, Loc.T("Start"), small, 4f * s, state.Item8, Theme.Accent);
        if (back)
            _startProject = null;
        // Item8 is checked again so that a click on a disabled button never sends a request.
        // Clearing _startProject returns the page to the list on the next frame.
        if (begin && state.Item8)
        {
            _startProject = null;
            return new CraftingRequest.Research(project.Id, _labs);
        }
        return null;
    }

    /// <summary>
    /// Whether the rig page shows: a rigging skill, or a burnt module at hand.
    /// </summary>
    private bool RigShown(CraftingView view)
        => (_skills?.LiveRank("manufacturing.jury_rigging") ?? 0) >= 1
        || (_skills?.LiveRank("manufacturing.cheap_substitutes") ?? 0) >= 1
        || view.Storage.Concat(view.Hold).Any(i => RigsDef.IsBurnt(i.Item));

    /// <summary>
    /// The rig page: rigs and re-rigs for the modules at hand, breaking
    /// down burnt ones, and bodged builds of known recipes.
    /// </summary>
    private CraftingRequest? DrawRig(UiContext ui, UiFont body, UiFont small, UiRect r, float pad, float y, CraftingView view)
    {
        CraftingRequest? request = null;
        CraftingCatalog catalog = CraftingCatalog.Default;
        RigsDef rigs = catalog.Rigs;
        float s = ui.Scale;
        float left = r.X + pad;
        float right = r.Right - pad;
        // A rig shop here only changes the header text. The rows below are built the same way
        // either way.
        bool rigShop = view.Facilities.Contains("rigshop");
        ui.Label(small, left, y, Hud.Fit(small, rigShop
                ? Loc.T("Rig shop here: rigs, re-rigs and bodged builds.")
                : Loc.T("Rigs are made at pirate bases (Known standing) or in your own hangar. Breaking down works at any workshop."), right - left),
            rigShop ? Theme.Good : Theme.TextDim);
        y += small.LineHeight + 8f * s;

        // Band 0 hides trade-off rows. Otherwise the band becomes the trade-off level used in the
        // job and rig ids.
        int band = rigs.BandFor(_skills);
        int jury = _skills?.LiveRank("manufacturing.jury_rigging") ?? 0;
        bool master = (_skills?.LiveRank("manufacturing.master_rigger") ?? 0) >= 1;
        List<(string Item, string Title, string Detail, string Verb, string Job, bool Enabled)> rows = new();
        HashSet<string> known = new(view.Known, StringComparer.Ordinal);

        string Cost(string job)
            => catalog.Recipe(job) is { } recipe
                ? string.Join(", ", recipe.Inputs.Select(i => Loc.F("{0:0.##} {1}", i.Item2, Name(i.Item1))))
                : "";

        // Each input is summed across storage and hold together. Example: needing 2 of an item
        // with 1 in storage and 1.5 in hold gives 2.5, which is enough. With no recipe for the
        // job, the check is false.
        bool CanStart(string job)
            => catalog.Recipe(job) is { } recipe
                && recipe.Inputs.All(i => view.Storage.Concat(view.Hold).Where(st => st.Item == i.Item1).Sum(st => st.Quantity) >= i.Item2);

        // Each item type is handled once, in ordinal id order, so the rows keep a stable order
        // from frame to frame.
        foreach (string id in view.Storage.Concat(view.Hold).Select(i => i.Item).Distinct().OrderBy(i => i, StringComparer.Ordinal).ToList())
        {
            ModuleDef? module = Modules.Find(id);
            if (module is null)
                continue;
            bool burnt = RigsDef.IsBurnt(id);
            // Rigged items are skipped, as are unburnt ids containing '~'. Burnt ones go on to be
            // offered a re-rig.
            if (RigsDef.IsRigged(id) || !burnt && module.Id.Contains('~'))
                continue;
            // A burnt module is matched to its plain form, which supplies the rig rows and the
            // names.
            ModuleDef? plain = burnt ? Modules.Find(RigsDef.PlainOf(id)) : module;
            if (plain is null)
                continue;
            foreach (RigRow row in rigs.RowsFor(plain))
            {
                // Bodge rows are never listed here. Master rows need the master rigger skill,
                // overclock rows need jury-rigging at OverclockRank, and trade-offs need a
                // non-zero band.
                if (row.Kind == RigKind.Bodge
                    || row.Kind == RigKind.Master && !master
                    || row.Kind == RigKind.Overclock && jury < rigs.OverclockRank
                    || row.Kind == RigKind.TradeOff && band == 0)
                    continue;
                int level = row.Kind == RigKind.TradeOff ? band : 0;
                string job = RigsDef.JobId(plain.Id, row, level, burnt);
                // Overclock rigs are looked up with 3600 and all other kinds with 0. When no
                // pattern exists, the detail is left empty apart from the cost.
                string detail = rigs.Pattern(RigsDef.RigId(plain.Id, RigsDef.CodeOf(row, level), row.Kind == RigKind.Overclock ? 3600 : 0)) is { } pattern
                    ? rigs.Describe(pattern)
                    : "";
                if (row.Kind == RigKind.Overclock)
                    detail = Loc.F("{0} ({1} of use)", detail, RigCard.Hours(rigs.OverclockHoursFor(_skills) * 3600d));
                rows.Add((id, Loc.F("{0}: {1}", Loc.Name(plain.Name), Loc.T(row.Name)), Loc.F("{0}  ·  {1}", detail, Cost(job)),
                    burnt ? Loc.T("Re-rig") : Loc.T("Rig"), job, CanStart(job)));
            }
            // A burnt module also gets a break-down row. Its scrap yield is the first output of
            // the unrig recipe, or 0 if that recipe is missing.
            if (burnt)
            {
                string unrig = "unrig." + RigsDef.Short(plain.Id);
                rows.Add((id, Loc.Name(module.Name), Loc.F("Break down for {0:0.##} t Repair Scrap", catalog.Recipe(unrig)?.Outputs[0].Item2 ?? 0d),
                    Loc.T("Break down"), unrig, CanStart(unrig)));
            }
        }

        // Bodged builds need the cheap substitutes skill. They are offered only for known recipes
        // that have a "bodge." variant in the catalog.
        if ((_skills?.LiveRank("manufacturing.cheap_substitutes") ?? 0) >= 1)
        {
            foreach (RecipeDef recipe in catalog.Recipes.Where(rc => known.Contains(rc.Id)).OrderBy(rc => rc.Name, StringComparer.Ordinal))
            {
                string job = "bodge." + recipe.Id;
                if (catalog.Recipe(job) is not { } bodge)
                    continue;
                string hours = RigCard.Hours(rigs.BodgeHoursFor(_skills) * 3600d);
                rows.Add((bodge.Outputs[0].Item1, Loc.Name(bodge.Name),
                    Loc.F("{0:0}% of the inputs as Repair Scrap; fragile: {1} of use", rigs.BodgeShareFor(_skills) * 100d, hours),
                    Loc.T("Bodge"), job, CanStart(job)));
            }
        }

        // With no rows, a placeholder is drawn and no request is possible. This also keeps the Max
        // below from running on an empty list.
        if (rows.Count == 0)
        {
            StationChrome.Empty(ui, body, small, left, y, right - left, Loc.T("No module here that you can rig. Bring one in your hold or storage."), null, "empty.action");
            return null;
        }

        float rowH = Em.Row(ui, body, 30f, 1, 8f);
        float pitch = rowH + small.LineHeight + 6f * s;
        // All buttons share the width of the widest verb in use, so they line up in one column.
        float buttonW = rows.Select(row => row.Verb).Distinct().Max(verb => Em.ButtonW(ui, small, verb, 90f, 16f));
        // The scroll area runs to the bottom of the panel but is never shorter than one row.
        UiRect area = new(left - 4f * s, y, right - left + 8f * s, MathF.Max(pitch, r.Bottom - pad - y));
        // Every row advances rowY by one pitch whether it is drawn or not, so positions match the
        // full content height passed to Begin.
        float rowY = _rigList.Begin(ui, area, rows.Count * pitch);
        bool inside = area.Contains(ui.Mouse);
        foreach (var row in rows)
        {
            float top = rowY;
            rowY += pitch;
            // Rows wholly outside the visible area are skipped before anything is drawn.
            if (top + pitch < area.Y || top > area.Bottom)
                continue;
            float buttonX = right - 10f * s - buttonW;
            float textW = buttonX - 10f * s - left - ItemIcons.Indent(ui, body);
            ItemIcons.Label(ui, body, left, top + (rowH - body.LineHeight) / 2f, row.Item, Hud.Fit(body, row.Title, textW), Theme.Text);
            ui.Label(small, left + ItemIcons.Indent(ui, body), top + rowH, Hud.Fit(small, row.Detail, textW), Theme.TextDim);
            // A click counts only while the mouse is inside the list area, so rows scrolled past
            // its edges cannot fire. Each job is requested one at a time.
            if (ui.Named(Loc.F("{0} {1}", row.Verb, row.Title))
                    .Button("craft.rig." + row.Job, new UiRect(buttonX, top + 2f * s, buttonW, rowH - 4f * s), row.Verb, small, 4f * s, row.Enabled, null)
                & inside)
                request = new CraftingRequest.Craft(row.Job, 1);
        }
        _rigList.End(ui);
        return request;
    }

    /// <summary>
    /// Stage names indexed by stage number, with slot 0 left blank.
    /// </summary>
    private static readonly string[] StageNames = { "", "Science Outpost", "Research Station", "Science Complex" };

    /// <summary>
    /// Fees indexed by position, with the first entry zero.
    /// </summary>
    private static readonly int[] CloneFees = { 0, 1_000, 2_500, 5_000, 10_000, 25_000 };

    /// <summary>
    /// Matches a stack whose item is the module of the card currently shown.
    /// </summary>
    private bool OwnsSelected(ItemStack st) => st.Item == _card.Module;

    /// <summary>
    /// A recipe id turned into the thing it makes, for a job row.
    /// </summary>
    internal static string JobName(string id)
        => Name(CraftingCatalog.Default.Recipe(id)?.Outputs[0].Item1 ?? id);
}
