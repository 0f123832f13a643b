/*
 * Draws the skills panel's smaller widgets: the class-line toggle menu, class tags and legend,
 * status text and tooltips for skill boxes, the search row with its drop-down of matches, dashed
 * connectors and hover tips. Drawing methods scale every size by ui.Scale, and several hand a
 * hover string back through a ref parameter for the caller to show, which DrawTip then draws near
 * the mouse. Search results come from Matches, which caches them by trimmed query and SkillSet
 * instance; Found reuses the skill list stored in that cache. The file also builds a one-line goal
 * summary, recomputed at most once a second, and loads and saves the goal as "skill:rank" under
 * the skillGoal key of a JSON file.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json.Nodes;
using So.ClientCore;
using So.Contracts;
using So.Sim.Skills;
using So.UI;
using static So.UI.Loc;

namespace So.Client;

sealed partial class SkillsPanel : IFullPanel
{
    /// <summary>
    /// Shows one checkbox row for each line whose id is among the catalogue's classes. The width
    /// fits the widest label plus the glyph box and padding, and the panel is pulled left so it
    /// ends 8*s inside the window's right edge.
    /// </summary>
    private void DrawLinesMenu(UiContext ui, UiFont small, UiRect at, SkillCatalog c, ref string? hoverText)
    {
        float s = ui.Scale;
        var lines = Lines.Where(l => c.Classes.Contains(l.Id)).ToList();
        // With no lines to offer, the menu flag is cleared so the menu is not drawn empty on later
        // frames.
        if (lines.Count == 0) { _linesMenu = false; return; }
        float rowH = small.LineHeight + 10 * s, box = 14 * s;
        float w = lines.Max(l => ui.CheckboxWidth(small, T(l.Label))) + box + 34 * s;
        // Height is each row plus a 4*s gap, plus 12*s padding; e.g. three lines with rowH 30 at
        // s=1 give 3*34+12 = 114.
        UiRect panel = new(MathF.Min(at.X, ui.Width - w - 8 * s), at.Y, w, lines.Count * (rowH + 4 * s) + 12 * s);
        ui.Draw.RoundRect(panel, 5 * s, Theme.Backing(250));
        ui.Draw.RoundBorder(panel, 5 * s, MathF.Max(1, s), Theme.PanelEdge);
        ui.Block(panel);
        float y = panel.Y + 6 * s;
        foreach (var l in lines)
        {
            string checkLabel = T(l.Label);
            string? blocked = LineStanding.GetValueOrDefault(l.Id);
            LineGlyph(ui.Draw, l.Id, new Vector2(panel.X + 12 * s + box / 2, y + rowH / 2), 4.5f * s, LineColor(l.Id));
            UiRect box2 = new(panel.X + 20 * s + box, y, w - 32 * s - box, rowH);
            bool show = LineShown(l.Id);
            // A change reported by the checkbox is applied and saved only when LineStanding has no
            // entry for the line, so a blocked line's stored setting stays as it was.
            if (ui.Named(string.Format(T("Colour the {0} links"), checkLabel.ToLowerInvariant())).Checkbox("skills." + l.Id, box2, checkLabel, small, ref show) && blocked == null)
            { ShowLine(l.Id, show); SaveSettings(); }
            // A blocked line's hover text formats its standing text with the blocking value;
            // otherwise it shows the line's tip.
            if (ui.Hovered(box2)) hoverText = blocked != null ? string.Format(T(l.StandingText), blocked) : T(l.Tip);
            y += rowH + 4 * s;
        }
    }

    /// <summary>
    /// A skill with an empty Class is never treated as linked, whatever lines are shown.
    /// </summary>
    private bool ClassLinked(SkillDef skill) => skill.Class.Length > 0 && LineShown(skill.Class);

    /// <summary>
    /// Draws a pill sized to the upper-cased label plus a square the tag's height for the glyph;
    /// the label falls back to the raw class id when no line matches. The opaque backing goes down
    /// first so the 20% alpha tint shows the class colour over a solid base.
    /// </summary>
    private void ClassTag(UiContext ui, UiFont tiny, string cls, float x, float y)
    {
        float s = ui.Scale;
        uint color = LineColor(cls);
        string text = T(LineOf(cls)?.Label ?? cls).ToUpperInvariant();
        float h = tiny.LineHeight + 2 * s;
        UiRect tag = new(x, y, h + tiny.Measure(text) + 6 * s, h);
        ui.Draw.RoundRect(tag, 3 * s, Theme.Backing(250));
        ui.Draw.RoundRect(tag, 3 * s, DrawList.WithAlpha(color, 0.2f));
        ui.Draw.RoundBorder(tag, 3 * s, MathF.Max(1, s), color);
        LineGlyph(ui.Draw, cls, new Vector2(tag.X + h / 2, tag.Y + h / 2), 2.8f * s, color);
        ui.Label(tiny, tag.X + h, tag.Y + 1 * s, text, color);
    }

    /// <summary>
    /// Right-aligns the legend so it ends at `right`, and returns its width so the caller can place
    /// things to its left. Entry widths are worked out once so the drawing loop advances x by the
    /// same amounts that made up the total.
    /// </summary>
    private float DrawClassLegend(UiContext ui, UiFont tiny, SkillCatalog c, float right, float y, ref string? hoverText)
    {
        float s = ui.Scale;
        var lines = Lines.Where(l => c.Classes.Contains(l.Id)).ToList();
        string title = T("Classes:");
        var widths = lines.Select(l => 14 * s + tiny.Measure(T(l.Label)) + 12 * s).ToList();
        float w = tiny.Measure(title) + 8 * s + widths.Sum();
        float x = right - w;
        UiRect area = new(x, y, w, tiny.LineHeight);
        ui.Label(tiny, x, y, title, Theme.TextDim);
        x += tiny.Measure(title) + 8 * s;
        for (int i = 0; i < lines.Count; i++)
        {
            uint color = LineColor(lines[i].Id);
            LineGlyph(ui.Draw, lines[i].Id, new Vector2(x + 5 * s, y + tiny.LineHeight / 2), 3.5f * s, color);
            ui.Label(tiny, x + 14 * s, y, T(lines[i].Label), color);
            x += widths[i];
        }
        if (ui.Hovered(area))
            hoverText = T("Skills of a class sit in the normal families with their class's outline and tag. Show lines colours a class's links too.");
        return w;
    }

    /// <summary>
    /// Known tree ids get fixed tags; any other tree falls back to its catalogue name, or the id
    /// itself when the tree is absent, passed through TabShort, cut to four characters and
    /// upper-cased; e.g. a shortened name "Exploration" gives "EXPL".
    /// </summary>
    internal static string TreeTag(SkillCatalog c, string tree)
    {
        switch (tree)
        {
            case "flight": return Loc.T("FLT");
            case "weapons": return Loc.T("WEAP");
            case "mining": return Loc.T("MINE");
            case "commerce": return Loc.T("COMM");
            case "survey": return Loc.T("SURV");
            case "salvage": return Loc.T("SALV");
            case "manufacturing": return Loc.T("MANU");
            case "leadership": return Loc.T("LEAD");
            case "remote": return Loc.T("REMO");
            case "science": return Loc.T("SCI");
            default:
                string name = TabShort(Loc.Name(c.Trees.FirstOrDefault(t => t.Id == tree)?.Name ?? tree));
                return (name.Length > 4 ? name[..4] : name).ToUpperInvariant();
        }
    }

    /// <summary>
    /// A wrapped name can't break inside a word, so if any single word is wider than `width`, the
    /// whole name uses the tiny font.
    /// </summary>
    internal static UiFont NameFont(UiFont small, UiFont tiny, string name, float width)
        => name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(w => small.Measure(w) > width) ? tiny : small;

    /// <summary>
    /// Gives the lowest rank of `need` asked for by any alternative in any of the skill's needs, or
    /// 1 when none mention it; e.g. pairs (need, 3) and (need, 2) give 2.
    /// </summary>
    private static int NeedRank(SkillDef skill, string need)
        => skill.Needs.SelectMany(n => n.AnyOf).Where(p => p.Item1 == need).Select(p => p.Item2).DefaultIfEmpty(1).Min();

    /// <summary>
    /// Returns a long text at index 0 and a short one at index 1, with a colour. The checks run in
    /// order and the first hit wins, so a maxed skill that is also the training target still shows
    /// as learned.
    /// </summary>
    private (string[] Texts, uint Color) BoxState(SkillSet skills, SkillDef skill, int rank, bool maxed, bool trainable, bool isTarget, bool chosen)
    {
        SkillCatalog c = skills.Catalog;
        // Skills of a line that isn't live yet: an Arrives value of 30 or more reads as coming
        // later, anything less names the line.
        if (skill.Line.Length > 0 && !skill.Live)
            return (skill.Arrives >= 30
                    ? new[] { T("Coming later"), T("Later") }
                    : new[] { string.Format(T("{0} line"), T(LineOf(skill.Line)?.Label ?? skill.Line)), T(LineOf(skill.Line)?.Label ?? skill.Line) },
                Theme.TextDim);
        if (maxed)
            return (new[] { T("Learned"), T("Done") }, Theme.Good);
        if (rank == 0 && !skills.Unlocked(skill))
            return (new[] { string.Format(T("Needs {0} standing"), PirateLevelWord(skill, T)), T("Locked") }, Theme.TextDim);
        if (isTarget && trainable && chosen)
            return (new[] { T("In training"), T("Training") }, Theme.Fuel);
        if (rank > 0)
            return (new[] { string.Format(T("Rank {0} of {1}"), rank, skill.MaxRank), string.Format(T("{0} of {1}"), rank, skill.MaxRank) }, Theme.TextDim);
        if (trainable)
            return (new[] { string.Format(T("Next: {0:N0} XP"), c.Cost(skill, 1)), string.Format(T("{0:N0} XP"), c.Cost(skill, 1)) }, Theme.TextDim);
        return (new[] { T("Needs a step first"), T("Locked") }, Theme.TextDim);
    }

    /// <summary>
    /// Joins the summary, the gate text and the class name with single spaces and no leading space
    /// when earlier parts are empty; it returns null when all are empty so the caller can skip the
    /// tip.
    /// </summary>
    private string? BoxTip(SkillSet skills, SkillDef skill)
    {
        string tip = skills.SummaryOf(skill);
        if (skill.Gate.Length > 0)
            tip += (tip.Length > 0 ? " " : "") + T(skill.Gate) + ".";
        if (LineOf(skill.Class) is { } line)
            tip += (tip.Length > 0 ? " " : "") + string.Format(T("{0} class."), T(line.Label));
        return tip.Length != 0 ? tip : null;
    }

    /// <summary>
    /// Counts the skills the layout places in this lane index and how many of them have a rank
    /// above zero; two lane keys get an extra sentence in front of the counts.
    /// </summary>
    private string LaneTip(Lane lane, SkillSet skills, TabLayout layout, int laneIdx)
    {
        int shown = layout.Pos.Count(p => p.Value.Lane == laneIdx);
        int trained = layout.Pos.Count(p => p.Value.Lane == laneIdx && skills.Rank(p.Key) > 0);
        string about = lane.Key switch
        {
            "Hull licences" => T("Hull licences: the skills each hull size asks for."),
            "Basic Flight" => T("Basic Flight: the controls every pilot learns first."),
            _ => "",
        };
        string counts = string.Format(T("{0} skills shown, {1} trained."), shown, trained);
        return about.Length > 0 ? about + " " + counts : counts;
    }

    private static bool TreeRanked(SkillSet skills, string tree)
        => skills.Catalog.InTree(tree).Any(s => skills.Rank(s.Id) > 0);

    /// <summary>
    /// Scrolling returns to the top when the view mode changes, and the choice is saved at once.
    /// </summary>
    internal void SetSimple(bool simple)
    {
        _simpleChoice = simple;
        _scroll = 0;
        SaveSettings();
    }

    /// <summary>
    /// Draws an X from two diagonals spanning 2*size on each axis, with stroke thickness never
    /// below 1.2.
    /// </summary>
    private static void PirateGlyph(DrawList d, Vector2 centre, float size, uint color)
    {
        float thick = MathF.Max(1.2f, size * 0.4f);
        d.Line(centre + new Vector2(-size, -size), centre + new Vector2(size, size), thick, color);
        d.Line(centre + new Vector2(-size, size), centre + new Vector2(size, -size), thick, color);
    }

    /// <summary>
    /// `fade` scales the alpha of the fill, border and text together; the text is centred
    /// horizontally in the chip.
    /// </summary>
    private static void Chip(UiContext ui, UiFont tiny, UiRect chip, string text, uint color, float fade)
    {
        float s = ui.Scale;
        ui.Draw.RoundRect(chip, 3 * s, DrawList.WithAlpha(Theme.Panel, fade));
        ui.Draw.RoundBorder(chip, 3 * s, MathF.Max(1, s), DrawList.WithAlpha(color, fade));
        ui.Label(tiny, chip.X + (chip.W - tiny.Measure(text)) / 2, chip.Y + 1 * s, text, DrawList.WithAlpha(color, fade));
    }

    /// <summary>
    /// Draws the polyline as alternating dash-long on and off runs, carrying the phase across
    /// segments so the pattern continues around corners.
    /// </summary>
    private static void Dashed(DrawList d, ReadOnlySpan<Vector2> pts, float thickness, uint color, float dash)
    {
        float phase = 0;
        for (int i = 0; i + 1 < pts.Length; i++)
        {
            Vector2 from = pts[i], to = pts[i + 1];
            float len = Vector2.Distance(from, to);
            // Near-zero segments are skipped, which also keeps the direction division below from
            // dividing by zero.
            if (len < 0.01f) continue;
            Vector2 dir = (to - from) / len;
            float along = 0;
            while (along < len)
            {
                bool on = phase < dash;
                // Each step runs to the end of the current on or off run or to the segment's end,
                // whichever is sooner; e.g. dash 4, phase 1, length 10: on 3, off 4, on 3, leaving
                // phase 3 for the next segment.
                float step = MathF.Min(len - along, on ? dash - phase : 2 * dash - phase);
                if (on) d.Line(from + dir * along, from + dir * (along + step), thickness, color);
                along += step;
                phase = (phase + step) % (2 * dash);
            }
        }
    }

    private static void DrawTip(UiContext ui, UiFont small, string text)
    {
        float s = ui.Scale;
        // Text wraps to the smaller of 420*s and half the window width.
        float maxW = MathF.Min(420 * s, ui.Width * 0.5f);
        var lines = small.Wrap(text, maxW - 16 * s);
        float w = lines.Max(l => small.Measure(l)) + 16 * s;
        float h = lines.Count * small.LineHeight + 8 * s;
        // The box sits 14*s right of and 16*s below the mouse, but is clamped to stay 4*s inside
        // the right and bottom edges.
        UiRect box = new(MathF.Min(ui.Mouse.X + 14 * s, ui.Width - w - 4 * s), MathF.Min(ui.Mouse.Y + 16 * s, ui.Height - h - 4 * s), w, h);
        ui.Draw.RoundRect(box, 4 * s, Theme.Panel);
        ui.Draw.RoundBorder(box, 4 * s, MathF.Max(1, s), Theme.PanelEdge);
        for (int i = 0; i < lines.Count; i++)
            ui.Label(small, box.X + 8 * s, box.Y + 4 * s + i * small.LineHeight, lines[i], Theme.Text);
    }

    /// <summary>
    /// Draws the query box, a clear button while there is text, a placeholder hint, a count summary
    /// and a drop-down of up to eight matches. Picking a match sets the route goal in route mode,
    /// and otherwise switches to the skill's tree and selects it.
    /// </summary>
    private void DrawSearch(UiContext ui, UiFont small, UiFont tiny, UiRect row, SkillSet skills, IReadOnlyList<SkillDef> found)
    {
        float s = ui.Scale;
        // The clear button is a square as wide as the row is high, shown only for a non-empty
        // query; the text box gives up that width plus 4*s.
        float clearW = _query.Length > 0 ? row.H : 0;
        UiRect box = new(row.X, row.Y, row.W - (clearW > 0 ? clearW + 4 * s : 0), row.H);
        bool entered = ui.Named(T("What do I need for...")).TextBox(SearchId, box, ref _query, small, 48);
        Searching = ui.HasFocus(SearchId);
        if (clearW > 0 && ui.Named(T("Clear the search")).Button("skills.search.clear", new UiRect(box.Right + 4 * s, row.Y, clearW, row.H), "x", small, 4 * s, true, null))
        {
            _query = "";
            ui.Focus((string?)null);
            Searching = false;
            // Returns at once because `found` was computed for the query that was just cleared.
            return;
        }
        string hint = _routeMode
            ? T("Any skill, hull or material: pick one as the route's goal")
            : T("What do I need for... (a skill, hull or material, in every tree)");
        if (_query.Length == 0 && !Searching)
            ui.Label(small, box.X + 8 * s, box.Y + (box.H - small.LineHeight) / 2, Hud.Fit(small, hint, box.W - 16 * s), Theme.TextDim);
        // Queries with fewer than two non-space characters show no results, the same threshold
        // Matches uses.
        if (_query.Trim().Length < 2) return;

        SkillCatalog c = skills.Catalog;
        // Lists each tree once, in the order its first match appears.
        var trees = found.Select(f => f.Tree).Distinct()
            .Select(t => Loc.Name(TabShort(c.Trees.First(x => x.Id == t).Name))).ToList();
        string count = found.Count == 0
            ? T("Nothing you know matches.")
            : string.Format(found.Count == 1 ? T("1 skill matches in {1}") : T("{0} skills match in {1}"), found.Count, string.Join(", ", trees));
        // The count label is capped at 55% of the box width and fitted to it.
        float countW = MathF.Min(small.Measure(count), box.W * 0.55f);
        ui.Label(small, box.Right - 8 * s - countW, box.Y + (box.H - small.LineHeight) / 2, Hud.Fit(small, count, countW), found.Count == 0 ? Theme.Warning : Theme.Accent);
        // The drop-down appears only while the box has focus or on the frame Enter was pressed.
        if (!Searching && !entered) return;

        var matches = Matches(skills).Take(8).ToList();
        if (matches.Count == 0) return;
        float rowH = small.LineHeight + tiny.LineHeight + 8 * s;
        float listW = MathF.Min(box.W, 560 * s);
        UiRect list = new(box.X, box.Bottom + 2 * s, listW, matches.Count * rowH + 8 * s);
        ui.Draw.RoundRect(list, 4 * s, Theme.Backing(250));
        ui.Draw.RoundBorder(list, 4 * s, MathF.Max(1, s), Theme.PanelEdge);
        ui.Block(list);
        for (int i = 0; i < matches.Count; i++)
        {
            SkillMatch m = matches[i];
            UiRect r = new(list.X + 4 * s, list.Y + 4 * s + i * rowH, list.W - 8 * s, rowH);
            string name = Loc.Name(skills.NameOf(m.Skill));
            string treeName = Loc.Name(c.Trees.First(t => t.Id == m.Skill.Tree).Name);
            if (ui.Hovered(r)) ui.Draw.RoundRect(r, 3 * s, Theme.ButtonHover);
            ui.Label(small, r.X + 6 * s, r.Y + 3 * s, Hud.Fit(small, name + " · " + treeName, r.W - 12 * s), Theme.Text);
            ui.Label(tiny, r.X + 6 * s, r.Y + 3 * s + small.LineHeight, Hud.Fit(tiny, KeyBindings.Expand(T(m.Why)), r.W - 12 * s), Theme.TextDim);
            // On the Enter frame the first row is taken even without a click.
            if (ui.Named(name).ClickArea("skills.found." + m.Skill.Id, r) || (entered && i == 0))
            {
                if (_routeMode)
                {
                    _routeGoal = m.Skill.Id;
                    _routeScroll = Vector2.Zero;
                }
                else
                {
                    _tree = m.Skill.Tree;
                    _selected = m.Skill.Id;
                    _scrollToSelection = true;
                }
                ui.Focus((string?)null);
                Searching = false;
                return;
            }
        }
    }

    private List<SkillMatch> Matches(SkillSet skills)
    {
        string q = _query.Trim();
        if (q.Length < 2) return new List<SkillMatch>();
        // The cache is keyed on the trimmed query and the SkillSet instance, so a different
        // instance forces a fresh search even for the same text.
        if (_foundCache.Item1 == q && ReferenceEquals(_foundCache.Item2, skills)) return _foundCache.Item3;
        var matches = SkillSearch.Find(skills, q, int.MaxValue).Where(m => Drawn(skills, m.Skill)).ToList();
        // Item4 keeps the bare skill list so Found needn't rebuild it each frame.
        _foundCache = (q, skills, matches, matches.Select(m => m.Skill).ToList());
        return matches;
    }

    private List<SkillDef> Found(SkillSet skills)
    {
        var matches = Matches(skills);
        // For a short query Matches returns an empty list without touching the cache, so the
        // cached list is used only when this call found results.
        return matches is { Count: > 0 } ? _foundCache.Item4 : new List<SkillDef>();
    }

    /// <summary>The goal, as one line to hold at the top of the window: where the order stands now,
    /// and the next step left in it. Re-searches no more than once a second - it runs for every
    /// window every frame, and each search parses the whole catalogue.</summary>
    public string? GoalLineEverySecond(SkillSet skills, double now)
    {
        // Recomputes when the goal changes, when a second has passed, or when the clock moved
        // backwards, so a reset time source can't freeze the line.
        if (Goal != _goalLineFor || now - _goalLineAt >= 1 || now < _goalLineAt)
        {
            _goalLineFor = Goal; _goalLineAt = now; _goalLine = GoalLine(skills, Goal, T);
        }
        return _goalLine;
    }

    public static string? GoalLine(SkillSet skills, (string, int)? goal, Func<string, string> T)
    {
        // Returns null when there is no goal, the skill id isn't in the catalogue, or the cheapest
        // path says it is already reached.
        if (goal is not { } g || skills.Catalog.Find(g.Item1) is not { } skill) return null;
        SkillPath path = SkillPaths.Cheapest(skills, skill.Id, g.Item2);
        if (path.Reached) return null;
        string name = Loc.Name(skills.NameOf(skill));
        // The next step shown is the first step on the path that can be trained now, if any.
        SkillDef? next = path.Steps.Select(p => p.Skill).FirstOrDefault(skills.Trainable);
        string line = string.Format(T("GOAL  {0} {1}  ·  {2:N0} XP to go"), name, g.Item2, path.TotalXp);
        if (next is not null) line += "  ·  " + string.Format(T("next: {0}"), Loc.Name(skills.NameOf(next)));
        if (path.Arrives > 0) line += "  ·  " + HomeTag(path.Home, T);
        return line;
    }


    // The goal survives a restart.
    public static (string Skill, int Rank)? LoadGoal(string path)
    {
        try
        {
            // Splits at the last colon, so an id containing colons still loads, and i > 0 requires
            // a non-empty id; e.g. "a:b:3" gives ("a:b", 3). A missing file, wrong types or an
            // unparsable rank all give null.
            if (File.Exists(path)
                && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o
                && o["skillGoal"] is JsonValue v
                && v.TryGetValue(out string? s)
                && s is not null && s.LastIndexOf(':') is > 0 and var i
                && int.TryParse(s[(i + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int rank))
            {
                return (s[..i], rank);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException) { }
        return null;
    }

    /// <summary>
    /// A null goal passes null to SaveKey; the rank is written in the invariant culture so
    /// LoadGoal's invariant parse reads it back.
    /// </summary>
    public static void SaveGoal(string path, (string Skill, int Rank)? goal)
        => SaveKey(path, "skillGoal", goal is (var skill, var rank) ? skill + ":" + rank.ToString(CultureInfo.InvariantCulture) : null);
}
