using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using So.Sim.World;

namespace So.Sim.Encounters;

public static class EncounterRegions
{
    public const double GraveyardShare = 0.05;
    public const int GraveyardMinBand = 8;
    private const ulong GraveyardSalt = 0x4752415645594152UL; // "GRAVEYAR"

    /// <summary>
    /// One placement per system. Systems outside open space are protected; with a
    /// galaxy plan, the plan's theme marks the graveyard; without one, the graveyard is
    /// a set of frontier systems grown from a seeded source. Everything else falls back
    /// to <see cref="Band"/>.
    /// </summary>
    public static EncounterRegion Of(Galaxy galaxy, uint system)
    {
        if (!galaxy.IsOpenSpace(system)) return EncounterRegion.Protected;
        // Theme is indexed by system id, so every open-space id must fall inside the plan's theme
        // array.
        if (galaxy.Plan is { } p)
            return p.Theme[(int)system] switch
            {
                PlanTheme.Graveyard => EncounterRegion.Graveyard,
                _ => Band(galaxy, system),
            };
        // In a galaxy without a plan, only frontier systems can be graveyard.
        if (!galaxy.IsFrontier(system)) return Band(galaxy, system);
        return Graveyard(galaxy).Contains(system)
            ? EncounterRegion.Graveyard : Band(galaxy, system);
    }

    /// <param name="galaxy">The same galaxy the caller resolves scenes with.</param>
    /// <returns>The same result as <see cref="Of"/>.</returns>
    public static EncounterRegion Placement(Galaxy galaxy, uint system) => Of(galaxy, system);

    /// <summary>
    /// The band on its own: with a galaxy plan, deep past open band 250, middle past 60,
    /// near inside; without one, read off the system's security.
    /// </summary>
    public static EncounterRegion Band(Galaxy galaxy, uint system)
    {
        if (!galaxy.IsOpenSpace(system)) return EncounterRegion.Protected;
        double sec;
        if (galaxy.Plan is not null)
        {
            int band = galaxy.OpenBand(system);
            // Thresholds are exclusive: band 251 and above is deep, 61 to 250 is middle.
            return band switch { > 250 => EncounterRegion.Deep, > 60 => EncounterRegion.Middle, _ => EncounterRegion.Near };
        }
        var node = galaxy.Frontier.Node(system);
        // A system unknown to both the frontier and the galaxy reads as security 0.0, which is
        // deep.
        sec = node?.Security ?? galaxy.Find(system)?.Security ?? 0.0;
        return sec >= 0.45 ? EncounterRegion.Near
             : sec >= 0.20 ? EncounterRegion.Middle
             : EncounterRegion.Deep;
    }

    /// <summary>
    /// Built once per galaxy instance and kept only while that galaxy is alive, so repeated lookups
    /// reuse the same set.
    /// </summary>
    private static readonly ConditionalWeakTable<Galaxy, HashSet<uint>> Graveyards = new();

    public static IReadOnlySet<uint> Graveyard(Galaxy galaxy) =>
        Graveyards.GetValue(galaxy, static g => Build(g));

    private static HashSet<uint> Build(Galaxy galaxy)
    {
        var plan = galaxy.Frontier;
        var set = new HashSet<uint>();               // empty when the frontier has no nodes
        if (plan.Nodes.Count == 0) return set;
        // For example, 200 nodes give 10; 10 nodes give 0.5, which rounds to 0 and is lifted to 1.
        int target = System.Math.Max(1, (int)System.Math.Round(plan.Nodes.Count * GraveyardShare));
        // Prefer high-band nodes of the rim star classes; else any high-band node;
        // else any node at all.
        var starred = plan.Nodes.Where(n => n.Band >= GraveyardMinBand).ToList();
        var preferred = starred
            .Where(n => n.Star is StarClass.Vor or StarClass.Outlaw or StarClass.BlackHole)
            .OrderBy(n => n.Id).ToList();
        var candidates = preferred.Count > 0 ? preferred
            : starred.Count > 0 ? starred.OrderBy(n => n.Id).ToList()
            : plan.Nodes.OrderBy(n => n.Id).ToList();
        // Candidates are sorted by id, so the same seed always picks the same source whatever the
        // node order.
        uint source = candidates[(int)(SplitMix.Mix(galaxy.Seed, GraveyardSalt, 0) % (ulong)candidates.Count)].Id;
        // Two tries: the first floods only through high-band frontier neighbours; if that
        // falls short of the target, the second continues from what it has through any
        // frontier neighbour.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // The second try starts again from the members already found, in id order, so it
            // extends the set rather than rebuilding it.
            var frontier = set.Count != 0
                ? new Queue<uint>(set.OrderBy(x => x))
                : new Queue<uint>([source]);
            var seen = new HashSet<uint>(frontier);
            // If the reachable frontier is smaller than the target, the set ends short of it.
            while (frontier.Count > 0 && set.Count < target)
            {
                uint cur = frontier.Dequeue();
                set.Add(cur);
                foreach (uint nb in plan.Neighbours(cur))
                {
                    if (!galaxy.IsFrontier(nb)) continue;
                    if (attempt == 0 && plan.Node(nb).Band < GraveyardMinBand) continue;
                    if (seen.Add(nb)) frontier.Enqueue(nb);
                }
            }
            if (set.Count >= target) break;
        }
        return set;
    }
}
