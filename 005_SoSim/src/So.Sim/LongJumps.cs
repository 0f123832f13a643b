using So.Sim.World;

namespace So.Sim;

/// <summary>
/// Skip jumps.
///
/// One charge can carry a hull past up to two jump links: a skip 2 reaches
/// a neighbour's neighbour, a skip 3 one link further. Skipping multiplies
/// the fuel cost; drive operation and long range ranks trim it.
/// </summary>
public static class LongJumps
{
    /// <summary>Maximum skip reach: the lower of the drive's skip and what
    /// route planning allows (rank 3 buys one skipped link, rank 5 two).</summary>
    public static int Allowed(int driveSkip, int routePlanning)
        => Math.Min(driveSkip, routePlanning >= 5 ? 2 : routePlanning >= 3 ? 1 : 0);

    /// <summary>
    /// Allowed uses the literals 3 and 5, so keep these in step with it.
    /// </summary>
    public const int SkipOneRank = 3;
    public const int SkipTwoRank = 5;

    /// <summary>Links skipped by the leg: 0 a direct link, 1 via one
    /// neighbour, 2 via two. -1 for the same system, a missing system, or
    /// a target further away.</summary>
    public static int Skipped(Galaxy galaxy, uint from, uint to)
    {
        if (from == to || !galaxy.Exists(from) || !galaxy.Exists(to)) return -1;
        if (galaxy.JumpLinked(from, to)) return 0;
        var first = galaxy.JumpNeighbours(from);
        // All one-skip routes are tried before any two-skip route, so the smallest skip wins
        // whatever the neighbour order.
        foreach (uint mid in first)
            if (galaxy.JumpLinked(mid, to)) return 1;
        // An end equal to from would mean to is linked to from, which already returned 0.
        foreach (uint mid in first)
            foreach (uint end in galaxy.JumpNeighbours(mid))
                if (end != from && galaxy.JumpLinked(end, to)) return 2;
        // Targets more than three links away, or not reachable at all, get -1.
        return -1;
    }

    /// <summary>Cost multiplier for the links a leg skips: 2.5 for one,
    /// 5.0 for two; <paramref name="driveOperation"/> rank 2+ lowers these
    /// to 2.35 / 4.7. <paramref name="nativeCut"/> caps them at 2.3 / 4.6.
    /// <paramref name="longRange"/> trims any skip 4% per rank (floor 50%).</summary>
    public static double Multiplier(int skip, int driveOperation = 0, int longRange = 0,
        bool nativeCut = false)
    {
        double skipped = skip <= 0 ? 1.0
            : skip == 1 ? (driveOperation >= 2 ? 2.35 : 2.5)
            : (driveOperation >= 2 ? 4.7 : 5.0);
        // The native cut only lowers the multiplier. With drive operation 2+ (2.35), the 2.3 cap
        // still applies.
        if (nativeCut) skipped = Math.Min(skipped, skip == 1 ? 2.3 : 4.6);
        // Long range rank 5 gives 0.8, so one skip costs 2.5 × 0.8 = 2.0. The 50% floor holds from
        // rank 13. A direct link stays 1.0 whatever the ranks.
        return skip > 0 ? skipped * Math.Max(0.5, 1.0 - 0.04 * longRange) : 1.0;
    }

    /// <summary>Drive-fuel cost of a leg: the per-transit cost times
    /// <see cref="Multiplier"/>.
    ///
    /// <paramref name="perJump"/> is the ship's per-transit fuel cost (a hull's
    /// drive tier × the world carry factor).</summary>
    public static double Fuel(double perJump, int skip,
        int driveOperation = 0, int longRange = 0)
        => perJump * Multiplier(skip, driveOperation, longRange, nativeCut: false);
}
