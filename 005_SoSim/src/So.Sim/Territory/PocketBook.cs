namespace So.Sim.Territory;

using So.Sim.World;

/// <summary>
/// <para>
/// Small clusters of open-space systems ("pockets") that are cut off from the rest of their
/// web behind a single gate.
/// </para>
/// <para>
/// A pocket's members keep only the links inside their own pocket, and the outside systems
/// next to a pocket lose their links into it (<see cref="Seal"/>, the sealed view).
/// </para>
/// <para>
/// Determinism: built once over the galaxy's open space, ordered by a seeded draw.
/// </para>
/// </summary>
public sealed class PocketBook
{
    /// <summary>Domain salt for this pass's draws.</summary>
    private const ulong Salt = 0x504F_434B_4554_5321UL;

    public static readonly PocketBook None = new(
        [],
        new Dictionary<uint, uint[]>(),
        new Dictionary<uint, int>());

    private readonly Dictionary<uint, uint[]> _cut;
    private readonly Dictionary<uint, int> _pocketOf;

    private PocketBook(
        IReadOnlyList<Pocket> pockets,
        Dictionary<uint, uint[]> cut,
        Dictionary<uint, int> pocketOf)
    {
        Pockets = pockets;
        _cut = cut;
        _pocketOf = pocketOf;
    }

    public IReadOnlyList<Pocket> Pockets { get; }

    public bool Contains(uint system)
        => _pocketOf.ContainsKey(system);

    public Pocket? Of(uint system)
        => _pocketOf.TryGetValue(system, out int i) ? Pockets[i] : null;

    /// <summary>
    /// The pocket behind a <see cref="PocketGates"/> gate — its identity IS its gate, so this
    /// is the reverse lookup the rest of the catalog needs.
    /// </summary>
    public Pocket? ByGate(uint gateId)
    {
        if (!PocketGates.IsPocketId(gateId))
        {
            return null;
        }

        // A pocket's gate id is 0x2000_0000 plus its index in Pockets; an id past the last pocket
        // gives null instead of throwing.
        uint index = gateId - 0x2000_0000u;
        return index < (uint)Pockets.Count ? Pockets[(int)index] : null;
    }

    /// <summary>
    /// A link list as the rest of the codebase may see it: a system the pockets do not touch
    /// gets back the list it came with, any other its sealed list.
    /// </summary>
    public IReadOnlyList<uint> Seal(uint id, IReadOnlyList<uint> raw)
        => _cut.TryGetValue(id, out uint[]? links) ? links : raw;

    /// <summary>
    /// The nearest pocket (<=15 map jumps) in <paramref name="system"/>'s own
    /// web for a system that is not in one. A pure function of the catalog.
    /// </summary>
    public Pocket? InRange(Galaxy g, uint system)
    {
        GalaxyPlan? p = g.Plan;
        if (p is null || system >= p.Count || Pockets.Count == 0)
        {
            return null;
        }

        Pocket? best = null;
        int bestJumps = int.MaxValue;
        foreach (Pocket candidate in Pockets)
        {
            if (g.WebOf(candidate.Gate) != g.WebOf(system) || Contains(system))
            {
                continue;
            }

            GateLeg leg = GateLeg.Measure(p, (int)system, (int)candidate.Gate);
            // The strict comparison keeps the lowest-index pocket on a tie.
            if (leg.MapJumps <= 15 && leg.MapJumps < bestJumps)
            {
                best = candidate;
                bestJumps = leg.MapJumps;
            }
        }

        return best;
    }

    /// <summary>
    /// The whole pass, run once the galaxy and its spines are both in place.
    /// <paramref name="raw"/> is the unsealed companion list for <c>g</c>'s current links.
    /// </summary>
    public static PocketBook Place(
        Galaxy g,
        Func<uint, IReadOnlyList<uint>> raw)
    {
        GalaxyPlan? plan = g.Plan;
        if (plan is null)
        {
            return None;
        }

        int want = Wanted(plan.Count);
        if (want == 0)
        {
            return None;
        }

        var reserved = new HashSet<uint>();

        bool Eligible(uint s)
            => s < plan.Count
                && !reserved.Contains(s)
                && g.IsOpenSpace(s)
                && plan.Ring[(int)s] == PlanRing.Open
                && plan.Power[(int)s] is PlanPower.Passive or PlanPower.Independent
                && plan.Zone[(int)s] is
                    PlanZone.Spur or PlanZone.Fringe or PlanZone.Bridge;

        // ---- candidate seeds ------------------------------------------------------------
        // Webs under 3000 open systems get no pockets; larger ones share the wanted count
        // by their size. Seeds in wide open bands come first, then a seeded shuffle.
        Dictionary<int, int> eligibleWeb = g.OpenSpace
            .GroupBy(g.WebOf)
            .ToDictionary(x => x.Key, x => x.Count());
        // Keeps the division below defined when the galaxy has no open space.
        int totalEligible = Math.Max(1, eligibleWeb.Values.Sum());
        // Example: want 10 over 10 000 open systems; a 4 000-system web gets round(4.0) = 4, a 2
        // 000-system web 0. Caps may add up to more than want; the seed loop stops at want.
        Dictionary<int, int> seedsOf = eligibleWeb.ToDictionary(
            kv => kv.Key,
            kv => kv.Value < 3000
                ? 0
                : Math.Max(1, (int)Math.Round(want * (double)kv.Value / totalEligible)));

        // Seeds in bands wider than 250 come first; within each group the salted mix gives a fixed
        // order for a given galaxy seed.
        uint[] seeds = g.OpenSpace
            .Where(Eligible)
            .OrderByDescending(s => g.OpenBand(s) > 250 ? 1 : 0)
            .ThenBy(s => SplitMix.Mix(g.Seed ^ Salt, s, 0))
            .ToArray();

        var pockets = new List<Pocket>();
        var taken = new HashSet<uint>();
        var tookOf = new Dictionary<int, int>();
        foreach (uint start in seeds)
        {
            // Remaining per-web caps are ignored once the total is met.
            if (pockets.Count >= want)
            {
                break;
            }

            int web = g.WebOf(start);
            // Skip webs at their cap, taken systems, and seeds within 30 jumps of an earlier gate.
            if (!seedsOf.TryGetValue(web, out int cap)
                || tookOf.GetValueOrDefault(web) >= cap
                || taken.Contains(start)
                || pockets.Any(p => GateLeg.Measure(plan, (int)p.Gate, (int)start).MapJumps < 30))
            {
                continue;
            }

            // 1..3 eligible, untaken systems of the seed's web, grown outward from the seed.
            int size = 1 + (int)(SplitMix.Mix(g.Seed ^ Salt, start, 1) % 3);
            var cluster = new List<uint> { start };
            // The cluster can end smaller than size when its systems run out of eligible
            // neighbours.
            for (int i = 0; i < cluster.Count && cluster.Count < size; i++)
            {
                foreach (uint next in raw(cluster[i]))
                {
                    if (cluster.Count < size
                        && !cluster.Contains(next)
                        && !taken.Contains(next)
                        && Eligible(next)
                        && g.WebOf(next) == web)
                    {
                        cluster.Add(next);
                    }
                }
            }

            var set = cluster.ToHashSet();

            // The gate: among the links that leave the cluster, the one with the lowest
            // outer end that is an open system of the same web not taken by another pocket.
            List<(uint Inner, uint Outer)> exits = cluster
                .SelectMany(c => raw(c).Select(n => (Inner: c, Outer: n)))
                .Where(x => !set.Contains(x.Outer) && !taken.Contains(x.Outer))
                .ToList();
            // A skipped cluster leaves its systems untaken, so later seeds may still use them.
            if (exits.Count == 0)
            {
                continue;
            }

            (uint Inner, uint Outer)? outer = exits
                .Where(x =>
                    g.IsOpenSpace(x.Outer)
                    && g.WebOf(x.Outer) == web
                    && !taken.Contains(x.Outer))
                .OrderBy(x => x.Outer)
                .ThenBy(x => x.Inner)
                .Cast<(uint Inner, uint Outer)?>()
                .FirstOrDefault();
            if (outer is null)
            {
                continue;
            }

            // The outside systems the cluster touches: at most four, and they must still
            // reach each other without passing through the cluster.
            var touching = exits.Select(x => x.Outer).Distinct().ToList();
            // Touching counts every outer end, including ones outside open space or the web, so
            // those also count toward the limit of four.
            if (touching.Count > 4 || !StaysWhole(raw, set, taken, touching))
            {
                continue;
            }

            (uint Inner, uint Outer) gate = outer.Value;
            // Reserving the outer end makes it ineligible as a seed or member of a later pocket.
            reserved.Add(gate.Outer);

            // The half behind the gate, breadth-first for a stable order: the inner end
            // first, then the cluster systems reached from it.
            var half = new List<uint> { gate.Inner };
            // Only cluster systems reachable from the inner end over raw links enter the half.
            for (int i = 0; i < half.Count; i++)
            {
                foreach (uint next in raw(half[i]))
                {
                    if (set.Contains(next) && !half.Contains(next))
                    {
                        half.Add(next);
                    }
                }
            }

            int index = pockets.Count;
            // Systems is the half reversed, so the gate's inner end comes last and half[^1], the
            // last system reached, comes first.
            pockets.Add(new Pocket(
                index,
                web,
                half.AsEnumerable().Reverse().ToArray(),
                half[^1],
                gate.Inner,
                gate.Outer));
            // Taken systems are skipped by later seeds, clusters and exits, and block the
            // StaysWhole search.
            foreach (uint s in cluster)
            {
                taken.Add(s);
            }

            tookOf[web] = tookOf.GetValueOrDefault(web) + 1;
        }

        var pocketOf = new Dictionary<uint, int>();
        foreach (Pocket pocket in pockets)
        {
            foreach (uint s in pocket.Systems)
            {
                pocketOf[s] = pocket.Index;
            }
        }

        // The sealed links: a pocket member keeps only the links inside its own pocket, and
        // an outsider next to a pocket loses its links into it.
        var cut = new Dictionary<uint, uint[]>();
        foreach (Pocket p in pockets)
        {
            foreach (uint s in p.Systems)
            {
                // This also drops the link from the gate's inner end to its outer end.
                cut[s] = raw(s).Where(n => pocketOf.TryGetValue(n, out int pi) && pi == p.Index).ToArray();
                foreach (uint o in raw(s))
                {
                    // Links between members of different pockets are left to each member's own
                    // entry, which already drops them.
                    if (!pocketOf.ContainsKey(o))
                    {
                        // Starts from an earlier trimmed list when there is one, so an outsider
                        // next to several members, or several pockets, loses every such link, not
                        // just the last.
                        cut[o] = (cut.TryGetValue(o, out uint[]? done) ? done : raw(o))
                            .Where(n => n != s)
                            .ToArray();
                    }
                }
            }
        }

        return new PocketBook(pockets, cut, pocketOf);
    }

    /// <summary>
    /// pockets_per_100k = 12, clamped 8..15; slim maps (1k .. 20k systems) keep
    /// the structure deliberately light at max(1, round(n*12/100k)); below 1k, none.
    /// </summary>
    public static int Wanted(int systems)
        => systems < 20_000 && systems >= 1000
            ? Math.Max(1, (int)Math.Round(systems * 12.0 / 100_000.0))
            : systems >= 20_000 ? Math.Clamp((int)Math.Round(systems * 12.0 / 100_000.0), 8, 15) : 0;

    /// <summary>
    /// Whether the outside systems the cluster touches still all reach each other without
    /// passing through the cluster or an earlier pocket. The search is bounded at 60 000
    /// systems; past that the answer is no.
    /// </summary>
    private static bool StaysWhole(
        Func<uint, IReadOnlyList<uint>> raw,
        HashSet<uint> cluster,
        HashSet<uint> sealedBefore,
        List<uint> touching)
    {
        // With zero or one touching system there is nothing to keep connected.
        if (touching.Count <= 1)
        {
            return true;
        }

        var reached = new HashSet<uint> { touching[0] };
        var queue = new Queue<uint>();
        queue.Enqueue(touching[0]);
        var pending = touching.Skip(1).ToHashSet();
        // The search also ends once every pending system is reached, or the queue empties.
        while (queue.Count > 0 && pending.Count > 0 && reached.Count < 60_000)
        {
            uint s = queue.Dequeue();
            foreach (uint n in raw(s))
            {
                if (!cluster.Contains(n) && !sealedBefore.Contains(n) && reached.Add(n))
                {
                    pending.Remove(n);
                    queue.Enqueue(n);
                }
            }
        }

        return pending.Count == 0;
    }
}
