using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using So.Sim.Skills;
using So.UI;
using static So.UI.Theme;

namespace So.Client;

/// <summary>The skill tree (S): one tab per tree, each tab divided into
/// boxed bands, one per branch, with every skill of the band placed in the
/// column of its level. Skills on other tabs that a band's skills need are
/// listed inside the band.</summary>
sealed partial class SkillsPanel : IFullPanel
{
    const int Columns = 6;
    string _selected;
    float _scroll;
    bool _scrollToSelection, _reveal;
    string _keyTrain;
    bool? _simpleChoice;
    SkillLink? _linkRequest;
    TabLayout _lastLayout;
    const string SearchId = "skills.search";

    // Every scancode this panel reacts to, once.
    const int KeyTab = 43, KeyReturn = 40, KeyKeypadEnter = 88, KeyRight = 79,
        KeyLeft = 80, KeyDown = 81, KeyUp = 82, KeyPageUp = 75, KeyPageDown = 78,
        KeyHome = 74;

    (string, int)? _goalLineFor;
    string _goalLine;
    bool _routeMode;
    string _routeGoal;
    Vector2 _routeScroll;
    bool _linesMenu;
    (string, int)? _followFor;
    SkillSet _pathsFor;
    ((string, int), (List<RouteNode>, List<(string, string)>, SkillPath))? _routeCache;
    (string, TabLayout)? _layoutCache;
    bool _explainer;
    bool _settingsLoaded;

    public void Toggle()
    {
        if (Open) Close();
        else
        {
            Open = true;
            _scrollToSelection = true;
            EnsureSettings();
            // The explainer comes up on each opening until it is marked explained.
            if (!Explained) _explainer = true;
        }
    }

    public bool Open { get; private set; }

    public int Tier { get; set; }

    /// Whether the player is docked.
    public bool Docked { get; set; }

    // The faction the piracy line stands with, kept as that line's standing.
    public string PirateFaction
    {
        get => LineStanding.GetValueOrDefault(PiracyLine);
        // Setting null clears the piracy line's standing, which can also stop the line being
        // listed.
        set { if (value == null) LineStanding.Remove(PiracyLine); else LineStanding[PiracyLine] = value; }
    }

    /// The tab shown in the skill tree.
    public string Tree => _tree;

    /// The skill the cursor is on, or null.
    public string SelectedSkill => _selected;

    /// The skill and rank the player aims at, or null.
    public (string MetaId, int Rank)? Goal { get; set; }

    /// Set when the goal changes, so it gets saved.
    public bool GoalChanged { get; set; }

    public bool Searching { get; private set; }

    void IFullPanel.Close(UiContext ui) => Close();
    public void Close()
    {
        // Settings are saved only when the panel was open, so repeated closes save once.
        if (Open) SaveSettings();
        Open = false;
    }
    public void Show(string tree, string skill = null)
    {
        Open = true;
        EnsureSettings();
        _tree = tree;
        _selected = skill;
        _scrollToSelection = true;
        // Revealing is asked for only when a skill is named.
        _reveal = skill != null;
    }

    /// Marks a line as shown, or no longer shown.
    public void ShowLine(string line, bool shown)
    {
        if (shown) _lineTicks.Add(line);
        else _lineTicks.Remove(line);
    }

    /// The pending link request, handed over once.
    public SkillLink? TakeLink()
    {
        var l = _linkRequest;
        // Cleared on read, so each request is handed over once.
        _linkRequest = null;
        return l;
    }

    /// Keys the open panel handles; returns whether the key was used.
    public bool Key(int scancode, bool shift, SkillSet skills)
    {
        if (!Open) return false;
        var cat = skills.Catalog;
        switch (scancode)
        {
            case 43: // Tab
                var tabs = TabsOf(cat);
                int at = tabs.FindIndex(t => t.Id == _tree);
                // Adding the count before the second modulo keeps the index non-negative when
                // Shift steps back from the first tab. With four tabs and at = 0, (-1 % 4 + 4) % 4
                // = 3, the last tab. When the current tree is not among the tabs, at is -1, so Tab
                // lands on the first tab.
                _tree = tabs[((at + (shift ? -1 : 1)) % tabs.Count + tabs.Count)
                    % tabs.Count].Id;
                // A new tab drops the selection and scroll so nothing from the old tab carries
                // over.
                _selected = null;
                _scroll = 0;
                _scrollToSelection = true;
                return true;
            // Arrows move the selection to the skill nearest that way, by
            // its place in the grid.
            case 79 or 80 or 81 or 82: // right left down up
                MoveSelection(skills, scancode);
                return true;
            // Pages move the bands by a screenful, Home returns to the skill
            // selected in this tree.
            case 75: _scroll -= 400; return true;   // page up
            case 78: _scroll += 400; return true;   // page down
            case 74: // home
                _selected = skills.Selected(_tree)?.Id;
                _scrollToSelection = true;
                return true;
            case 40 or 88: // return, keypad enter
                // Enter is consumed even when nothing can be trained, and only records the
                // request.
                if (_selected != null && cat.Find(_selected) is { } k
                    && skills.Trainable(k))
                    _keyTrain = k.Id;
                return true;
        }
        // Other keys fall through to whoever handles them next.
        return false;
    }

    /// One press of an arrow moves the selection to the nearest skill in that
    /// direction and no further; where there is none the selection stays.
    /// The nearest is one in the same column before one to the side.
    void MoveSelection(SkillSet skills, int key)
    {
        var l = LayoutFor(skills);
        if (_selected == null || !l.Pos.TryGetValue(_selected, out var at))
        {
            // No selection yet, or the last one is not on this tab any
            // longer: the first press on a tab lands on its corner and the
            // next moves on from there.
            _selected = l.Order.FirstOrDefault();
            _scrollToSelection = true;
            return;
        }
        string best = null;
        // Starts above any real distance, so the first candidate in the right direction is always
        // taken.
        float bd = float.MaxValue;
        foreach (var (id, p) in l.Pos)
        {
            if (id == _selected) continue;
            int dc = p.Col - at.Col;                    // +1 is one column on
            // Rows compare across bands because a lane counts as a thousand rows. This holds while
            // a lane has fewer than a thousand rows. Lane 2 row 0 against lane 1 row 5 gives 1000
            // - 5 = 995, which is below.
            int dl = (p.Lane - at.Lane) * 1000 + (p.Sub - at.Sub);
            bool ahead = key switch
            {
                KeyRight => dc > 0, KeyLeft => dc < 0,
                KeyDown => dl > 0, _ => dl < 0,
            };
            if (!ahead) continue;
            bool across = key is KeyRight or KeyLeft;
            // Each column of distance weighs 100000, so any skill in the same column beats one to
            // the side. Two lanes down is 2000, while one column over on the same row is 100000.
            int d = across ? Math.Abs(dc) * 100000 + Math.Abs(dl)
                : Math.Abs(dc) * 100000 + Math.Abs(dl);
            if (d < bd) { bd = d; best = id; }
        }
        // With nothing that way the selection stays, but the view still scrolls back to it.
        if (best != null) _selected = best;
        _scrollToSelection = true;
    }

    internal static List<(string Id, string Name)> TabsOf(SkillCatalog c)
    {
        var tabs = new List<(string, string)>();
        // The fixed order comes first and ids the catalog lacks are skipped; trees outside that
        // order follow in catalog order.
        foreach (var id in TabOrder)
        {
            var t = c.Trees.FirstOrDefault(t => t.Id == id);
            if (t != null) tabs.Add((t.Id, t.Name));
        }
        foreach (var t in c.Trees)
            if (!TabOrder.Contains(t.Id)) tabs.Add((t.Id, t.Name));
        return tabs;
    }

    /// The first word of a tab's name, which is what the tabs are called by.
    static string TabShort(string name)
        => name.Split(' ')[0];

    /// The line with the given id, or null.
    internal static SkillLine LineOf(string id)
        => Array.Find(Lines, l => l.Id == id);

    /// What the tooltip over a tab says.
    string TabTip(string id) => id switch
    {
        "flight" => T("Flight: piloting, hull licences, engines, jumps and hazards."),
        "weapons" => T("Weapons: guns, missiles, shields, armour and boarding."),
        "mining" => T("Mining: lasers, ore types, refining, drones and planet rigs."),
        "commerce" => T("Commerce: markets, contracts, cargo, brokers and hiring crew."),
        "survey" => T("Survey: scanners, charts, languages, computers and stealth."),
        "salvage" => T("Salvage: wrecks, recovery tools, recycling and rebuilds."),
        "manufacturing" => T("Manufacturing: crafting, hulls, shipyards, colonies and facilities."),
        "leadership" => T("Leadership: escorts, fleets, carriers, crew and defending territory."),
        "remote" => T("Remote: ships and workers that do the job for you."),
        "science" => T("Science: sampling, labs, medicine, living hulls and exotic science."),
        _ => "",
    };

    public void SetTechLines(SkillSet skills)
    {
        foreach (var line in TechLines.All)
        {
            var why = skills.TechReason(line);
            // A line with a reason holds it as its standing in the player's words; without one the
            // standing is dropped.
            if (why != null) LineStanding[line] = TechReasonWords(line, why, T);
            else LineStanding.Remove(line);
        }
    }

    /// A TechReason given as the player means it, in their language.
    internal static string TechReasonWords(string line, string reason, Func<string, string> t)
    {
        // The players' words beside the sim's term: Calcine and Ossari.
        var word = line == "machine" ? "Calcine" : "Ossari";
        return reason switch
        {
            "origin" => string.Format(t("You were made {0}"), word),
            "ship" => line == "machine"
                ? t("You fly a Calcine hull")
                : t("You fly a grown hull"),
            "member" => string.Format(t("You joined the {0}"), word),
            "standing" => string.Format(t("The {0} know you"), word),
            "knowledge" => t("You have studied living hulls"),
            _ => t(reason),
        };
    }

    internal const string PiracyLine = "piracy";

    internal const string HackingClass = "hacking";

    internal static uint LineColor(string cls) => cls switch
    {
        PiracyLine => PiracyClass,
        HackingClass => Theme.HackingClass,
        "machine" => MachineLine,
        "living" => LivingLine,
        _ => Warning,
    };

    /// A small mark for a line's class: a square, a ring, a prompt or a star.
    static void LineGlyph(DrawList d, string cls, Vector2 centre,
        float size, uint color)
    {
        // Strokes never go thinner than 1.2: size 2 gives 1.2, and size 5 gives 2.
        float th = MathF.Max(1.2f, size * 0.4f);
        switch (cls)
        {
            case "machine":  // a square
                d.Border(new UiRect(centre.X - size, centre.Y - size, 2 * size, 2 * size),
                    th, color);
                break;
            case "living": // an open ring
                d.Ring(centre, size, th, color);
                break;
            case HackingClass: // a chevron with a cursor beside it
                d.Line(centre + new Vector2(-size, -size), centre + new Vector2(0, 0), th, color);
                d.Line(centre + new Vector2(0, 0), centre + new Vector2(-size, size), th, color);
                d.Line(centre + new Vector2(0.2f * size, size), centre + new Vector2(size, size), th, color);
                break;
            default:         // piracy stays a star
                PirateGlyph(d, centre, size, color);
                break;
        }
    }

    /// A line is listed while it has been shown or while it holds a standing.
    internal bool LineShown(string line)
        => _lineTicks.Contains(line) || LineStanding.ContainsKey(line);

    internal bool PiracyShown => LineShown(PiracyLine);

    static bool Drawn(SkillSet skills, SkillDef s)
        => skills.Shown(s);

    /// The column a skill sits in: capitals last, then by its level, else by
    /// its depth.
    internal static int ColumnOf(SkillDef s)
    {
        if (s.Capital) return Columns - 1;
        int at = Array.IndexOf(LevelNames, s.Level);
        // Without a known level, depth picks the column: depth 0 or 1 goes to column 0, and depth
        // 7 goes to column 4. Column 5 is kept for capitals.
        return at >= 0 ? at : Math.Clamp(s.Depth, 1, 5) - 1;
    }

    /// The mean row of the skills a skill needs that are already placed, so
    /// it sits level with them; null when none of them is placed yet.
    static double? NeedsRow(SkillDef s, Dictionary<string, float> rowOf)
    {
        // Every alternative of an any-of need counts toward the mean.
        var rows = s.Needs.SelectMany(n => n.AnyOf)
            .Where(p => rowOf.ContainsKey(p.Item1)).Select(p => (double)rowOf[p.Item1]).ToList();
        // Null rather than averaging nothing, which would throw.
        return rows.Count > 0 ? rows.Average() : null;
    }

    /// Whether no skill beyond the starters and the granted ones has been
    /// trained past rank one, in which case the panel opens simple.
    internal static bool SimpleDefault(SkillSet skills)
        => !skills.Catalog.Skills.Any(s => !s.Starter && !s.Granted
            && skills.Rank(s.Id) >= 2);

    /// <summary>
    /// An explicit choice by the player overrides the default.
    /// </summary>
    bool Simple(SkillSet skills) => _simpleChoice ?? SimpleDefault(skills);

    /// Where every skill on a tab sits, as its column and its row across the
    /// bands (lane times a thousand plus its place in the lane).
    internal IReadOnlyDictionary<string, (int Lane, float Sub)> PlacesFor(
        SkillSet skills, string tab)
        => Build(skills, tab).Pos.ToDictionary(
            p => p.Key, p => (p.Value.Col, (float)p.Value.Lane * 1000 + p.Value.Sub),
            StringComparer.Ordinal);

    /// The panel's own layout for a tab, for a test: the placement the
    /// player is shown is the one read, not a second reading of it.
    internal TabLayout LayoutOf(SkillSet skills, string tab) => Build(skills, tab);

    /// Where every skill on the tab you are looking at sits right now: the
    /// last layout while it is of this tab, else a fresh one.
    TabLayout LayoutFor(SkillSet skills)
    {
        var l = _lastLayout;
        // The stored layout is reused only while it belongs to the tab on screen.
        return l != null && _lastTab == _tree ? l : Build(skills, _tree);
    }

    /// Where a tab's skills sit: one band per branch, each skill in the
    /// column of its level and a row within the band.
    TabLayout Build(SkillSet skills, string tab)
    {
        var cat = skills.Catalog;
        // Retired skills take no place and no row.
        var onTab = cat.InTree(tab).Where(s => !s.Retired).ToList();
        var l = new TabLayout();
        var rowOf = new Dictionary<string, float>(StringComparer.Ordinal);
        float end = 0f;
        // Bands follow the order in which their branches first appear in the tree.
        foreach (var branch in onTab.Select(s => s.Branch).Distinct().ToList())
        {
            var band = onTab.Where(s => s.Branch == branch).ToList();
            // A band takes a line class only when all its skills share one non-empty class; mixed
            // or empty bands get "".
            string cls = band.Select(s => s.Class).Distinct().ToList() is { Count: 1 }
                        && band.Select(s => s.Class).Distinct().First() is { Length: > 0 } c
                ? c : "";
            var drawn = band.Where(s => Drawn(skills, s)).ToList();
            int hidden = band.Count - drawn.Count;
            if (drawn.Count == 0 && hidden == 0) continue;
            var lane = new Lane
            {
                Key = branch,
                Name = LaneName(branch),
                Line = cls,
                Hidden = hidden,
                Started = band.Any(s => skills.Rank(s.Id) > 0),
            };
            // Taken before the add, so it is the new lane's index.
            int li = l.Lanes.Count;
            l.Lanes.Add(lane);
            int rows = 0;
            for (int col = 0; col < Columns; col++)
            {
                var column = drawn.Where(s => ColumnOf(s) == col)
                    .Select((s, i) => (s, key: NeedsRow(s, rowOf) ?? (i * 1000d + 1_000_000), i))
                    .OrderBy(t => t.key).ThenBy(t => t.i).Select(t => t.s).ToList();
                for (int i = 0; i < column.Count; i++)
                {
                    l.Pos[column[i].Id] = new Place(col, li, i);
                    // The row is global across bands (end + i), so a need in an earlier band can
                    // set the height of a skill in a later one.
                    rowOf[column[i].Id] = end + i;
                }
                rows = Math.Max(rows, column.Count);
            }
            // A branch that starts from other skills needs a row in column 0 for that marker when
            // none of its own skills sits there.
            if (cat.StartsFrom.ContainsKey(branch)
                && !drawn.Any(s => ColumnOf(s) == 0))
            {
                l.StartsFrom.Add((li, branch));
                rows = Math.Max(rows, 1);
            }
            // A band whose skills are all hidden still takes one row, so its hidden count has
            // somewhere to show.
            lane.Rows = Math.Max(1, rows);
            end += lane.Rows;
        }
        // Column-major order, which the first arrow press on a tab relies on.
        l.Order.AddRange(l.Pos.OrderBy(p => p.Value.Col).ThenBy(p => p.Value.Lane)
            .ThenBy(p => p.Value.Sub).Select(p => p.Key));
        // A foreign prerequisite is a chip inside its own lane: one chip per
        // foreign skill, listing each of this lane's skills that needs it.
        var index = new Dictionary<(int, string), int>();
        // Chips list the skills that need them in reading order, by column then row.
        foreach (var (id, p) in l.Pos.OrderBy(p => p.Value.Col).ThenBy(p => p.Value.Sub))
        {
            var own = l.Lanes[p.Lane];
            foreach (var need in CrossLinks(skills, tab, cat.Find(id), true).Item1)
            {
                int rank = NeedRank(cat.Find(id), need.Id);
                if (index.TryGetValue((p.Lane, need.Id), out int j))
                {
                    own.Foreign[j].Item3.Add(id);
                    // One chip per foreign skill per lane, showing the highest rank any skill in
                    // the lane needs of it.
                    if (rank > own.Foreign[j].Item2)
                        own.Foreign[j] = (own.Foreign[j].Item1, rank,
                            own.Foreign[j].Item3);
                    continue;
                }
                index[(p.Lane, need.Id)] = own.Foreign.Count;
                own.Foreign.Add((need, rank, new List<string> { id }));
            }
        }
        foreach (var lane in l.Lanes) lane.Chips = lane.Foreign.Count > 0;
        return l;
    }

    /// The skills a branch starts from, each with the level it needs and a
    /// label naming it.
    internal List<(SkillDef Skill, int Need, string Line)> StartsFromRefs(
        SkillSet skills, string row)
    {
        var cat = skills.Catalog;
        var l = new List<(SkillDef Skill, int Need, string Line)>();
        // A branch with no starts-from entry yields an empty list.
        foreach (var (id, level) in cat.StartsFrom.GetValueOrDefault(row) ?? (IReadOnlyList<(string, int)>)Array.Empty<(string, int)>())
        {
            var def = cat.Find(id);
            if (def == null) continue;
            // The requirement shows its level beside the name.
            var lbl = Loc.Name(skills.NameOf(def)) + " " + level;
            // Compared with the tab on screen, so a requirement from another tab names its tab's
            // first word.
            if (def.Tree != _tree) // from another tab: say where
                lbl += " (" + Loc.Name(TreeShort(cat.Trees.First(
                    t => t.Id == def.Tree))) + ")";
            l.Add((def, level, lbl));
        }
        return l;
    }

    /// The name a band carries; a skill without a branch falls under Other.
    static string LaneName(string branch)
        => Loc.Name(branch.Length > 0 ? branch : "Other");

    /// The shown skills on other tabs that a skill needs, and those that it
    /// unlocks unless only the needs are asked for.
    static (List<SkillDef> Needs, List<SkillDef> Unlocks) CrossLinks(
        SkillSet skills, string tab, SkillDef s, bool needsOnly = false)
    {
        var cat = skills.Catalog;
        // Requirements, deduplicated; only skills that show count.
        var needs = s.Needs.SelectMany(n => n.AnyOf).Select(p => cat.Find(p.Item1))
            .Where(o => o.Tree != tab && Drawn(skills, o))
            .DistinctBy(o => o.Id).ToList();
        // With needsOnly the unlocks lookup is skipped altogether.
        var unlocked = needsOnly ? new List<SkillDef>()
            : cat.Unlocks(s.Id).Where(u => Drawn(skills, u) && u.Tree != tab).DistinctBy(u => u.Id).ToList();
        return (needs, unlocked);
    }

    static string TreeShort(SkillTree t) => TabShort(t.Name);
}
