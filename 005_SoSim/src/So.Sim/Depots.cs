using So.Sim.World;

namespace So.Sim;

/// <summary>
/// Fuel depots.
///
/// One fuel pot per kit deployed, droppable anywhere; the owner sells out of
/// it, and pots expire after their lifetime.
/// </summary>
public static class Depots
{
    /// <summary>One kit's fuel.</summary>
    public const double KitFuelUnits = 200;

    /// <summary>One kit's tonnage in the hold.</summary>
    public const double KitTonnes = 25;

    /// <summary>
    /// Expiry is placed time plus days × 86400, so 30 days is 2,592,000 s. Ranks 0–1 get this
    /// value.
    /// </summary>
    public const int BaseLifeDays = 30;
    /// <summary>
    /// Applies from planning rank 3. Rank 2 gets a literal 35 between the two constants.
    /// </summary>
    public const int PlannedLifeDays = 40;
    public const int SpacingJumps = 4;
    /// <summary>
    /// IsGapSite accepts a core distance of 4 or more. It also accepts -1, which is an unreachable
    /// system.
    /// </summary>
    public const int MinSiteJumps = 4;
    public const int MaxSiteJumps = 6;

    /// <summary>Seconds to set a kit down.</summary>
    public const double DeploySeconds = 60.0;

    /// <summary>Speed under which a hull counts as still.</summary>
    public const double StillSpeed = 25.0;

    //  Planning ranks

    /// <summary>Lifetime in days: 30, 35 from planning rank 2, 40 from
    /// rank 3.</summary>
    public static int LifeDays(int planningRank)
        => planningRank >= 3 ? PlannedLifeDays : planningRank >= 2 ? 35 : BaseLifeDays;

    /// <summary>Deploy time: 60 s, 45 s from planning rank 1.</summary>
    public static double DeploySecondsFor(int planningRank)
        => planningRank >= 1 ? 45.0 : DeploySeconds;

    //  Operations

    /// <summary>A fresh owned depot one kit's worth in the pot.</summary>
    public static DepotRecord Place(uint system, double x, double y, Guid owner,
        long nowUnix, int planningRank)
        => new(Guid.CreateVersion7(), system, x, y, owner, nowUnix,
            nowUnix + LifeDays(planningRank) * 86400L, KitFuelUnits);

    /// <summary>Whether the pot can still be drawn on at all.</summary>
    public static bool Active(DepotRecord d, long nowUnix)
        => d.ExpiresAtUnix > nowUnix && d.FuelUnits > 1e-9;

    /// <summary>The fullest active depot in a system (id tie-break).</summary>
    public static DepotRecord? In(IEnumerable<DepotRecord> depots, uint system, long nowUnix)
        => depots.Where(d => d.System == system && Active(d, nowUnix))
            .OrderByDescending(d => d.FuelUnits)
            .ThenBy(d => d.Id)
            .FirstOrDefault();

    //  Sites

    /// <summary>Hops from the protected core systems along the web lanes.</summary>
    public static int[] CoreDistances(Galaxy galaxy)
        => galaxy.HopsFrom(Enumerable.Range(0, galaxy.AllCount).Select(i => (uint)i)
            .Where(galaxy.IsProtectedCore), LaneSet.Web);

    /// <summary>Gap deploy sites: open space, at least this far from the
    /// cores (or unreachable from them).</summary>
    public static bool IsGapSite(Galaxy galaxy, uint system, int coreDistance)
        => galaxy.IsOpenSpace(system) && (coreDistance < 0 || coreDistance >= MinSiteJumps);

    /// <summary>Whether the system lies within three hops of a depot.</summary>
    public static bool Near(int[] hopsFromDepot, uint system)
        => (ulong)system < (ulong)hopsFromDepot.Length
            && hopsFromDepot[(int)system] is var h && h >= 0 && h <= 3;

    /// <summary>The owner sells fuel out of a claimed depot's pot; returns the new depot and
    /// the units sold.</summary>
    public static (DepotRecord, double) Sell(DepotRecord d, double want)
    {
        // Clamped to [0, pot]. A negative want sells nothing, and asking 250 from a 200-unit pot
        // sells 200. Expiry and ownership are not checked here.
        double sold = Math.Max(0, Math.Min(want, d.FuelUnits));
        // Records are immutable, so the caller must store the returned depot. A pot drained to 0
        // fails Active, which needs more than 1e-9 units.
        return (d with { FuelUnits = d.FuelUnits - sold }, sold);
    }
}
