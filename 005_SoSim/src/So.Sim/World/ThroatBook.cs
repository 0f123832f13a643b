using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using So.Sim.Survey;

namespace So.Sim.World;

/// <summary>
/// The throats, made by derivation from the galaxy plan and a salt: which
/// anchors are stable, wandering or outlets, when each one opens and closes,
/// and where its far end lies in every cycle.
/// </summary>
public sealed class ThroatBook
{
    public const int Wandering = 36;
    public const int NaturalStable = 4;
    public const int OrdinaryBand = 60;
    public const int OutletBandLo = 15;
    public const int OutletBandHi = 20;
    public const int SpacingJumps = 30;
    public const int Destinations = 15;
    public const int PlayerStableCap = 6;

    /// <summary>
    /// The closing tick of a fixed throat. Of tells a cached fixed throat from a moving one by
    /// comparing Closes with this value.
    /// </summary>
    public const long Forever = (1L << 61) - 1;

    /// <summary>
    /// Ticks per minute. PeriodTicks is 122 × 1800 = 219,600 ticks.
    /// </summary>
    private static readonly long Minute = 1800;
    public static readonly long PeriodTicks = 122 * Minute;
    public static readonly long JitterTicks = 10 * Minute;
    public static readonly long ShiftTicks = 2 * Minute;
    public static readonly long StayMinTicks = 100 * Minute;
    public static readonly long StayMaxTicks = 140 * Minute;
    public static readonly long WarnTicks = 10 * Minute;

    /// <summary>
    /// Each mark keys one separate derived stream, so draws for anchors, stability, points, clocks
    /// and outlets never share a key under the same seed.
    /// </summary>
    private const ulong AnchorMark = 6289348684014964562UL;
    private const ulong AgainstMark = 6289348653916704339UL;
    private const ulong StableMark = 6289368500960119877UL;
    private const ulong NearMark = 6289362938978520404UL;
    private const ulong FarMark = 6289354125989989956UL;
    private const ulong PointMark = 6289365181085406241UL;
    private const ulong ClockMark = 6289350874649283361UL;
    private const ulong OutletMark = 6289364107527996756UL;
    private const ulong OrderMark = 6289364094374203937UL;

    /// <summary>
    /// Data that depends only on the plan is built once per plan instance and is dropped together
    /// with the plan.
    /// </summary>
    private static readonly ConditionalWeakTable<GalaxyPlan, Public> PublicCache = new();

    /// <summary>Radius, in jumps before scaling, of the area drawn by <see cref="Area"/>.</summary>
    public const int AreaJumps = 25;

    private readonly Galaxy _galaxy;
    private readonly GalaxyPlan _plan;
    private readonly ulong _salt;
    private readonly Public _pub;
    private readonly uint[][] _outlets;
    private readonly long[] _phase;

    /// <summary>Lines the player has held, with the cycle each was held at.</summary>
    private readonly Dictionary<int, long> _locked = new();
    /// <summary>
    /// Keyed by connected component, so every anchor in one component shares a single table.
    /// </summary>
    private readonly Dictionary<int, (uint[] Items, double[] Cumulative)> _tables = new();
    private readonly object _gate = new();

    /// <summary>The open places last built, one slot for even cycles and one
    /// for odd ones.</summary>
    private readonly Throat[] _slot0, _slot1;

    public static ulong DevSalt => HiddenLaneBook.DevSalt;

    /// <summary>A count scaled from a 100,000-system galaxy to this plan's size.</summary>
    public static double L(GalaxyPlan plan, double x) => x * Math.Sqrt(plan.AskedSystems / 100000d);

    public static IReadOnlyList<ThroatAnchor> Anchors(GalaxyPlan plan) => Of(plan).Anchors;

    /// <summary>Names a mouth by the system it stands in.</summary>
    public readonly record struct Key(uint System)
    {
        public static Key At(uint system) => new(system);
    }

    /// <summary>The countdown the laid plan gives the lines anchored at a key's system, or null
    /// where the plan lays none. A stable line's far end is an exit the plan fixes; a line that
    /// moves fixes none, so its far end counts down to the next shift.</summary>
    public static ThroatCountdown? Countdown(GalaxyPlan plan, Key key)
    {
        // Exits counts only the stable anchors here, so 0 means every line at this system moves.
        var here = Of(plan).Anchors.Where(a => a.System == key.System).ToArray();
        return here.Length == 0 ? null
            : new ThroatCountdown(here.Count(a => a.Kind == ThroatKind.Stable));
    }

    /// <summary>
    /// Danger 350 gives tier 3. Values below 0 or at 600 and above clamp to 0 and 6.
    /// </summary>
    public static int Tier(GalaxyPlan plan, uint id) => Math.Clamp(plan.Danger[(int)id] / 100, 0, 6);

    /// <summary>
    /// Tiers 0 and 1 weigh nothing, so TableOf never offers them as a far end.
    /// </summary>
    public static double DangerWeight(int tier) => tier switch
    {
        2 => 1,
        3 => 2,
        4 => 3,
        5 => 3,
        6 => 2,
        _ => 0,
    };

    public static double DepthWeight(GalaxyPlan plan, uint id)
        => 0.5 * RadialWeights.AncientAt(RadialWeights.Depth(plan, id), RadialWeights.OnWildArm(plan, id))
         + 0.5 * RadialWeights.RichAt(RadialWeights.Depth(plan, id));

    public static bool FarAllowed(GalaxyPlan plan, uint id) => id < (uint)plan.Count && Of(plan).Allowed[(int)id];

    public static int ComponentOf(GalaxyPlan plan, uint id)
        => id >= (uint)plan.Count ? -1 : Of(plan).Component[(int)id];

    private static Public Of(GalaxyPlan plan) => PublicCache.GetValue(plan, Build);

    /// <summary>Everything that depends on the plan alone: connected components,
    /// which systems may be a far end, their weights, and the anchors.</summary>
    private static Public Build(GalaxyPlan plan)
    {
        // Breadth-first labelling of connected components. Each system is queued at most once, so
        // a queue of n is enough, and it is reused below.
        int n = plan.Count;
        var comp = new int[n];
        Array.Fill(comp, -1);
        var queue = new int[n];
        int components = 0;
        for (int start = 0; start < n; start++)
        {
            if (comp[start] >= 0) continue;
            int head = 0, tail = 0;
            queue[tail++] = start;
            comp[start] = components;
            while (head < tail)
            {
                int cur = queue[head++];
                foreach (int next in plan.Neighbours(cur))
                {
                    if (comp[next] >= 0) continue;
                    comp[next] = components;
                    queue[tail++] = next;
                }
            }
            components++;
        }

        // The components that hold an origin's capital. Only these can hold anchors or far ends.
        var home = plan.Origins.Select(o => comp[(int)o.Capital]).ToHashSet();
        var depth = new double[n];
        var allowed = new bool[n];
        for (int i = 0; i < n; i++)
        {
            double w = DepthWeight(plan, (uint)i);
            // Where Against holds, the weight is inverted to favour the opposite depth: a weight
            // of 4 becomes 0.25.
            depth[i] = RadialWeights.Against(plan.Seed, AgainstMark, (uint)i) ? 1d / w : w;
            // A system may be a far end only in ring A, in a home component, with at least one
            // neighbour and danger of at least 100.
            allowed[i] = plan.Ring[i] == PlanRing.A && home.Contains(comp[i]) && plan.Degree(i) > 0 && plan.Danger[i] >= 100;
        }

        var anchors = new List<ThroatAnchor>();
        // There is always at least one stable anchor, and the wandering count comes on top of it.
        int stableCount = Math.Max(1, (int)Math.Round(L(plan, NaturalStable)));
        int count = (int)Math.Round(L(plan, Wandering)) + stableCount;
        int spacing = Math.Max(1, (int)Math.Round(L(plan, SpacingJumps)));

        // Weighted sampling without replacement: the largest log(u)/weight wins.
        var candidates = new List<(double Key, int Id)>();
        for (int i = 0; i < n; i++)
        {
            if (!allowed[i] || plan.Band[i] < OrdinaryBand) continue;
            // u is clamped away from zero so that Log stays finite. Every key is 0 or below, and a
            // larger weight pulls the key towards 0.
            double u = Math.Max(1e-12, Unit(SplitMix.Mix(plan.Seed ^ AnchorMark, (ulong)i, 0)));
            candidates.Add((Math.Log(u) / depth[i], i));
        }
        // Sorted by key, highest first, with the system id breaking ties so the order is
        // deterministic.
        candidates.Sort((x, y) => y.Key != x.Key ? y.Key.CompareTo(x.Key) : x.Id.CompareTo(y.Id));

        // Each chosen anchor claims everything within the spacing, in jumps.
        var marked = new bool[n];
        var hops = new int[n];
        var chosen = new List<int>();
        foreach (var (_, id) in candidates)
        {
            // Fewer than count anchors result if the candidates run out first.
            if (chosen.Count >= count) break;
            if (marked[id]) continue;
            chosen.Add(id);
            int head = 0, tail = 0;
            queue[tail++] = id;
            hops[id] = 0;
            marked[id] = true;
            while (head < tail)
            {
                int cur = queue[head++];
                // The claim stops at spacing - 1 hops. It also never passes through systems an
                // earlier anchor has already claimed.
                if (hops[cur] >= spacing - 1) continue;
                foreach (int next in plan.Neighbours(cur))
                {
                    if (marked[next]) continue;
                    marked[next] = true;
                    hops[next] = hops[cur] + 1;
                    queue[tail++] = next;
                }
            }
        }

        // Stability comes from a hash of each system, so it does not depend on the order in which
        // anchors were sampled.
        var stable = chosen
            .Select((id, k) => (Key: SplitMix.Mix(plan.Seed ^ StableMark, (ulong)id, 0), Index: k))
            .OrderBy(x => x.Key)
            .Take(stableCount)
            .Select(x => x.Index)
            .ToHashSet();
        // Line equals the index in Anchors, and later lookups index by line. Origin is -1 for
        // anything that is not an outlet.
        for (int k = 0; k < chosen.Count; k++)
            anchors.Add(new ThroatAnchor(k, (uint)chosen[k], stable.Contains(k) ? ThroatKind.Stable : ThroatKind.Wandering, -1));

        // One outlet per origin, in its ring C, at the band all origins can share.
        int[][] ringC = Enumerable.Range(0, plan.Origins.Length).Select(o =>
        {
            // Minor or major powers in the origin's own web come first. Failing those, any ring C
            // system of that web in a home component is used.
            var held = Enumerable.Range(0, n)
                .Where(i => plan.Ring[i] == PlanRing.C && home.Contains(comp[i]) && plan.Web[i] == o
                    && plan.Power[i] is PlanPower.Minor or PlanPower.Major)
                .ToArray();
            return held.Length == 0
                ? Enumerable.Range(0, n).Where(i => plan.Ring[i] == PlanRing.C && plan.Web[i] == o && home.Contains(comp[i])).ToArray()
                : held;
        }).ToArray();

        // These are the bands 0 to 20 in which every origin has a ring C system within one band.
        // An origin with no ring C system leaves none feasible, and the fallback is 17.
        var feasible = Enumerable.Range(0, 21)
            .Where(t => ringC.All(cs => cs.Any(i => Math.Abs(plan.Band[i] - t) <= 1)))
            .ToList();
        // Among feasible bands, keep those nearest to the outlet band.
        List<int> bands = feasible.Count <= 0
            ? [17]
            : feasible.Where(t => BandGap(t) == feasible.Min(BandGap)).ToList();
        int target = bands[(int)(SplitMix.Mix(plan.Seed ^ OutletMark, 1, 0) % (ulong)bands.Count)];

        for (int o = 0; o < plan.Origins.Length; o++)
        {
            // An origin with no ring C system gets no outlet, so outlets can number fewer than
            // origins.
            if (ringC[o].Length == 0) continue;
            int best = ringC[o].Min(i => Math.Abs(plan.Band[i] - target));
            int system = ringC[o]
                .Where(i => Math.Abs(plan.Band[i] - target) == best)
                .OrderBy(i => SplitMix.Mix(plan.Seed ^ OutletMark, (ulong)i, 0))
                .First();
            anchors.Add(new ThroatAnchor(anchors.Count, (uint)system, ThroatKind.Outlet, o));
        }

        return new Public(anchors.ToArray(), comp, allowed, depth);
    }

    /// <summary>
    /// Uses the top 53 bits, giving a value in [0, 1).
    /// </summary>
    private static double Unit(ulong x) => (x >> 11) * (1.0 / (1UL << 53));

    /// <summary>How far a band lies outside the outlet band.</summary>
    internal static int BandGap(int t)
        => t < OutletBandLo ? OutletBandLo - t : t <= OutletBandHi ? 0 : t - OutletBandHi;

    private ThroatBook(Galaxy galaxy, GalaxyPlan plan, ulong salt)
    {
        _galaxy = galaxy; _plan = plan; _salt = salt; _pub = Of(plan);
        int n = _pub.Anchors.Length;
        _slot0 = new Throat[n]; _slot1 = new Throat[n];
        _phase = new long[n];

        // All outlets share one epoch and are spaced a third of a period apart by origin: origin 1
        // sits 73,200 ticks later and origin 2 sits 146,400 ticks later.
        long outletEpoch = (long)(Unit(SplitMix.Mix(salt ^ ClockMark, 0xffff, 0)) * PeriodTicks);
        for (int i = 0; i < n; i++)
            _phase[i] = _pub.Anchors[i].Kind == ThroatKind.Outlet
                ? outletEpoch + _pub.Anchors[i].Origin * PeriodTicks / 3
                : (long)(Unit(SplitMix.Mix(salt ^ ClockMark, (ulong)i, 0)) * PeriodTicks);

        // Builds every anchor's table up front. TableOf caches them by component.
        foreach (var anch in _pub.Anchors) TableOf(anch.System);
        // Indexed by line. Lines that are not outlets hold an empty list.
        _outlets = _pub.Anchors.Select(a =>
            a.Kind == ThroatKind.Outlet ? OutletList(a) : [])
            .ToArray();
    }

    /// <summary>
    /// Returns null when the galaxy has no plan, despite the non-nullable type.
    /// </summary>
    public static ThroatBook Of(Galaxy galaxy, ulong salt)
        => galaxy.Plan is { } plan ? new ThroatBook(galaxy, plan, salt) : null!;

    public GalaxyPlan Plan => _plan;
    public IReadOnlyList<ThroatAnchor> Lines => _pub.Anchors;

    /// <summary>What the line is now. A held line reads as stable.</summary>
    public ThroatKind KindOf(int line) => line < 0 || line >= _pub.Anchors.Length ? ThroatKind.Wandering
        : _locked.ContainsKey(line) ? ThroatKind.Stable : _pub.Anchors[line].Kind;

    /// <summary>The line as it was made.</summary>
    public ThroatKind PlacedKindOf(int line) => _pub.Anchors[line].Kind;

    /// <returns>the systems an Outlet cycles through, stable order</returns>
    public IReadOnlyList<uint> OutletDestinations(int line)
        => line < 0 || line >= _outlets.Length ? [] : _outlets[line];

    // --- the weight --------------------------------------------------------

    (uint[] Items, double[] Cumulative) TableOf(uint anchor)
    {
        // The lock guards the shared cache when draws arrive concurrently. Only positive weights
        // are added, so Cumulative strictly increases.
        int c = _pub.Component[(int)anchor];
        lock (_tables)
        {
            if (_tables.TryGetValue(c, out var hit)) return hit;
            var items = new List<uint>();
            var cumulative = new List<double>();
            double total = 0;
            for (int i = 0; i < _plan.Count; i++)
            {
                if (!_pub.Allowed[i] || _pub.Component[i] != c) continue;
                double w = DangerWeight(Tier(_plan, (uint)i)) * _pub.Depth[i];
                if (w <= 0) continue;
                total += w;
                items.Add((uint)i);
                cumulative.Add(total);
            }
            return _tables[c] = (items.ToArray(), cumulative.ToArray());
        }
    }

    public int TableSize(int line) => TableOf(_pub.Anchors[line].System).Items.Length;

    /// <summary>One keyed draw against this anchor's table. A draw that lands
    /// on the anchor itself draws again, up to eight times.</summary>
    uint Draw(int line, long key)
    {
        uint anchorSystem = _pub.Anchors[line].System;
        var (items, cumulative) = TableOf(anchorSystem);
        // With nothing to draw, the far end is the anchor itself.
        if (items.Length == 0) return anchorSystem;

        // Keyed by salt, line and cycle, so the same cycle always yields the same far end.
        var rng = new SplitMix(SplitMix.Mix(_salt ^ FarMark, (ulong)line, (ulong)key));
        for (int step = 0; ; step++)
        {
            double roll = rng.NextDouble() * cumulative[^1];
            // A miss gives the complement of the first entry above the roll. The Min guards a roll
            // that rounds to the total.
            int idx = Array.BinarySearch(cumulative, roll);
            if (idx < 0) idx = ~idx;
            idx = Math.Min(idx, items.Length - 1);
            // That is nine draws at most. The ninth is returned even if it is the anchor.
            if (items[idx] != anchorSystem || step >= 8) return items[idx];
        }
    }

    // --- the cycle ---------------------------------------------------------

    static long FloorDiv(long a, long b) { var q = a / b; return a % b != 0 && (a < 0) != (b < 0) ? q - 1 : q; }

    /// <summary>The offset of cycle <paramref name="k"/>'s boundary at this
    /// line, within plus or minus <see cref="JitterTicks"/>.</summary>
    long Jitter(int line, long k)
        => (long)((Unit(SplitMix.Mix(_salt ^ ClockMark, (ulong)line + 256, (ulong)k)) * 2 - 1) * JitterTicks);
    /// <summary>When cycle <paramref name="k"/> resolves at this anchor.</summary>
    public long Boundary(int line, long k) => _phase[line] + k * PeriodTicks + Jitter(line, k);

    /// <summary>The cycle an anchor is in at a tick: floor of
    /// (tick - phase)/period nudged by the jitter at whichever end is wrong.</summary>
    public long StayAt(int line, long tick)
    {
        // The jitter of ±10 minutes is well under half of the 122-minute period, so a single step
        // in either direction corrects the estimate.
        long k = FloorDiv(tick - _phase[line], PeriodTicks);
        if (tick < Boundary(line, k)) k--;
        else if (tick >= Boundary(line, k + 1)) k++;
        return k;
    }

    /// <summary>Permanent for the hold: a stable line, or one the player holds.</summary>
    public bool Fixed(int line) => _pub.Anchors[line].Kind == ThroatKind.Stable || _locked.ContainsKey(line);

    /// <summary>Where the other end is during cycle <paramref name="k"/>. A
    /// stable line always leads to the same system; a held line stays at the
    /// cycle it was held at.</summary>
    public uint FarOf(int line, long k)
    {
        if (line < 0 || line >= _pub.Anchors.Length) return 0;
        if (_pub.Anchors[line].Kind == ThroatKind.Stable) return Draw(line, 0);
        // Cycles after the held one freeze at it. Earlier cycles keep their own far ends.
        if (_locked.TryGetValue(line, out long at) && k > at) k = at;
        return FarAt(line, k);
    }

    uint FarAt(int line, long k)
    {
        var a = _pub.Anchors[line];
        if (a.Kind == ThroatKind.Stable) return Draw(line, 0);
        if (a.Kind == ThroatKind.Outlet)
        {
            var list = _outlets[line];
            if (list.Length == 0) return a.System;
            // Cycles form rounds as long as the list, and each round is a fresh permutation, so
            // every destination comes once per round. With 15 entries, k = 31 is round 2, slot 1,
            // and k = -1 is round -1, slot 14.
            long origin = FloorDiv(k, list.Length);
            return list[Order(line, origin, list.Length)[(int)(k - origin * list.Length)]];
        }
        return Draw(line, k);
    }

    /// <summary>A Fisher-Yates permutation of <paramref name="count"/> items,
    /// keyed by the salt, the line and the cycle.</summary>
    public int[] Order(int line, long cycle, int count)
    {
        var order = Enumerable.Range(0, count).ToArray();
        var rng = new SplitMix(SplitMix.Mix(_salt ^ OrderMark, (ulong)line, (ulong)cycle));
        for (int i = count - 1; i > 0; i--)
        {
            int j = (int)(rng.Next() % (ulong)(i + 1));
            (order[i], order[j]) = (order[j], order[i]);
        }
        return order;
    }

    // --- the mouth ---------------------------------------------------------

    /// <summary>The near end, in the anchor system, identical for every cycle
    /// of the line.</summary>
    public static Vec2 NearMouth(Galaxy galaxy, ThroatAnchor a)
    {
        var star = galaxy.Find(a.System);
        // Keyed by the plan seed rather than the salt, so the near mouth is the same under every
        // salt.
        return star is null ? Vec2.Zero
            : SpaceFields.ClearPoint(star, 1500, SplitMix.Mix(galaxy.Plan.Seed ^ NearMark, (ulong)a.Line, 0));
    }

    /// <summary>The open place at cycle <paramref name="k"/>, cached by the
    /// parity of the cycle.</summary>
    public Throat Of(int line, long k)
    {
        if (line < 0 || line >= _pub.Anchors.Length) return null!;
        // A stable line has only cycle 0.
        if (_pub.Anchors[line].Kind == ThroatKind.Stable) k = 0;
        bool held = _locked.TryGetValue(line, out long at);
        if (held && k > at) k = at;
        // A held line is fixed only at its held cycle. Its earlier cycles still close.
        bool isFixed = _pub.Anchors[line].Kind == ThroatKind.Stable || (held && k == at);

        var slot = (k & 1) == 0 ? _slot0 : _slot1;
        var cached = slot[line];
        // A hit needs the same cycle and the same fixedness, so an entry built before a hold is
        // not reused as fixed.
        if (cached is not null && cached.Cycle == k && isFixed == (cached.Closes == Forever)) return cached;

        var anchor = _pub.Anchors[line];
        uint far = FarAt(line, k);
        var near = NearMouth(_galaxy, anchor);
        var star = _galaxy.Find(far);
        var point = star is null ? Vec2.Zero
            : SpaceFields.ClearPoint(star, 1500, SplitMix.Mix(_salt ^ PointMark, (ulong)line, (ulong)k));

        // A stable line opens at 0. Every other line opens ShiftTicks after its boundary, so for
        // the first 3,600 ticks of a moving cycle Current returns null.
        var t = isFixed
            ? new Throat(line, k, anchor.System, near, far, point,
                anchor.Kind == ThroatKind.Stable ? 0 : Boundary(line, k) + ShiftTicks, Forever)
            : new Throat(line, k, anchor.System, near, far, point,
                Boundary(line, k) + ShiftTicks, Boundary(line, k + 1));
        slot[line] = t;
        return t;
    }

    /// <summary>The open place at a tick, or null while it is shifting — which
    /// is its normal reading between cycles, not an error.</summary>
    public Throat Current(int line, long tick) => Fixed(line)
        ? (_locked.TryGetValue(line, out var at) ? Of(line, at) : Of(line, 0))
        : Of(line, StayAt(line, tick)) is { } t && t.OpenAt(tick) ? t : null!;

    /// <summary>Every anchor open at a tick.</summary>
    public IEnumerable<Throat> Open(long tick)
    {
        for (int i = 0; i < _pub.Anchors.Length; i++)
            if (Current(i, tick) is { } t) yield return t;
    }

    /// <summary>The open place with a mouth in <paramref name="system"/> at a
    /// tick, or null.</summary>
    public Throat In(uint system, long tick)
    {
        for (int line = 0; line < _pub.Anchors.Length; line++)
        {
            if (_pub.Anchors[line].System != system)
            {
                // A cheap far-end test comes first, so throats are built only for lines that could
                // reach this system.
                long k = Fixed(line) ? (_locked.TryGetValue(line, out long at) ? at : 0) : StayAt(line, tick);
                if (FarOf(line, k) != system) continue;
            }
            if (Current(line, tick) is { } t && t.MouthIn(system).HasValue) return t;
        }
        return null!;
    }

    /// <summary>The held lines, with the cycle each was held at.</summary>
    public IReadOnlyDictionary<int, long> Locked => _locked;

    /// <summary>Holds a wandering line at cycle <paramref name="k"/> for this hold.</summary>
    public bool Lock(int line, long k)
    {
        lock (_gate)
        {
            // Only wandering lines can be held. A second hold fails and keeps the first cycle.
            if (line < 0 || line >= _pub.Anchors.Length || _pub.Anchors[line].Kind != ThroatKind.Wandering) return false;
            if (!_locked.TryAdd(line, k)) return false;
            // Drops the cached moving throats so that they are rebuilt as fixed.
            _slot0[line] = _slot1[line] = null!;
            return true;
        }
    }

    // --- the outlets -------------------------------------------------------

    /// <summary>The fifteen destinations of an outlet. Each pick tries its
    /// filters left to right and takes the first that leaves any system.</summary>
    private uint[] OutletList(ThroatAnchor a)
    {
        int c = _pub.Component[(int)a.System];
        var taken = new HashSet<uint> { a.System };
        var list = new List<uint>();
        // One generator feeds every pick in sequence, so reordering or adding a pick shifts all
        // the later draws.
        var rng = new SplitMix(SplitMix.Mix(_salt ^ OutletMark, (ulong)a.Line, 0));

        // Which origin's outlet is steered onto the wild arm.
        int wildOutlet = (int)(SplitMix.Mix(_salt ^ OutletMark, 0x57_49_4C_44, 0) % 3); // WILD

        double depth(int i) => _plan.RimDepth(i) / 1000.0;
        bool pool(int i) => _pub.Allowed[i] && _pub.Component[i] == c && !taken.Contains((uint)i);

        // A weighted draw from the first filter that leaves any candidate.
        void Pick(Func<double, double> weight, params Func<int, bool>[] filters)
        {
            // A pick that finds no candidate under any filter adds nothing. The picks below total
            // 15, and the list can be shorter.
            foreach (var wide in filters)
            {
                double total = 0;
                var items = new List<(int I, double W)>();
                for (int i = 0; i < _plan.Count; i++)
                {
                    if (!pool(i) || !wide(i)) continue;
                    total += weight(_pub.Depth[i]);
                    items.Add((i, total));
                }
                if (items.Count == 0) continue;
                double roll = rng.NextDouble() * total;
                // Items hold running totals, so the first one reaching the roll is the weighted
                // choice.
                int chosen = items.First(p => p.W >= roll).I;
                taken.Add((uint)chosen);
                list.Add((uint)chosen);
                return;
            }
        }

        Func<int, bool> tier(int t) => i => Tier(_plan, (uint)i) == t;
        Func<int, bool> tierOrWorse(int t) => i => Tier(_plan, (uint)i) >= t;
        Func<double, double> own = w => w;

        // Two tier 2 in the origin's own web and ordinary bands.
        for (int n = 0; n < 2; n++)
            Pick(own,
                i => tier(2)(i) && _plan.Band[i] >= OrdinaryBand && _plan.Band[i] <= 120 && _plan.Web[i] == a.Origin,
                tier(2), tierOrWorse(3));

        // Three tier 3, three tier 4.
        for (int n = 0; n < 3; n++)
            Pick(own, tier(3), tierOrWorse(4), tierOrWorse(2));
        for (int n = 0; n < 3; n++)
            Pick(own, tier(4), tierOrWorse(5), tierOrWorse(2));

        // Three tier 5, the first one deep in the rim.
        Pick(own, i => tier(5)(i) && depth(i) >= 0.85, tier(5), tierOrWorse(5), tierOrWorse(2));
        for (int n = 0; n < 2; n++)
            Pick(own, tier(5), tierOrWorse(6), tierOrWorse(2));

        // Two tier 6, the first one near the core.
        Pick(own, i => tier(6)(i) && depth(i) <= 0.2, tier(6), tierOrWorse(5), tierOrWorse(2));
        Pick(own, tier(6), tierOrWorse(5), tierOrWorse(2));

        int wild = _plan.WildArm;

        // One far out on the rim, on the wild arm for the chosen origin.
        Pick(_ => 1,
            i => depth(i) >= 0.9 && (a.Origin != wildOutlet || wild < 0 || _plan.Arm[i] == wild),
            i => depth(i) >= 0.9,
            i => depth(i) >= 0.8,
            _ => true);

        // One close to the core.
        Pick(_ => 1,
            i => depth(i) <= 0.25,
            i => depth(i) <= 0.35,
            _ => true);

        return list.ToArray();
    }

    /// <summary>A point drawn uniformly within 0.6 of the area radius around the
    /// far system, in ly, together with that radius.</summary>
    public static (double X, double Y, double Distance) Area(GalaxyPlan plan, uint far, ulong seed)
    {
        // At 100,000 systems L is 25, so r is 25 jump lengths, divided by 1000.
        double r = L(plan, AreaJumps) * plan.JumpLength / 1000;
        var rng = new SplitMix(seed);
        double angle = rng.NextDouble() * 2 * Math.PI;
        // The square root of a uniform value spreads points evenly over the disc instead of
        // bunching them at the centre.
        double dist = Math.Sqrt(rng.NextDouble()) * 0.6 * r;
        return (plan.X[(int)far] / 1000 + Math.Cos(angle) * dist,
                plan.Y[(int)far] / 1000 + Math.Sin(angle) * dist, r);
    }

    // --- diagnostics -------------------------------------------------------

    /// <summary>A digest of the anchors, the outlet lists and the far ends of
    /// the fixed lines.</summary>
    public ulong Hash()
    {
        // FNV-1a over each value's eight bytes, lowest byte first.
        ulong h = 1469598103934665603UL;
        void Add(ulong v)
        {
            for (int i = 0; i < 8; i++) { h ^= (byte)(v >> (8 * i)); h *= 1099511628211UL; }
        }
        foreach (var a in _pub.Anchors) { Add((ulong)a.Line); Add(a.System); Add((byte)a.Kind); Add((ulong)a.Origin); }
        foreach (var list in _outlets) foreach (var s in list) Add(s);
        for (int line = 0; line < _pub.Anchors.Length; line++) if (Fixed(line)) Add(FarOf(line, 0));
        return h;
    }

    private sealed class Public
    {
        public readonly ThroatAnchor[] Anchors;
        public readonly int[] Component;
        public readonly bool[] Allowed;
        public readonly double[] Depth;

        public Public(ThroatAnchor[] anchors, int[] component, bool[] allowed, double[] depth)
        {
            Anchors = anchors;
            Component = component;
            Allowed = allowed;
            Depth = depth;
        }
    }
}
