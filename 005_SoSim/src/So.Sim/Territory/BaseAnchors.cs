using System.Linq;
using So.Sim.World;

namespace So.Sim.Territory;

/// <summary>
/// Where a fleet that's run dry hangs on rather than refuelling: a bare system on a lane worth owning, or a waystation with no station to keep it.
/// </summary>
public static class BaseAnchors
{
    /// <summary>The lowest open band a busy route counts in.</summary>
    public const int MinBand = 61;

    /// <summary>Of the systems on that band, those with at least this many lanes are junctions a fleet turns at rather than passes through.</summary>
    public const int JunctionDegree = 4;

    /// <summary>One in this many qualifying junctions counts as a busy route.</summary>
    public const int JunctionShare = 8;

    /// <summary>
    /// Keeps this hash apart from other SplitMix draws on the same seed and id.
    /// </summary>
    const ulong Salt = 0x414E_4348_4F52UL;

    /// <summary>A bare system on a busy route, or a waystation without a station.</summary>
    public static bool IsAnchor(Galaxy g, StarSystem s)
        => OnBusyRoute(g, s.Id) && Barren(s) || PlanGalaxy.IsWaystation(g, s.Id) && !JumpFuel.AnyStation(s);

    /// <summary>A bridge, or a share of the well-connected junctions, deep enough in open space.</summary>
    public static bool OnBusyRoute(Galaxy g, uint id)
    {
        GalaxyPlan? plan = g.Plan;
        // Bounds come before indexing Zone and Degree, so ids past the plan never anchor.
        if (plan is null || id >= (uint)plan.Count || !g.IsOpenSpace(id) || g.OpenBand(id) < MinBand) return false;
        // Bridges always qualify. Junctions are picked by a seeded hash of the id, so the same
        // galaxy and seed pick the same one-in-eight junctions on every run.
        return plan.Zone[(int)id] == PlanZone.Bridge
            || plan.Degree((int)id) >= JunctionDegree && SplitMix.Mix(g.Seed, id, Salt) % (ulong)JunctionShare == 0UL;
    }

    /// <summary>No station and no body rich enough to count for control.</summary>
    public static bool Barren(StarSystem s)
        => !JumpFuel.AnyStation(s)
           && !s.Bodies.Any(b => TerritoryRules.CountsForControl(b) && TerritoryRules.RichnessOf(b) != default);
}
