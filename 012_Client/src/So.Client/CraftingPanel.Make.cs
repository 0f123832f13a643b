/*
 * Draws the make tab of the crafting panel. The top row shows a count of recipes, an optional
 * toggle between ready-now and all-known, and a name filter. Below it is a scrolling list: pinned
 * recipes come first under a job heading, then the rest of the recipes in foldable groups. At the
 * bottom are footer notes for known recipes that need a facility this port lacks and for
 * blueprints not yet learned. The footer height is reserved before the list is laid out. The
 * method returns an order only on the frame a Build button is clicked, and null otherwise.
 */
using So.Assets;
using So.Contracts;
using So.Sim.Crafting;
using So.Sim.Skills;
using So.UI;

namespace So.Client;

internal sealed partial class CraftingPanel : IFullPanel
{
    private CraftingRequest DrawMake(UiContext ui, UiFont body, UiFont small, UiRect r, float pad, float y,
        CraftingView view, IndustryView industry)
    {
        // Stays null unless a Build click below assigns it, so most frames return null.
        CraftingRequest order = null;
        float s = ui.Scale;
        CraftingCatalog cat = CraftingCatalog.Default;
        float x0 = r.X + pad, right = r.Right - pad;
        float bottom = r.Bottom - pad;
        IReadOnlyList<string> pins = Pinned;

        var known = KnownHere(view, _origin);
        // Known recipes that pass ForPeople for this origin but whose facility is not among this
        // port's facilities; they feed the "Not here" footer.
        var other = cat.Recipes.Where(c => view.Known.Contains(c.Id) && ForPeople(c, _origin)
                && !view.Facilities.Contains(c.Facility)).ToArray();
        // A null _readyNow means the player has not chosen yet, so the default depends on how many
        // recipes are known compared with ReadyNowFrom.
        bool readyNow = _readyNow ?? known.Length >= ReadyNowFrom;
        bool many = known.Length > 12;
        float row = Em.Row(ui, small, 26, 1, 8);
        float w = MathF.Min(260 * s, (right - x0) * 0.4f);
        string toggle = readyNow ? Loc.T("Ready now") : Loc.T("All I know");
        string count = Loc.F("READY TO MAKE HERE ({0})",
            readyNow ? known.Count(c => CanMake(c, view, 1)) : known.Length);
        ui.Label(small, x0, y + (row - small.LineHeight) / 2, count, Theme.TextDim);
        float cx = x0 + small.Measure(count) + 14 * s, cw = Em.ButtonW(ui, small, toggle + " v", 110, 20);
        // The toggle appears only when more than 12 recipes are known and the button fits left of
        // the filter box plus a 10-unit gap.
        if (many && cx + cw <= right - w - 10 * s
            && ui.Named(readyNow ? Loc.T("Showing what you can make now; show all you know")
                                 : Loc.T("Showing all you know; show what you can make now"))
                  .Button("craft.canmake", new UiRect(cx, y, cw, row), $"{toggle} {InfoFold.Mark(small, false)}", small, 4 * s,
                         edge: readyNow ? Theme.Accent : null))
        {
            _readyNow = !readyNow;
            // The rows shown change with the mode, so the list state in _makeList is reset.
            _makeList.Reset();
        }
        if (PanelChrome.Filter(ui, "craft.filter", new UiRect(right - w, y, w,
            MathF.Max(row, small.LineHeight + 8 * s)), small, ref _filter)) _makeList.Reset();
        y += MathF.Max(row, PanelChrome.FilterHeight(ui, small)) + 6 * s;

        var missing = other;
        // Counts every catalog recipe not in view.Known, with no check against origin or facility.
        int reachable = cat.Recipes.Count(c => !view.Known.Contains(c.Id));
        float infoW = InfoFold.Width(ui, small, null);
        float countH = Em.Row(ui, small, 26, 1, 8);
        float foldW = right - x0;
        // Names at most three distinct missing facilities, joined by the localized " or ".
        string nothere = missing.Length == 0 ? null : Loc.F(
            "Not here: {0} you know need {1} elsewhere.", missing.Length,
            string.Join(Loc.T(" or "), missing.Select(c => c.Facility).Distinct().Take(3).Select(FacilityWord)));
        string elsewhere = nothere is null ? null : Loc.F("Made elsewhere: {0}. This port has {1}.",
            string.Join(", ", missing.GroupBy(c => c.Facility).Select(g => Loc.F("{0} ({1})", FacilityWord(g.Key), g.Count()))),
            string.Join(", ", view.Facilities.Select(FacilityWord)));
        string locked = reachable == 0 ? null : Loc.F("{0} more blueprints exist.", reachable);
        string[] papers = cat.Research.Where(p => p.Needs.All(need => view.Known.Contains(need))).Take(3)
            .Select(p => Loc.Name(p.Name)).ToArray();
        string mystery = Loc.T("Blueprints come from research at a lab, from blueprints found in wrecks and sites or bought, and from hull patterns at the yards. Learn one from On hand.")
            + (papers.Length == 0 ? "" : " " + Loc.F("Research unlocks more: {0}.", string.Join(", ", papers)));
        // Each note reserves countH plus NoteH, and NoteH already includes countH. With both notes
        // closed, foots is 4 × countH.
        float foots = (nothere is null ? 0 : countH + NoteH("nothere", elsewhere))
                    + (locked is null ? 0 : countH + NoteH("locked", mystery));
        // by is the bottom of the list clip. The 6-unit gap is added only when a footer exists.
        float by = bottom - foots - (foots > 0 ? 6 * s : 0);

        // Pinned ids the catalog cannot resolve give null and are dropped by OfType.
        var assigned = pins.Select(cat.Recipe).OfType<RecipeDef>().ToArray();
        // The filter is a case-insensitive substring match on the localized name, so an empty
        // filter keeps every recipe.
        var listed = known.Where(c => (!readyNow || CanMake(c, view, 1))
                && Loc.Name(c.Name).Contains(_filter, System.StringComparison.OrdinalIgnoreCase)).ToArray();
        var groups = listed
            .GroupBy(Group).OrderBy(g => g.Key.Item1).ThenBy(g => g.Key.Item2, System.StringComparer.Ordinal).ToArray();
        // Groups start open when the list is short or a filter is active; otherwise they start
        // closed.
        bool showAll = listed.Length <= 12 || _filter.Length > 0;            // a short list has no band; a filter is a question asked
        float rowH = Em.Row(ui, body, 30, 1, 8);
        float pitch = rowH + small.LineHeight + 6 * s;
        float headH = Em.Row(ui, small, 26, 1, 8);
        var rows = new List<(string Key, string Text, RecipeDef Recipe, bool Open, bool Edge)>();
        if (assigned.Length > 0)
        {
            rows.Add((null, Loc.T("FOR YOUR JOB"), null, true, true));
            foreach (var c in assigned) rows.Add((null, null, c, true, true));
        }
        foreach (var g in groups)
        {
            // _toggled holds the group keys flipped from the default. For example, with showAll
            // true, a key in _toggled closes that group.
            bool open = showAll ^ _toggled.Contains(g.Key.Item2);
            // A closed group's heading previews its first three recipes by the name of their first
            // output, or by recipe name if there are no outputs.
            string hint = open ? "" : "   " + string.Join(" · ", g.Take(3).Select(c => c.Outputs.Count > 0 ? "" + Name(c.Outputs[0].Item1) : Loc.Name(c.Name)));
            rows.Add((g.Key.Item2, Loc.F("{0} {1} ({2}){3}", InfoFold.Mark(small, open), g.Key.Item3, g.Count(), hint), null, open, false));
            if (!open) continue;
            foreach (var c in g) rows.Add((null, null, c, true, false));
        }
        // Headings take headH and recipe rows take pitch; the scroll container needs this total.
        float listTotal = rows.Sum(e => e.Recipe is null ? headH : pitch);
        var clip2 = new UiRect(x0 - 4 * s, y, right - x0 + 8 * s, MathF.Max(headH, by - y));
        // With ready-now on and recipes known, the message blames missing inputs; otherwise it
        // says nothing is made at this port.
        if (rows.Count == 0)
            StationChrome.Empty(ui, body, small, x0, y + 4 * s, right - x0,
                readyNow && known.Length != 0
                    ? Loc.T("Nothing you know can be made from what is here now. Show all you know, or bring the inputs.")
                    : Loc.T("Nothing you know is made at this port. Blueprints and other ports open more."),
                null, "empty.action");
        else
        {
            // bcy starts at the y given by _makeList.Begin and advances by each row's height, so
            // rows outside the clip can be skipped without drawing.
            float bcy = _makeList.Begin(ui, clip2, listTotal);
            bool hv = clip2.Contains(ui.Mouse);
            float bw = Em.ButtonW(ui, small, Loc.T("Build"), 70, 20);
            foreach (var e in rows)
            {
                float h = e.Recipe is null ? headH : pitch, show = bcy;
                bcy += h;
                if (show + h < clip2.Y) continue;
                if (show > clip2.Bottom) continue;
                if (e.Recipe is null)
                {
                    var rk = new UiRect(x0, show + 2 * s, right - x0 - 10 * s, headH - 4 * s);
                    if (e.Key is not null)
                    {
                        if (ui.Hovered(rk)) ui.Draw.RoundRect(rk, 3 * s, Theme.Button);
                        // Clicks count only while the mouse is inside the list clip. Remove-or-add
                        // flips the group's membership in _toggled.
                        if (ui.Named(e.Open ? Loc.F("Close the group {0}", e.Text) : Loc.F("Open the group {0}", e.Text))
                              .ClickArea("craft.group." + e.Key, rk) && hv)
                            if (!_toggled.Remove(e.Key)) _toggled.Add(e.Key);
                    }
                    ui.Label(small, x0 + 4 * s, show + (headH - small.LineHeight) / 2,
                        Hud.Fit(small, e.Text, rk.W - 8 * s), e.Edge ? Theme.Accent : Theme.Text);
                    continue;
                }

                var c = e.Recipe;
                // Starter recipes count as known even when they are missing from view.Known.
                bool own = c.Starter || view.Known.Contains(c.Id);
                string why = SkillGap(c, _skills);
                float bx = right - 10 * s - bw;
                float barW = x0 + 14 * s, nameW = MathF.Min(280 * s, (bx - 10 * s - barW) * 0.45f);
                uint nameC = e.Edge ? Theme.Accent : Theme.Text;
                // The click area runs from the name column to just left of the Build button, so
                // the two never overlap.
                var hit = new UiRect(barW - 4 * s, show, bx - 6 * s - (barW - 4 * s), pitch - 4 * s);
                if (ui.Hovered(hit)) ui.Draw.RoundRect(hit, 3 * s, Theme.Button);
                if (ui.Named(Loc.F("Open {0}", Loc.Name(c.Name))).ClickArea("craft.open." + c.Id, hit) && hv) _item = c.Id;
                if (c.Outputs.Count > 0) ItemIcons.Label(ui, body, barW, show + (rowH - body.LineHeight) / 2,
                    c.Outputs[0].Item1, Hud.Fit(body, Loc.Name(c.Name), nameW - ItemIcons.Indent(ui, body)), nameC);
                else ui.Label(body, barW, show + (rowH - body.LineHeight) / 2, Hud.Fit(body, Loc.Name(c.Name), nameW), nameC);
                bool here = view.Facilities.Contains(c.Facility), know = own;
                string sub = (e.Edge ? Loc.T("Intro job") + "  ·  " : "") + Duration(c.Seconds)
                    + (here ? "" : "  ·  " + Loc.F("needs {0}", FacilityWord(c.Facility))) + (know ? "" : "  ·  " + Loc.T("blueprint needed"))
                    + (why is null ? "" : "  ·  " + why);
                float sx = barW + nameW + 10 * s;
                ui.Label(small, sx, show + (rowH - small.LineHeight) / 2,
                    Hud.Fit(small, sub, bx - 10 * s - sx), (here && why is null) && know ? Theme.TextDim : Theme.Hostile);
                // The 1e-9 tolerance keeps floating-point stock that exactly matches a need from
                // reading as short. One colour is used for both the output and input lines.
                uint io = c.Inputs.All(i => Have(view, i.Item1) + 1e-9 >= i.Item2) ? Theme.TextDim : Theme.Warning;
                // Inline returns the x where the outputs end, and the inputs continue from there.
                float after = ItemIcons.Inline(ui, small, barW + 8 * s, show + rowH, "→",
                    c.Outputs.Select(o => (o.Item1, Amount(o.Item1, o.Item2) + " " + Name(o.Item1))), io, bx - 8 * s);
                ItemIcons.Inline(ui, small, after + 8 * s, show + rowH, Loc.T("needs"),
                    c.Inputs.Select(i => (i.Item1, Amount(i.Item1, i.Item2) + " " + Name(i.Item1))), io, bx - 8 * s);
                if (ui.Named(Loc.F("Build order: {0}", Loc.Name(c.Name)))
                      .Button("craft.build." + c.Id, new UiRect(bx, show + 2 * s, bw, rowH - 4 * s),
                             Loc.T("Build"), small, 4 * s, know && why is null, e.Edge ? Theme.Accent : null) && hv)
                    order = OpenOrder(BuildKindCode.CraftRecipe, c.Id, 1);
            }
            _makeList.End(ui);
        }
        // Footer notes start just below the list's bottom edge and stack downward as FooterNote
        // advances cy.
        float cy = by + 6 * s;
        if (nothere is not null) FooterNote("nothere", nothere, elsewhere);
        if (locked is not null) FooterNote("locked", locked, mystery);
        return order;

        // One footer note with its folded hint.
        void FooterNote(string key, string text, string hint)
        {
            float h = NoteH(key, hint);
            ui.Label(small, x0, cy, text, Theme.TextDim);
            // The fold button sits at the right end of the note line, infoW wide.
            _folds.Press(ui, small, "craft.fold." + key, key, new UiRect(x0 + foldW - infoW, cy, infoW, countH - 4 * s));
            if (_folds.IsOpen(key)) InfoFold.Text(ui, small, x0, cy + countH, foldW, hint);
            cy += h;
        }

        // A footer note's height: its line, and the open tip beneath it.
        float NoteH(string key, string hint) => countH
            + (_folds.IsOpen(key) ? small.Wrap(hint, foldW - 16 * s).Count * small.LineHeight + 8 * s : 0);
    }

    /// <summary>Facility id → its lower-case display name, or the id itself when the catalog has none.</summary>
    private static string FacilityWord(string facility)
        => CraftingCatalog.Default.Facilities.FirstOrDefault(f => f.Id == facility)?.Name is { } name
            ? Loc.Name(name).ToLowerInvariant()
            : facility;
}
