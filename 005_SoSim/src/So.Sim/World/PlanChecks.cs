using So.Catalog;

namespace So.Sim.World;

/// <summary>
/// The build's checks on a galaxy plan. The checks that need the history
/// are listed in <see cref="WaitForHistory"/>.
/// </summary>
public static class PlanChecks
{
    public const double FuelGapTolerance = 0.2;
    public const int WaystationJumps = 60;

    public sealed record Result(string Check, bool Pass, string Detail);

    public static IReadOnlyList<Result> Run(GalaxyPlan plan, IReadOnlyList<uint> sinkholes)
    {
        var r = new List<Result>();
        // The length scale is the square root of the asked count over 100,000, so jump thresholds
        // grow with the map's linear size. For example, 400,000 asked systems gives 2.0, and
        // Band(1000) becomes 2,000.
        double l = Math.Sqrt(plan.AskedSystems / 100_000.0);
        // The result is never below 1, so a very small plan still gets positive thresholds.
        int Band(int jumps) => Math.Max(1, (int)Math.Round(jumps * l));

        // --- 1 Distance: BFS from each origin's capital; thresholds scale
        // with length.
        int[] capitals = plan.Origins.Select(o => (int)o.Capital).ToArray();
        var dist = new List<string>();
        bool d1 = true;
        for (int i = 0; i < capitals.Length; i++)
        {
            int[] bfs = plan.Bfs(new[] { capitals[i] });
            for (int j = i + 1; j < capitals.Length; j++)
            {
                int dd = bfs[capitals[j]];
                d1 &= dd >= Band(1000) && dd <= Band(1800);
                dist.Add($"{i}-{j}: {dd}");
            }
        }
        r.Add(new Result($"1 Distance (origin pairs {Band(1000):N0}-{Band(1800):N0} jumps)",
                         d1, string.Join(", ", dist)));

        // --- 8 Sinkholes: one between 20 and 40 jumps of every origin.
        bool d8 = sinkholes.Count == plan.Origins.Length
            && sinkholes.All(s => plan.Band[(int)s] >= 20 && plan.Band[(int)s] <= 40);
        r.Add(new Result("8 Teaching sinkhole per origin", d8,
            $"{sinkholes.Count} of {plan.Origins.Length}: "
            + string.Join(", ", sinkholes.Select(s => $"{s} (band {plan.Band[(int)s]})"))));

        // These are the 20/40/80/200-jump cuts after scaling. Index 3 is the "deep" row below.
        int[] cuts = { Band(20), Band(40), Band(80), Band(200) };
        var within = new int[plan.Origins.Length][];
        for (int i = 0; i < plan.Origins.Length; i++) within[i] = new int[cuts.Length];
        for (int q = 0; q < plan.Count; q++)
            if (!plan.IsCore(q))
            {
                byte w = plan.Web[q];
                for (int c = 0; c < cuts.Length; c++)
                    if (plan.Band[q] <= cuts[c]) within[w][c]++;
            }

        // --- 14 Origin parity: systems within the jump cuts (+-15%) and the
        // band histogram (+-10%), per origin.
        var edges = new[] { (1, Band(6)), (Band(6) + 1, Band(14)), (Band(14) + 1, Band(WaystationJumps)), (Band(WaystationJumps) + 1, Band(250)) };
        var hist = edges.Select(e =>
        {
            var row = new int[plan.Origins.Length];
            for (int q = 0; q < plan.Count; q++)
                if (!plan.IsCore(q) && plan.Band[q] >= e.Item1 && plan.Band[q] <= e.Item2) row[plan.Web[q]]++;
            return row;
        }).ToArray();
        foreach (var (which, label) in new[] { (new[] { 0, 1, 2 }, "near rows"), (new[] { 3 }, "deep rows, reported (web size)") })
        {
            r.Add(new Result($"14 Origin parity {label}, systems within {string.Join("/", which.Select(c => cuts[c]))} jumps (+-15%)",
                which.All(c => EvenessIndex(within.Select(x => x[c]).ToArray()) <= 0.15),
                string.Join("; ", which.Select(c => $"within {cuts[c]}: " + string.Join("/", within.Select(x => x[c])) + $" (worst {EvenessIndex(within.Select(x => x[c]).ToArray()) * 100:0.#}%)"))));
            r.Add(new Result($"14 Origin parity {label}, band histogram d {string.Join("/", which.Select(c => $"{edges[c].Item1}-{edges[c].Item2}"))} (+-10%)",
                which.All(c => EvenessIndex(hist[c]) <= 0.1),
                string.Join("; ", which.Select(c => $"d {edges[c].Item1}-{edges[c].Item2}: " + string.Join("/", hist[c]) + $" ({EvenessIndex(hist[c]) * 100:0.#}%)"))));
        }

        // --- 3 Isolated starts: Ring B exits per origin, and the systems
        // near each start.
        var exits = new int[plan.Origins.Length];
        var near = new int[plan.Origins.Length];
        for (int q = 0; q < plan.Count; q++)
        {
            byte w = plan.Web[q];
            // Systems whose web index is not an origin are left out of both counters.
            if (w >= exits.Length) continue;
            if (plan.Ring[q] == PlanRing.B)
                foreach (int n in plan.Neighbours(q))
                {
                    PlanRing ring = plan.Ring[n];
                    // A Ring B system's neighbour counts as an exit when its ring is Ring C or has
                    // the zero value. Each such lane is counted once per Ring B end.
                    if (ring == 0 || ring == PlanRing.C) exits[w]++;
                }
            if (!plan.IsCore(q) && plan.Band[q] <= Band(80)) near[w]++;
        }
        // The required count scales with the system count itself, not its square root: 3,000 at
        // 100,000 asked systems.
        int need80 = (int)Math.Round(3000 * plan.AskedSystems / 100_000.0);
        r.Add(new Result($"3 Isolated starts (Ring B exits at least 3; at least {need80:N0} systems within {Band(80)} jumps)",
            exits.All(e => e >= 3) && near.All(c => c >= need80),
            $"exits {string.Join(" / ", exits)}; within {Band(80)} jumps {string.Join(" / ", near)} (the arm width at the start has no counter: reported, not checked)"));

        // --- 13 Thumbnail carriers present and sized.
        r.Add(new Result("13 Jump-length and zone raster stored",
            plan.JumpLength > 0 && plan.RasterW > 0,
            $"jump-length {plan.JumpLength / 1000.0:0.###} ly, raster {plan.RasterW}x{plan.RasterH}"));

        // --- 2: distinct pins.
        r.Add(new Result("2 Pins distinct", plan.Pins.Select(p => p.System).Distinct().Count() == plan.Pins.Length,
            $"{plan.Pins.Length} pins"));

        return r;
    }

    /// <summary>The longest run of jumps along a path between systems that
    /// offer fuel, counting from the path's start and to its end.</summary>
    public static int LongestFuelGap(IReadOnlyList<int> path, Func<int, bool> fuel)
    {
        if (path.Count == 0) return 0;
        // The path's start counts as a fuel stop, so the first gap runs from index 0.
        int longest = 0, last = 0;
        for (int i = 1; i < path.Count; i++)
            if (fuel(path[i])) { longest = Math.Max(longest, i - last); last = i; }
        // The stretch after the last fuel stop to the path's end counts as a gap too. For a
        // 6-system path with fuel only at index 2, the gaps are 2 and 3, giving 3. A one-system
        // path gives 0.
        return Math.Max(longest, path.Count - 1 - last);
    }

    /// <summary>The shortest route from an origin's capital to the undertow
    /// pin; empty when there is no such pin or origin.</summary>
    public static List<int> UndertowRoute(GalaxyPlan plan, int origin)
    {
        uint? undertow = plan.Pin("the_undertow");
        if (undertow == null || origin < 0 || origin >= plan.Origins.Length) return new List<int>();
        return Route(plan, (int)plan.Origins[origin].Capital, (int)undertow.Value);
    }

    /// <summary>The BFS shortest path between two systems, both ends
    /// included; empty when the target cannot be reached.</summary>
    public static List<int> Route(GalaxyPlan plan, int from, int to)
    {
        var parent = new int[plan.Count];
        // -2 marks an unvisited system and -1 marks the start, which ends the walk back along
        // parents.
        Array.Fill(parent, -2);
        parent[from] = -1;
        var queue = new Queue<int>();
        queue.Enqueue(from);
        // The search stops as soon as the target has a parent, and the path found is a shortest
        // one. When from equals to, the route is just that one system.
        while (queue.Count > 0 && parent[to] == -2)
        {
            var at = queue.Dequeue();
            foreach (var w in plan.Neighbours(at))
                if (parent[w] == -2) { parent[w] = at; queue.Enqueue(w); }
        }
        if (parent[to] == -2) return new List<int>();
        var route = new List<int>();
        for (int at = to; at != -1; at = parent[at]) route.Add(at);
        route.Reverse();
        return route;
    }

    /// <summary>Waystations along each origin's route to the undertow: one
    /// every scaled WaystationJumps jumps, stepped back past core and unfit
    /// systems.</summary>
    public static HashSet<int> Waystations(GalaxyPlan plan, Func<int, bool> unfit)
    {
        double l = Math.Sqrt(plan.AskedSystems / 100_000.0);
        // The step is at least 2 jumps. At 100,000 asked systems it is 60.
        int w = Math.Max(2, (int)Math.Round(WaystationJumps * l));
        var points = new HashSet<int>();
        for (int index = 0; index < plan.Origins.Length; index++)
        {
            var route = UndertowRoute(plan, index);
            int b = 0;
            // A waystation is placed only while a full step remains before the route's last
            // system, so the undertow pin itself is never chosen.
            while (b + w < route.Count - 1)
            {
                int a2 = b + w, p = a2;
                while (p > b + 1 && (plan.IsCore(route[p]) || unfit(route[p]))) p--;
                points.Add(route[p]);
                b = p;
            }
        }
        return points;
    }

    /// <summary>How far the largest gap has drifted from the smallest, as a
    /// fraction of the largest.</summary>
    public static double FuelGapSpread(IReadOnlyList<int> gaps)
        => gaps.Count == 0 || gaps.Max() <= 0
            ? 0.0 : (double)(gaps.Max() - gaps.Min()) / gaps.Max();

    public static readonly string[] WaitForHistory =
    {
        "4 History matches the sky (needs the history's events)",
        "5 Census within 15% (needs the history's species and sites)",
        "6 Art budget (needs the species designs)",
        "7 Territory shares (needs the settled history)",
        "9 Materials: M2 lodes and M5 caches (placers read the history)",
        "11 Creative bar (needs the species)",
        "12 Names (naming caps are G3's)",
        "14 Origin parity: the elder, showcase and species parts (the band and size parts run here)",
        "16 Showcase peoples placed once (history)",
        "3 Mix 60/30/10 after promotion (promotion runs with the history)",
        "10 Layers: the 2,000-system L2 sample (needs the history)",
    };

    /// <summary>The worst cell's distance from the row mean, as a fraction of
    /// the mean (at least 1).</summary>
    internal static double EvenessIndex(IReadOnlyList<int> v)
    {
        double mean = v.Average();
        // Dividing by at least 1 keeps an all-zero row at 0 instead of dividing by zero. An empty
        // row throws in Average.
        return v.Max(x => Math.Abs(x - mean) / Math.Max(1, mean));
    }
}

public static class SolStamp
{
    /// <summary>The launch core's systems at map coordinates scaled by 1000,
    /// with its lanes.</summary>
    public static CoreStamp Of(Galaxy launchCore) => new(
        launchCore.Systems.Select(s => (int)Math.Round(s.MapPosition.X * 1000)).ToArray(),
        launchCore.Systems.Select(s => (int)Math.Round(s.MapPosition.Y * 1000)).ToArray(),
        launchCore.Lanes.Select(l => ((int)l.A, (int)l.B)).ToArray());
}
