using So.ClientCore;
using So.Assets;
using So.Contracts;
using So.Sim;
using So.Sim.Skills;
using So.Sim.Economy;
using So.Sim.World;
using So.UI;
using System.Collections.Generic;
using System.Linq;
using Vortice.Mathematics;

namespace So.Client;

internal sealed partial class SkillsPanel : IFullPanel
{
    /// <summary>Writes one key of the UI settings file so a change survives a restart: an unreadable or garbled file is replaced, every other key is kept, and the file is written through a temporary file so a crash mid write leaves the old one standing.</summary>
    internal static void SaveKey(string path, string key, object? value)
    {
        try
        {
            System.Text.Json.Nodes.JsonObject doc;
            // A missing file, or a root that is not an object, also starts from an empty object.
            try { doc = (System.IO.File.Exists(path) ? System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(path)) as System.Text.Json.Nodes.JsonObject : null) ?? new(); }
            catch (System.Text.Json.JsonException) { doc = new System.Text.Json.Nodes.JsonObject(); }
            // A null value removes the key rather than writing a JSON null.
            if (value == null) doc.Remove(key);
            else doc[key] = value switch
            {
                bool b => (System.Text.Json.Nodes.JsonNode)b,
                string s => (System.Text.Json.Nodes.JsonNode)s,
                _ => (System.Text.Json.Nodes.JsonNode)value.ToString()!,
            };
            // GetFullPath gives a bare file name a directory, so GetDirectoryName does not return
            // empty.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
            System.IO.File.WriteAllText(path + ".tmp", doc.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            // The temporary file replaces the target in one move, so a reader never sees a
            // half-written file.
            System.IO.File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException) { }
    }

    internal static string AutoPickLine(
        SkillSet skills, SkillTree tree, string? targetId)
    {
        var target = targetId == null ? null : skills.Catalog.Find(targetId);
        // Null when the target is unknown, or when it is already the tree's held choice.
        if (target == null) return null;
        if (skills.Choices.TryGetValue(tree.Id, out var held) && held == targetId)
            return null;
        return string.Format(Loc.T("{0} XP goes to {1} until you choose. Select a skill and press Train this."),
            Loc.Name(tree.Name), Loc.Name(skills.NameOf(target)));
    }
    /// <summary>The sentence that tells a player which activities train a tree.</summary>
    private static string TrainedBy(string tree) => tree switch
    {
        "mining" => "Mining with your own lasers (and drones from your own ship); refining. No XP from workers.",
        "weapons" => "Combat: your share of every kill.",
        "survey" => "Survey: new objects you find and first visits to systems; alien contacts (Xenolinguistics).",
        "flight" => "Hazard transits; 35% of trade legs, deliveries, survey and missions.",
        "manufacturing" => "Crafting you collect (one personal job at a time).",
        "salvage" => "Salvage, recycling and rebuilds.",
        "commerce" => "Trade legs and deliveries; 35% of the mining XP of ore you sell.",
        "leadership" => "35% of your kills while your escorts fly with you; missions.",
        "remote" => "35% of the work its selected deployment cell automates. No XP from workers.",
        "science" => "New samples (first of their kind pays most), analyses collected, data sold and science station jobs. No XP from owning a station.",
        _ => "",
    };

    /// <summary>The short word for a skill's home: the launch home reads
    /// "After launch", any other home reads "Coming later".</summary>
    internal static string HomeTag(string home, System.Func<string, string> T)
        => home == "30" ? T("After launch") : T("Coming later");

    /// <summary>The skill a refusal is really about: the first prerequisite
    /// the skill still lacks, or the skill itself.</summary>
    internal static string RefusalSkill(SkillSet skills, string skillId)
    {
        var skill = skills.Catalog.Find(skillId);
        // An unknown skill, one not live, or one at its top rank is itself the subject.
        if (skill == null || !skill.Live || skills.Maxed(skill)) return skillId;
        foreach (var need in skill.Needs)
            if (!need.AnyOf.Any(p => skills.Rank(p.Skill) >= p.Rank))
                return need.AnyOf[0].Skill;
        return skillId;
    }

    /// <summary>The longer sentence about why a skill cannot be trained yet,
    /// chosen by its home.</summary>
    internal static string HomeText(string home, System.Func<string, string> T) => home switch
    {
        "27c" => T("Waits on its module family, which is coming later"),
        "12b" => T("Arrives with the launch phenomena"),
        "15b" => T("Arrives with deeper industry"),
        "20c" => T("Arrives with the living world"),
        "28d" => T("Arrives with the encounters"),
        "45b" => T("Arrives with medicine, cloning and science stations"),
        "45c" => T("Arrives with exotic science and science worlds"),
        "30" => T("Coming after launch"),
        _ => T("Coming later: its system is in the game, this skill's effect is not switched on yet"),
    };
    /// <summary>The sentence a refused Train this press shows: the panel names what the skill is still waiting on,
    /// and falls back to <see cref="ReasonText"/>'s generic sentence.</summary>
    internal static string TrainRefusal(SkillSet skills, string skillId, CommandReceipt receipt)
    {
        var skill = skills.Catalog.Find(skillId);
        if (skill == null) return ReasonText.Of(receipt);
        var name = Loc.Name(skills.NameOf(skill));
        // The order matters: a line skill that is not live names its unlock before the generic
        // home text can apply.
        if (skill.Line.Length > 0 && !skill.Live)
            return Loc.F("{0} unlocks through {1}.", name, LineOf(skill.Line)?.Unlock(Loc.T) ?? Loc.T("its own missions"));
        if (!skill.Live)
            return Loc.F("{0} cannot be trained yet: {1}.", name, HomeText(skill.Home, Loc.T));
        if (!skills.Unlocked(skill))
            return TechLines.IsTechLine(skill.Line)
                ? Loc.F("{0} opens with {1}.", name, LineOf(skill.Line)?.Unlock(Loc.T) ?? "")
                : Loc.F("{0}: {1}", name, UnlockLine(skill, Loc.T));
        if (skills.Maxed(skill)) return Loc.F("{0} is already at its top rank.", name);
        foreach (var need in skill.Needs)
            if (!need.AnyOf.Any(p => skills.Rank(p.Skill) >= p.Rank))
            {
                var pick = need.AnyOf[0];
                return Loc.F("{0} needs {1} {2} first.", name, Loc.Name(skills.Catalog.Find(pick.Skill)?.Name ?? pick.Skill), pick.Rank);
            }
        return Loc.F("{0}: {1}", name, ReasonText.Of(receipt));
    }

    /// <summary>Whether the panel is showing a route rather than a tree.</summary>
    public bool RouteMode => _routeMode;

    /// <summary>Opens the panel over the road from the trees the player already
    /// knows to one skill far away, drawn hop by hop so each step can be
    /// trained first. A search is not a tree, so the tree that was standing
    /// stays selected.</summary>
    public void ShowRoute(string goal)
    {
        Open = true;
        EnsureSettings();
        _routeMode = true;
        _routeGoal = goal;
        _routeScroll = System.Numerics.Vector2.Zero;
    }

    /// <summary>A hand made pick while holding a goal: unless the goal would
    /// pick the same skill, that tree lets go of auto follow, and the lapse
    /// persists in memory until the goal changes rather than being decided
    /// per frame.</summary>
    public void ManualPick(So.Sim.Skills.SkillSet skills, string skill)
    {
        if (Goal is not { } goal) return;
        var def = skills.Catalog.Find(skill);
        if (def == null) return;
        // An empty map makes FollowPicks fall back to the set's own selection. A goal pick that
        // matches this skill pauses nothing.
        if (FollowPicks(skills, goal, new Dictionary<string, string>(), _followPaused).Any(p => p.Tree == def.Tree && p.Skill == skill)) return;
        _followPaused.Add(def.Tree);
    }

    /// <summary>The cheapest path for a skill, asked once per id and rank: the
    /// road, the bar under it and the goal readout all want the same answer,
    /// and the sim's own search is not free. A new set, or a second gone by,
    /// drops every cached path on the next lookup.</summary>
    internal SkillPath PathOf(So.Sim.Skills.SkillSet skills, string id, int rank = 0)
    {
        Refresh(skills);
        if (!_paths.TryGetValue((id, rank), out var p)) _paths[(id, rank)] = p = SkillPaths.Cheapest(skills, id, rank);
        return p;
    }

    private void Refresh(So.Sim.Skills.SkillSet skills)
    {
        var now = System.Environment.TickCount64;
        // The cache holds for the same set object for up to 1000 ms. A clock that reads earlier
        // than the stamp also forces a refresh.
        if (ReferenceEquals(_pathsFor, skills) && now - _pathsAt <= 1000 && now >= _pathsAt) return;
        _paths.Clear();
        _routeCache = null;
        _layoutCache = null;
        _foundCache = ("", null, new(), new());
        _pathsFor = skills;
        _pathsAt = now;
    }

    /// <summary>The layout of one tab, built once and kept until the next
    /// refresh, so a frame that draws the same tab again does not rebuild it.</summary>
    private TabLayout LayoutCached(So.Sim.Skills.SkillSet skills, string tab)
    {
        Refresh(skills);
        // Holds one tab only, so switching tabs rebuilds the layout.
        if (_layoutCache is var (t, l) && t == tab) return l;
        var built = Build(skills, tab);
        _layoutCache = (tab, built);
        return built;
    }

    /// <summary>The route to one skill at one rank, built once and kept until
    /// the next refresh drops the caches.</summary>
    private (System.Collections.Generic.List<RouteNode> Rows,
              System.Collections.Generic.List<(string Parent, string Child)> Needs,
              So.Sim.Skills.SkillPath Path) RouteOf(So.Sim.Skills.SkillSet skills, string target, int rank)
    {
        // PathOf must run first: its Refresh can clear _routeCache before the check below.
        var p = PathOf(skills, target, rank);
        if (_routeCache is var (t, r) && t == (target, rank))
            return r;
        var built = BuildRoute(skills, target, rank, p);
        _routeCache = ((target, rank), built);
        return built;
    }
    /// <summary>Sets the search query whole, in one piece.</summary>
    internal void TypeSearchForSheet(string query) => _query = query;

    /// <summary>Which trees have let go of following their goal: a tree that
    /// was trained by hand keeps its own pick, and switching or clearing the
    /// goal follows all over (see <see cref="FollowNow"/>).</summary>
    internal IReadOnlySet<string> FollowPaused => _followPaused;

    /// <summary>Which tree pick the goal's own path places right now on every
    /// tree it touches: the first trainable step in each tree that is not
    /// paused, where that tree does not already have it selected. Pure, so
    /// every caller and the tests use exactly what FollowNow returns.</summary>
    internal static System.Collections.Generic.List<(string Tree, string Skill)> FollowPicks(
        So.Sim.Skills.SkillSet skills, (string Skill, int Rank) goal,
        IReadOnlyDictionary<string, string> selected,
        IReadOnlySet<string>? paused = null)
    {
        var picks = new System.Collections.Generic.List<(string, string)>();
        if (skills.Catalog.Find(goal.Skill) == null) return picks;
        var path = SkillPaths.Cheapest(skills, goal.Skill, goal.Rank);
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var step in path.Steps)
        {
            var tree = step.Skill.Tree;
            if (paused != null && paused.Contains(tree)) continue;
            // seen.Add runs before the selection check, so a tree whose first trainable step is
            // already selected yields no pick, even when later steps lie in it.
            if (skills.Trainable(step.Skill) && seen.Add(tree) &&
                (selected != null && selected.TryGetValue(tree, out var on) ? on : skills.Selected(tree)?.Id) != step.Skill.Id)
                picks.Add((tree, step.Skill.Id));
        }
        return picks;
    }

    /// <summary>Applies the rule and says what it did. A goal change re-follows
    /// everything regardless of pauses; otherwise the rule holds live while a
    /// goal is set.</summary>
    public System.Collections.Generic.List<(string Tree, string Skill)> FollowNow(
        So.Sim.Skills.SkillSet skills, IReadOnlyDictionary<string, string> selected)
    {
        // Pauses are cleared whenever the goal differs, even while FollowGoal is off.
        if (Goal != _followFor)
        {
            _followPaused.Clear();
            _followFor = Goal;
        }
        var goal = FollowGoal ? Goal : null;
        return goal == null ? new() : FollowPicks(skills, goal.Value, selected, _followPaused);
    }

    /// <summary>The sentence about collecting a goal: how many steps reach it,
    /// in how many trees, how much XP and about how long at the given tier.
    /// Null for a skill the catalog does not have or once the path is reached.</summary>
    internal static string? GoalSummary(So.Sim.Skills.SkillSet skills,
        (string Skill, int Rank) goal, So.Sim.Skills.SkillPath path, int tier,
        System.Func<string, string> T, bool follow)
    {
        var skill = skills.Catalog.Find(goal.Skill);
        if (skill == null || path.Reached) return null;
        var trees = path.Steps.Select(p => p.Skill.Tree).Distinct().Count();
        var line = string.Format(
            T("Goal: {0} {1} · {2} steps in {3} trees · {4:N0} XP · about {5} at {6}"),
            Loc.Name(skills.NameOf(skill)), goal.Rank, path.Steps.Count, trees, path.TotalXp,
            TimeWords(path.TotalXp / skills.Catalog.RatePerHour(tier), T), TierWords(tier, T));
        return follow ? line + " · " + T("every tree follows it") : line;
    }

    /// <summary>The skill the road is about right now: the searched skill,
    /// then the goal while one is set, otherwise the selected skill or the
    /// pick of the tree the panel is showing.</summary>
    private string? RouteTarget(SkillSet skills) =>
        _routeGoal is { } g && skills.Catalog.Find(g) != null ? g :
        Goal is var (q, _) && skills.Catalog.Find(q) != null ? q :
        _selected ?? skills.Selected(_tree)?.Id;

    /// <summary>The node list under a goal: every skill on the goal's cheapest
    /// path, the goal itself, and every held sole prerequisite they rest on,
    /// with the needs between them. The costliest chain of predecessors back
    /// from the goal is marked gold where it is not held yet. Pure.</summary>
    internal static (List<RouteNode> Rows, List<(string Parent, string Child)> Needs, So.Sim.Skills.SkillPath Path) BuildRoute(
        So.Sim.Skills.SkillSet skills, string target, int rank, So.Sim.Skills.SkillPath? known = null)
    {
        var catalog = skills.Catalog;
        var path = known ?? So.Sim.Skills.SkillPaths.Cheapest(skills, target, rank);
        // A skill that appears more than once keeps its first step and index.
        var steps = path.Steps.Select((p, i) => (p, i)).GroupBy(t => t.p.Skill.Id)
            .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.Ordinal);
        // Every held sole prerequisite joins the plan, so a goal deep in someone
        // else's tree keeps the road through what was picked along the way.
        var ids = new List<string>(steps.Keys);
        // The goal joins even when it is not a step, for instance once the path needs nothing.
        if (!steps.ContainsKey(target)) ids.Add(target);
        var planned = ids.ToHashSet(System.StringComparer.Ordinal);
        // Only a snapshot is walked, so held prerequisites of the added prerequisites are not
        // scanned in turn.
        foreach (var id in ids.ToList())
            foreach (var need in catalog.Find(id).Needs)
                foreach (var p in need.AnyOf)
                    if (skills.Rank(p.Skill) >= p.Rank && need.AnyOf.Count == 1 && planned.Add(p.Skill))
                        ids.Add(p.Skill);
        var needs = new List<(string Parent, string Child)>();
        var parents = ids.ToDictionary(id => id, _ => new List<string>(), System.StringComparer.Ordinal);
        // Needs are recorded only between planned nodes, so edges to skills outside the plan are
        // dropped.
        foreach (var child in ids)
            foreach (var need in catalog.Find(child).Needs)
                foreach (var p in need.AnyOf)
                    if (planned.Contains(p.Skill))
                    {
                        needs.Add((p.Skill, child));
                        parents[child].Add(p.Skill);
                    }
        var depth = new Dictionary<string, int>(System.StringComparer.Ordinal);
        var rows = ids.Select(id => new RouteNode(catalog.Find(id)!, skills)).ToList();
        // Each node's step in the plan, and its column: one past its deepest parent.
        foreach (var n in rows)
            if (steps.TryGetValue(n.Skill.Id, out var st)) (n.Out, n.Step) = (st.p, st.i + 1);
        // Memoised longest chain of parents. With no parents, the column is 0.
        int Depth(string id) => depth.TryGetValue(id, out int d) ? d
            : depth[id] = parents[id].Count == 0 ? 0 : parents[id].Max(Depth) + 1;
        foreach (var n in rows) n.Column = Depth(n.Skill.Id);
        var byId = rows.ToDictionary(n => n.Skill.Id, System.StringComparer.Ordinal);
        // Walking the rows by column, each remembers its costliest chain of
        // predecessors; the goal's chain is then marked back to its start.
        var best = new Dictionary<string, (long Xp, string Parent)>(System.StringComparer.Ordinal);
        // A parent always has a smaller column than its child, so parents are settled first.
        foreach (var n in rows.OrderBy(n => n.Column))
        {
            // With no settled parent, the default gives a null parent and a total of 0, so a
            // root's chain is just its own XP.
            var pick = parents[n.Skill.Id].Where(best.ContainsKey).Select(q => (Id: q, total: best[q].Xp))
                .DefaultIfEmpty().MaxBy(t => t.total);
            best[n.Skill.Id] = (n.Xp + pick.total, pick.Id);
        }
        // The walk follows Parent back until null. Held nodes stay unmarked, but the walk passes
        // through them.
        for (string? id = target; id != null && byId.TryGetValue(id, out var row); id = best.GetValueOrDefault(id).Parent)
        {
            if (!row.Held) row.Gold = true;
        }
        return (rows, needs, path);
    }
}
