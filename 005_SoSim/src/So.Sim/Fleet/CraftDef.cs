using So.Sim.Fitting;
using So.Sim.Skills;

namespace So.Sim.Fleet;

/// <summary>Classes of deployable craft: they fly as their own simulated ships.</summary>
public enum CraftKind : byte
{
    /// <summary>
    /// The byte values follow declaration order, so inserting or reordering members shifts them.
    /// </summary>
    Interceptor,
    Combat,
    Mining,
    Salvage,
    Probe,
}

/// <summary>A craft class: the pilot's bought ship, a combat drone, or a work drone. Hull is the
/// integrity and capacity pool, Fit the fitted modules.</summary>
/// <param name="Hull">The hull definition of this craft.</param>
public sealed record CraftDef(
    string Id,                     // Content id, core:craft/<slug>
    string Name,
    CraftKind Kind,
    int Points,                    // Bay cost
    HullDef Hull,
    int EnduranceTicks,
    double Leash,                  // To the owner, in metres
    long Price)
{
    /// <summary>Minimum bay allotment for this class (0 = none).</summary>
    public int MinBayPoints { get; init; }

    /// <summary>True for the work drones (mining, salvage).</summary>
    public bool Works => Kind is CraftKind.Mining or CraftKind.Salvage;

    /// <summary>Skill-based limit on how many of this class may be out at once;
    /// int.MaxValue for classes without such a limit.</summary>
    public int OutLimit(DroneSkills skills) => Id switch
    {
        "core:craft/mining_drone" => skills.LightMining,
        "core:craft/mining_drone_m" => skills.MediumMining,
        "core:craft/mining_drone_l" => skills.HeavyMining,
        "core:craft/salvage_drone" => skills.Salvage,
        "core:craft/salvage_drone_m" => skills.MediumSalvage,
        "core:craft/salvage_drone_l" => skills.HeavySalvage,
        _ => int.MaxValue,
    };

    /// <summary>A fresh fit of the hull with its factory modules.</summary>
    public Fit Fit { get; } = Fit.Create(Hull, Hull.Factory);

    /// <summary>The hull's resolved defense model.</summary>
    public Combat.DefenseStats Defense => Hull.Defenses;

    /// <summary>The hold-off range for this hull kind: interceptors 320 m, drones 260 m.</summary>
    public double Standoff => Kind == CraftKind.Interceptor ? 320 : 260;

    /// <summary>The first fitted laser's beam range in metres. 0 when unarmed.</summary>
    public double WeaponRange => Fit.Lasers.Count > 0 ? Fit.Lasers[0].Module.Beam.Range : 0;
}

/// <summary>The fleet hulls: the pilot's interceptor, the combat drone, the mining and salvage drones,
/// and the probe (consumed on use, never bayed).</summary>
public static class CraftCatalog
{
    /// <summary>
    /// Arguments are positional: bay cost 3, endurance 4500 ticks, leash 5000 m, price 4500.
    /// </summary>
    public static readonly CraftDef Interceptor = new(
        "core:craft/interceptor", "Interceptor Craft", CraftKind.Interceptor, 3, HullDef.InterceptorCraft,
        4500, 5000, 4500);

    public static readonly CraftDef CombatDrone = new(
        "core:craft/combat_drone", "Combat Drone", CraftKind.Combat, 1, HullDef.CombatDrone,
        2700, 3000, 1200);

    /// <summary>
    /// Endurance 3600 * 10 is ten times 3600 ticks.
    /// </summary>
    public static readonly CraftDef LightMiningDrone = new(
        "core:craft/mining_drone", "Light Mining Drone", CraftKind.Mining, 1, HullDef.LightMiningDrone,
        3600 * 10, 4000, 1500);

    /// <summary>
    /// At 3 points with MinBayPoints 6, the minimum allotment fits two of these drones.
    /// </summary>
    public static readonly CraftDef MediumMiningDrone = new(
        "core:craft/mining_drone_m", "Medium Mining Drone", CraftKind.Mining, 3, HullDef.MediumMiningDrone,
        3600 * 10, 4000, 4800)
    {
        MinBayPoints = 6
    };

    /// <summary>
    /// At 8 points with MinBayPoints 16, a bay allotment for this class holds at least two drones.
    /// </summary>
    public static readonly CraftDef HeavyMiningDrone = new(
        "core:craft/mining_drone_l", "Heavy Mining Drone", CraftKind.Mining, 8, HullDef.HeavyMiningDrone,
        3600 * 10, 4000, 14000)
    {
        MinBayPoints = 16
    };

    /// <summary>Consumable probe, spent on use.</summary>
    public static readonly CraftDef ThroatProbe = new(
        "core:craft/throat_probe", "Throat Probe", CraftKind.Probe, 1, HullDef.CombatDrone,
        2700, 3000, 1000);

    /// <summary>Salvage drone extracts wreck contents.</summary>
    public static readonly CraftDef SalvageDrone = new(
        "core:craft/salvage_drone", "Salvage Drone", CraftKind.Salvage, 1, HullDef.SalvageDrone,
        3600 * 10, 4000, 1500);

    /// <summary>Medium salvage drone.</summary>
    public static readonly CraftDef MediumSalvageDrone = new(
        "core:craft/salvage_drone_m", "Medium Salvage Drone", CraftKind.Salvage, 2, HullDef.MediumSalvageDrone,
        3600 * 10, 4000, 6800);

    /// <summary>Heavy salvage drone.</summary>
    public static readonly CraftDef HeavySalvageDrone = new(
        "core:craft/salvage_drone_l", "Heavy Salvage Drone", CraftKind.Salvage, 3, HullDef.HeavySalvageDrone,
        3600 * 10, 4000, 24000)
    {
        MinBayPoints = 6
    };

    /// <summary>
    /// ThroatProbe is left out on purpose. It lives in Consumables.
    /// </summary>
    public static IReadOnlyList<CraftDef> All { get; } =
        [Interceptor, CombatDrone, LightMiningDrone, MediumMiningDrone, HeavyMiningDrone,
            SalvageDrone, MediumSalvageDrone, HeavySalvageDrone];

    /// <summary>Consumables: crafts spent on use, never bayed, never in <see cref="All"/>.</summary>
    public static IReadOnlyList<CraftDef> Consumables { get; } = [ThroatProbe];

    /// <summary>Catalog lookup; null for an unknown id.</summary>
    public static CraftDef? Find(string id)
    {
        // The first match wins, so catalog ids must be unique across All and Consumables.
        foreach (CraftDef d in All)
        {
            if (d.Id == id) return d;
        }
        // Consumables are searched after All, so Find also resolves the probe even though it is
        // never bayed.
        foreach (CraftDef c in Consumables)
        {
            if (c.Id == id) return c;
        }
        return null;
    }

    /// <summary>The craft of a hull from <see cref="All"/>, or null.</summary>
    public static CraftDef? ForHull(string hullId)
    {
        // Only All is searched. The probe reuses the combat drone hull, so a combat drone hull id
        // resolves to CombatDrone and never to the probe.
        foreach (CraftDef d in All)
        {
            if (d.Hull.Id == hullId) return d;
        }
        return null;
    }
}

/// <summary>One bay socket and its contents. Points free = size minus stored and out points.</summary>
public sealed class Bay(string socket, string module, int points)
{
    /// <summary>The socket this bay sits in.</summary>
    public string Socket { get; } = socket;
    public string Module { get; } = module;
    /// <summary>
    /// This is the capacity that Used and Free are measured against.
    /// </summary>
    public int Points { get; } = points;

    /// <summary>Craft id → stored count.</summary>
    public SortedDictionary<string, int> Stored { get; } = new(StringComparer.Ordinal);

    /// <summary>Craft id → count live in space from this bay.</summary>
    public SortedDictionary<string, int> Out { get; } = new(StringComparer.Ordinal);

    /// <summary>Points in use: stored plus out.</summary>
    public int Used => Sum(Stored) + Sum(Out);

    /// <summary>Points free for new stock.</summary>
    public int Free => Points - Used;

    /// <summary>Total craft housed (stored only).</summary>
    public int StoredCount => Stored.Values.Sum();

    private static int Sum(SortedDictionary<string, int> d)
    {
        int s = 0;
        // Each unit is weighted by its class's bay cost, and an id the catalog doesn't know counts
        // as 1. For example, two medium mining drones (3 points each) plus one unknown id give 2*3
        // + 1 = 7.
        foreach (var (id, n) in d)
            s += (CraftCatalog.Find(id)?.Points ?? 1) * n;
        return s;
    }

    /// <summary>Add n units of a class to a count map (negative removes them), dropping entries that
    /// reach zero or below.</summary>
    internal static void Add(SortedDictionary<string, int> d, string id, int n)
    {
        // An absent id reads as 0.
        int v = (d.GetValueOrDefault(id)) + n;
        // Counts never stay at zero or below. Removing more than is held drops the entry, and
        // adding 0 to an absent id leaves it absent.
        if (v <= 0) d.Remove(id); else d[id] = v;
    }
}
