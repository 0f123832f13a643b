using So.Sim.Traffic;
using So.Sim.World;

namespace So.Sim.Flight;

/// <summary>Anomaly Flying (<c>DESIGN/SKILLS.md</c> "Flight") — never guarantees safety; sets
/// misjump odds and, from Rank 3, lets a misjump be threaded onto a <i>known</i> system
/// (<c>DESIGN/MISC.md</c> §31.2).</summary>
public static class AnomalyFlying
{
    public const string Id = "flight.anomaly_flying";

    /// <summary>Misjump odds multiplier by level (−25% from Rank 2; <c>DESIGN/MISC.md</c> §31.2).</summary>
    public static double MisjumpFactor(int rank) => rank <= 1 ? 1.0 : 0.75;

    /// <summary>The threaded pick (<c>DESIGN/MISC.md</c> §31.2/§31.3): from Rank 3 a misjump
    /// pick is kept when it is one of the <see cref="MisjumpOptions"/>; otherwise null.</summary>
    public static uint? Threaded(IReadOnlyList<uint> options, uint pick, int rank) =>
        rank >= 3 && pick != 0 && options.Contains(pick) ? pick : null;

    /// <summary>Misjump candidates (<c>DESIGN/MISC.md</c> §31.2): every system within
    /// <paramref name="reach"/> adjacency hops of <paramref name="from"/> or
    /// <paramref name="destination"/> (at least one hop) that <paramref name="known"/>
    /// reports the pilot already knows, in ascending id order.</summary>
    public static uint[] MisjumpOptions(Galaxy galaxy, uint from, uint destination,
        Func<uint, bool> known, int reach)
    {
        // Both endpoints start as visited, so neither can be offered as a misjump target.
        var route = new HashSet<uint> { from, destination };
        var frontier = new List<uint> { from, destination };
        var picks = new SortedSet<uint>();
        // A reach of zero or below still searches one hop.
        for (var hop = 0; hop < Math.Max(1, reach); hop++)
        {
            var next = new List<uint>();
            foreach (var node in frontier)
                foreach (var n in galaxy.JumpNeighbours(node))
                {
                    // A system already reached fails the Add, so one seen from both ends is
                    // expanded and checked only once.
                    if (!route.Add(n)) continue;
                    next.Add(n);
                    if (known(n)) picks.Add(n);
                }
            frontier = next;
        }
        // The SortedSet yields the picks in ascending id order.
        return [.. picks];
    }
}
