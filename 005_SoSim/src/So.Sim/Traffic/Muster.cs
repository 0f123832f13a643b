using So.Sim.Fitting;
using So.Sim.Social;
using So.Sim.World;

namespace So.Sim.Traffic;

/// <summary>The ships that exist for NPCs to fly: every authored hull by its people (the model's family prefix),
/// class and tier, the classes each traffic role flies, the rung a danger buys, and who raids where.</summary>
public static class Muster
{
    /// <summary>One hull on the muster.</summary>
    public readonly record struct Entry(string Model, string Class, int Tier);

    public const int FullLadder = 6;

    /// <summary>The peoples who raid an origin's space, with their shares.</summary>
    public static readonly Dictionary<string, (string, double)[]> RaiderMix = new(StringComparer.Ordinal)
    {
        ["sol"] = [("tithers", 0.6), ("rebel", 0.25), ("sol", 0.15)],
        ["ai"] = [("hush", 0.7), ("ai", 0.3)],
        ["organic"] = [("glints", 0.7), ("organic", 0.3)],
    };

    /// <summary>The hull classes a role flies, lightest first.</summary>
    public static IReadOnlyList<string> ClassesOf(NpcRole role) => role switch
    {
        NpcRole.Miner or NpcRole.Worker => ["light_miner", "light_industrial", "heavy_industrial", "capital_industrial"],
        NpcRole.Patrol or NpcRole.Guard => ["light_fighter", "interceptor", "gunship", "frigate", "destroyer", "cruiser"],
        NpcRole.Pirate => ["light_fighter", "interceptor", "gunship", "frigate", "destroyer"],
        NpcRole.Salvager => ["salvager", "light_industrial"],
        _ => ["courier", "light_hauler", "medium_freighter", "freighter"],
    };

    /// <summary>The danger of a system: one per band out into open space, one more where pirates hold it.</summary>
    public static int DangerTier(int openBand, bool pirateHeld) =>
        Math.Clamp(1 + Math.Max(0, openBand) + (pirateHeld ? 1 : 0), 1, FullLadder);

    /// <summary>The highest rung a role is bought at a danger: raiders ride the danger itself, every other role
    /// half of it.</summary>
    public static int Ceiling(NpcRole role, int danger) => role == NpcRole.Pirate
        ? Math.Clamp(danger, 1, FullLadder)
        : Math.Clamp(1 + danger / 2, 1, FullLadder);

    /// <summary>The people a model belongs to: its family prefix.</summary>
    public static string PeopleOf(string model)
    {
        int cut = model.IndexOf('_');
        return cut < 0 ? model : model[..cut];
    }

    /// <summary>Whether any hull on the muster is this people's.</summary>
    public static bool Flies(string people) => All().Any(e => PeopleOf(e.Model) == people);

    /// <summary>A pirate power's families: its own first, then the other powers'.</summary>
    public static IReadOnlyList<string> PirateFamilies(PiratePower power) =>
        [power.HullFamily, .. PiratePowers.All.Where(p => p != power).Select(p => p.HullFamily)];

    /// <summary>The raider mix of the origin whose region holds a system.</summary>
    public static (string, double)[] RaiderMixAt(Galaxy galaxy, uint system) =>
        RaiderMix.GetValueOrDefault(galaxy.RegionOf(system)?.Origin ?? "sol") ?? RaiderMix["sol"];

    /// <summary>A people's hulls of a role up to a tier.</summary>
    public static List<Entry> Query(string people, NpcRole role, int maxTier) =>
        QueryClasses(people, ClassesOf(role), maxTier);

    /// <summary>A people's hulls of the classes up to a tier, in class order, then tier, then model.</summary>
    public static List<Entry> QueryClasses(string people, IReadOnlyList<string> classes, int maxTier) =>
        All().Where(e => e.Tier <= maxTier && PeopleOf(e.Model) == people && classes.Contains(e.Class))
            .OrderBy(e => IndexOf(classes, e.Class)).ThenBy(e => e.Tier)
            .ThenBy(e => e.Model, StringComparer.Ordinal).ToList();

    /// <summary>The models of the classes for the first of the peoples that has any (or of them all).</summary>
    public static IReadOnlyList<string> ForClasses(IReadOnlyList<string> peoples, IReadOnlyList<string> classes, bool firstFound)
    {
        var models = new List<string>();
        foreach (var people in peoples)
        {
            models.AddRange(QueryClasses(people, classes, FullLadder).Select(e => e.Model));
            if (firstFound && models.Count > 0) break;
        }
        return models;
    }

    /// <summary>One of the entries by the draw, null for none.</summary>
    public static Entry? PickFrom(IReadOnlyList<Entry> entries, ulong draw) =>
        entries.Count == 0 ? null : entries[(int)(draw % (ulong)entries.Count)];

    /// <summary>A people's hull for a role at a danger: one under the role's ceiling, else its lightest rung;
    /// "" when the people flies none.</summary>
    public static string PickHull(string people, NpcRole role, int danger, ulong seed)
    {
        if (PickFrom(Query(people, role, Ceiling(role, danger)), seed) is { } hull) return hull.Model;
        var all = Query(people, role, FullLadder);
        if (all.Count == 0) return "";
        int lightest = all.Min(e => e.Tier);
        return PickFrom(all.Where(e => e.Tier == lightest).ToList(), seed)!.Value.Model;
    }

    /// <summary>The hull a newborn NPC flies and the people it comes from: a raider drawn from the mix, anyone
    /// else from his faction's peoples (or a people the player has met, on half the draws); the origin's own
    /// ladder when those fly nothing of the role.</summary>
    public static (string Hull, string People) Pick(string origin, string faction, NpcRole role, int danger,
        ulong seed, string? met, (string, double)[]? raiderMix)
    {
        var rng = new SplitMix(seed);
        var peoples = new List<string>();
        if (raiderMix is { Length: > 0 })
        {
            double total = raiderMix.Sum(m => m.Item2), at = rng.NextDouble() * total;
            foreach (var (people, share) in raiderMix)
            {
                at -= share;
                if (at < 0) { peoples.Add(people); break; }
            }
        }
        if (met is { Length: > 0 } && Flies(met) && (rng.Next() & 1) == 0) peoples.Add(met);
        peoples.AddRange(Strategy.CivHulls.PeoplesOfFaction(faction));
        peoples.Add(origin);
        ulong draw = rng.Next();
        foreach (var people in peoples)
            if (PickHull(people, role, danger, draw) is { Length: > 0 } hull) return (hull, people);
        return ("", origin);
    }

    private static int IndexOf(IReadOnlyList<string> classes, string cls)
    {
        for (int i = 0; i < classes.Count; i++) if (classes[i] == cls) return i;
        return classes.Count;
    }

    private static IEnumerable<Entry> All() =>
        HullCatalog.Specs.Where(s => s.Model.Length > 0 && s.Kind != HullCatalog.EquippedKind)
            .Select(s => new Entry(s.Model, s.ClassName, s.Tier));
}
