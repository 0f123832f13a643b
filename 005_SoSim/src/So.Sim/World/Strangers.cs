namespace So.Sim.World;

/// <summary>
/// Things that pass through. Each line is a stream of candidate systems;
/// each cycle of a line rolls one visitor -- its system, its warning,
/// arrival and departure, and its chord across the disk -- as a pure
/// function of the galaxy's seed.
/// </summary>
public static class Strangers
{
    /// <summary>
    /// A cycle is 60 × 3600 × 60 = 12 960 000 ticks. Arrivals fall in its first 5 184 000.
    /// </summary>
    public static readonly long CycleTicks = 60L * 3600 * 60;
    public static readonly long ArrivalWindow = 24L * 3600 * 60;

    /// <summary>One in twenty carries a squadron.</summary>
    public const double CoreShare = 0.05;
    /// <summary>
    /// Both ends are inclusive: floor(20 + 41u) gives 20 to 60.
    /// </summary>
    public const int CoreMin = 20, CoreMax = 60;
    /// <summary>R16 beat B5: the core's repel is reach, not floodlight.</summary>
    public const double CoreReach = 500;
    public const double ComaRadius = 700;

    /// <summary>
    /// Mixed with the galaxy seed, so changing it moves every visitor in every world.
    /// </summary>
    private const ulong Salt = 6004514643631359314ul;

    /// <summary>
    /// One stream of visitors: the systems its cycles may pick from.
    /// </summary>
    private sealed record Line(int Index, uint[] Candidates);

    /// <summary>
    /// Each star is projected onto the chord, clamped to ±half, and the hit test uses glare radius
    /// + CoreReach. Stars at or inside the keep-out are ignored.
    /// </summary>
    private static bool PassHitsStar(StarSystem s, Vec2 n, Vec2 t, double d, double half)
    {
        var here = n * d;
        return s.Stars.Any(c => c.Centre.Length > s.StarKeepOut
            && (here + t * System.Math.Clamp((c.Centre - here).X * t.X + (c.Centre - here).Y * t.Y, -half, half)
                - c.Centre).Length < c.GlareRadius + CoreReach);
    }

    /// <summary>
    /// Keyed by seed, not galaxy id, so every save of one catalogue shares the lines.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<ulong, Line[]> LineCache = new();

    /// <summary>A world's disk rides the galaxy's SEED -- never Galaxy.Id,
    /// which is the save path (two saves of one catalogue must not see a
    /// different disk). One small list of catalogued systems, a pure
    /// function of that seed.</summary>
    private static Line[] Lines(Galaxy g)
        => LineCache.GetOrAdd(g.Seed, _ =>
        {
            var lines = new List<Line>();
            void Add(IEnumerable<uint> ids)
            {
                var all = ids.ToArray();
                // An empty group adds no line.
                if (all.Length == 0) return;
                // Systems tagged interstellar_visitor take the whole pool when any exist.
                var visited = all.Where(Visited).ToArray();
                var pool = visited.Length > 0 ? visited : all;
                // One line per 300 candidates, at least one. For example, 900 systems give 3
                // lines, each taking every third system of the pool.
                int n = System.Math.Max(1, (int)System.Math.Round(all.Length / 300.0));
                for (int k = 0; k < n; k++)
                {
                    int fk = k;
                    var slice = pool.Where((_, i) => i % n == fk).ToArray();
                    // When the pool is smaller than n, an empty slice falls back to the whole
                    // pool.
                    lines.Add(new Line(lines.Count, slice.Length > 0 ? slice : pool));
                }
            }
            bool Visited(uint id)
            {
                var s = g.Find(id);
                return s is not null && System.Linq.Enumerable.Contains(s.Phenomena, "interstellar_visitor");
            }
            // Every catalogued system is a candidate: empty space costs the
            // roll and resolves to nothing.
            Add(Enumerable.Range(0, g.WebCount).Select(i => (uint)i));
            // R12: the Origin clusters are catalogued too, each with its own
            // streams.
            foreach (var o in g.Origins) Add(o.Systems.Select(s => s.Id));
            return lines.ToArray();
        });

    public static int LineCount(Galaxy g) => Lines(g).Length;

    /// <summary>Which system and when: a pure function of
    /// (seed, line, cycle). Each cycle rolls its own arrival, its own
    /// system and its own vector within its arrival window.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(ulong, int, long), Stranger?> Cache = new();

    /// <summary>
    /// Null results are cached too, so an empty cycle is not rolled again.
    /// </summary>
    public static Stranger? Of(Galaxy g, int line, long cycle)
        => Cache.GetOrAdd((g.Seed, line, cycle), key =>
        {
            var all = Lines(g);
            // A line out of range or a negative cycle yields no visitor.
            if (key.Item2 < 0 || key.Item2 >= all.Length || key.Item3 < 0) return null;
            var l = all[key.Item2];
            var r = new SplitMix(SplitMix.Mix(g.Seed ^ Salt, (ulong)key.Item2, (ulong)key.Item3));
            // The draw order is fixed: candidate, arrival, warning, departure, distance, bearing,
            // side, core, seed. Reordering changes every visitor.
            uint id = l.Candidates[(int)(r.Next() % (ulong)l.Candidates.Length)];
            var sys = g.Find(id);
            if (sys is null) return null;
            // Arrival lands in [cycle × CycleTicks, + ArrivalWindow). The warning comes 108
            // 000–324 000 ticks before it, and departure 648 000–5 184 000 ticks after.
            long arrives = key.Item3 * CycleTicks + (long)(r.NextDouble() * ArrivalWindow);
            // R16 (NDD): the visitor is warned ahead of its arrival and
            // leaves well after it.
            long warnAt = arrives - 108000 - (long)(r.NextDouble() * 2 * 108000),
                 leaves = arrives + 108000 * 6 + (long)(r.NextDouble() * 42 * 108000);
            // The rim sits at 97 % of the sector.
            double rim = sys.SectorRadius * 0.97;
            // near never exceeds half the rim.
            double near = System.Math.Min(rim * 0.5, sys.StarKeepOut + 4000);
            // far is drawn from [near, max(near, 0.55 × rim)].
            double far = near + (System.Math.Max(near, rim * 0.55) - near) * r.NextDouble();
            int bearing = r.NextAngle();
            var n = new Vec2(FixedAngle.Cos(bearing), FixedAngle.Sin(bearing));
            int side = (r.Next() & 1) == 0 ? 1 : -1;
            // t is n turned a quarter-turn. side picks which way the chord runs.
            var t = new Vec2(-n.Y, n.X) * side;
            // A chord whose glare catches no catalogued star: the body drawn
            // on the way must be a star that is THERE.
            double h = System.Math.Sqrt(System.Math.Max(0, rim * rim - far * far));
            // Keep the bearing, turn the chord: visitors arrive in a wedge,
            // not only the three ways the keep-out leaves unburned. Star
            // avoidance is FAR systems only -- a near system's resident star
            // IS inside its keep-out, and a visitor there has a star to pass.
            if (StrangeStars.FarOf(sys) is not null)
                for (int tries = 0; tries < 12 && PassHitsStar(sys, n, t, far, h); tries++)
                {
                    // Up to 12 turns by a fixed step. If every try still hits a star, the last
                    // bearing is kept.
                    bearing = FixedAngle.Normalize(bearing + 5461);
                    n = new Vec2(FixedAngle.Cos(bearing), FixedAngle.Sin(bearing));
                    t = new Vec2(-n.Y, n.X) * side;
                }
            double core = r.NextDouble() < CoreShare
                ? System.Math.Floor(CoreMin + (CoreMax - CoreMin + 1) * r.NextDouble())
                : 0;
            // A seed for everything the visitor is made of: body, tumble,
            // name -- one draw, so they cannot drift apart and never
            // touch the ledger.
            var seed = (uint)(r.Next() & 0xFFFFFFFFul);
            // Both ends lie on the rim circle. For example, rim 10 000 and far 6000 give h = 8000.
            return new Stranger(key.Item2, key.Item3, id, warnAt, arrives, leaves,
                n * far - t * h, n * far + t * h, core, seed);
        });

    /// <summary>Every visitor in presence or in warning anywhere in the
    /// galaxy -- O(lines x 3 cycles), no web geometry: the log walks
    /// this, not every system.</summary>
    public static IEnumerable<Stranger> Around(Galaxy g, long orbitTick)
    {
        // A visitor lasts at most 5 184 000 + 5 184 000 ticks from its cycle's start, less than
        // one cycle. So the previous, current and next cycles cover every warning and presence.
        long cycle = System.Math.Max(0, orbitTick / CycleTicks);
        for (int line = 0; line < LineCount(g); line++)
            for (long c = System.Math.Max(0, cycle - 1); c <= cycle + 1; c++)
                if (Of(g, line, c) is { } v && orbitTick >= v.WarnAt && orbitTick < v.Leaves)
                    yield return v;
    }

    /// <summary>The visitor inside a system's disk right now, if any.</summary>
    public static Stranger? In(Galaxy g, uint system, long orbitTick)
        => Around(g, orbitTick)
            .Where(v => v.System == system && v.PresentAt(orbitTick))
            .FirstOrDefault();
}
