/*
 * Builds and replays a looping route of stops across star systems. Build picks stops from
 * open-space systems and history sites, orders them by angle around the origin and numbers them.
 * Each stop then owns a fixed slot of StayTicks at the system followed by LaneTicks in transit,
 * repeating every lap. At, Next and LastVisit map a tick to a slot by integer division, and
 * Dimming, YieldFactor and RemnantIn build on LastVisit for effects that outlast the stay. Nothing
 * changes after construction.
 */
using So.Catalog;
using So.Sim.History;

namespace So.Sim.World;

public sealed class TitanRoute
{
    const ulong Salt = 6073478211949450309UL;
    /// <summary>
    /// Stop indices per system; an array because Of accepts lists in which one system repeats.
    /// </summary>
    readonly Dictionary<uint, int[]> _bySystem;

    /// <summary>
    /// 648000 + 1944000 = 2592000 ticks per slot.
    /// </summary>
    public static long SlotTicks => StayTicks + LaneTicks;

    /// <summary>
    /// Zero for an empty route, so At and Next test Stops.Count before dividing by it.
    /// </summary>
    public long LapTicks => Stops.Count * SlotTicks;

    public long Start { get; }

    public IReadOnlyList<TitanStop> Stops { get; }

    public ulong Seed { get; }

    TitanRoute(IReadOnlyList<TitanStop> stops, ulong seed, long start)
    {
        Stops = stops;
        Seed = seed;
        Start = start;
        _bySystem = stops.GroupBy(s => s.System)
            .ToDictionary(g => g.Key, g => g.Select(s => s.Index).ToArray());
    }

    public TitanVisit? At(long orbitTick)
    {
        // Example with three stops and Start 0: LapTicks is 7776000, and tick 5184100 gives lap 0,
        // slot 2, begin 5184000.
        orbitTick -= Start;

        if (Stops.Count == 0 || orbitTick < 0)
            return null;

        var lap = orbitTick / LapTicks;
        var slot = (int)(orbitTick % LapTicks / SlotTicks);
        var begin = lap * LapTicks + slot * SlotTicks;

        // Ticks in the lane part of the slot (here 5832000 and later) belong to no stop.
        if (orbitTick >= begin + StayTicks)
            return null;

        return new TitanVisit(Stops[slot], Start + begin, Start + begin + StayTicks, lap);
    }

    /// <summary>Стоит ли он здесь сегодня.</summary>
    public TitanVisit? In(uint system, long orbitTick)
    {
        var v = At(orbitTick);

        return v is { Stop.System: var s } && s == system ? v : null;
    }

    /// <summary>Куда он пойдет дальше.</summary>
    public TitanVisit? Next(long orbitTick)
    {
        if (Stops.Count == 0)
            return null;

        // Rounds down to the current slot start and steps one slot ahead, even while the current
        // stay is still running; tick 100 gives t = 2592000, slot 1.
        var t = (Math.Max(0, orbitTick - Start) / SlotTicks + 1) * SlotTicks;
        var lap = t / LapTicks;
        var slot = (int)(t % LapTicks / SlotTicks);

        return new TitanVisit(Stops[slot], Start + t, Start + t + StayTicks, lap);
    }

    (long Arrives, long Lap)? LastVisit(TitanStop stop, long orbitTick)
    {
        orbitTick -= Start;
        // A stop first arrives at Index * SlotTicks and then once every LapTicks; before that it
        // has no visit.
        var first = stop.Index * SlotTicks;

        if (orbitTick < first)
            return null;

        var lap = (orbitTick - first) / LapTicks;

        return (Start + first + lap * LapTicks, lap);
    }

    public double Dimming(uint system, long orbitTick)
    {
        if (!_bySystem.TryGetValue(system, out var idxs))
            return 0;

        var max = 0.0;

        // A system can hold several stops, so the strongest dimming wins.
        foreach (var i in idxs)
        {
            var stop = Stops[i];

            if (stop.Kind != TitanStopKind.Feeding || LastVisit(stop, orbitTick) is not ({ } arrived, _))
                continue;

            var leaves = arrived + StayTicks;

            // Rises linearly to MaxDim over the stay, e.g. 0.2 halfway, then falls back to 0 over
            // HealTicks after leaving.
            max = Math.Max(
                max,
                orbitTick < leaves
                    ? MaxDim * (orbitTick - arrived) / StayTicks
                    : Math.Max(0, MaxDim * (1 - (double)(orbitTick - leaves) / HealTicks)));
        }

        return max;
    }

    /// <summary>
    /// At full dimming 0.4 the factor is 1 - 0.15 = 0.85; at 0.2 it is 0.925.
    /// </summary>
    public double YieldFactor(uint system, long orbitTick) => 1 - YieldCut * Dimming(system, orbitTick) / MaxDim;

    /// <summary>
    /// Depends only on seed, stop index and lap, so every query for one visit agrees.
    /// </summary>
    public bool LeavesRemnant(TitanStop stop, long lap) => SplitMix.Mix(Seed, (ulong)stop.Index, (ulong)lap) % RemnantOdds == 0;

    public TitanVisit? RemnantIn(uint system, long orbitTick)
    {
        if (!_bySystem.TryGetValue(system, out var idxs))
            return null;

        foreach (var i in idxs)
        {
            var stop = Stops[i];

            if (LastVisit(stop, orbitTick) is not ({ } arrived, { } lap))
                continue;

            // A remnant lasts from arrival until RemnantTicks after the stay ends; the first
            // matching stop in index order is returned.
            if (orbitTick < arrived + StayTicks + RemnantTicks && LeavesRemnant(stop, lap))
                return new TitanVisit(stop, arrived, arrived + StayTicks, lap);
        }

        return null;
    }

    public static (Vec2 Pos, Vec2 Tangent) PathIn(StarSystem sys, long orbitTick)
    {
        var r = WalkRadius(sys);
        var period = 648000.0;
        // A per-system phase in thousandths of a turn, plus one full turn per 648000 ticks; the
        // tangent is the position direction rotated a quarter turn.
        var angle = SplitMix.Mix(sys.Id, Salt, 0) % 1000 / 1000.0 * Math.Tau
                  + orbitTick % (long)period / period * Math.Tau;

        return (new Vec2(Math.Cos(angle) * r, Math.Sin(angle) * r),
            new Vec2(-Math.Sin(angle), Math.Cos(angle)));
    }

    /// <summary>
    /// The upper bound takes the max so it never falls below the lower one; sector 20000, keep-out
    /// 10000 gives 16000.
    /// </summary>
    public static double WalkRadius(StarSystem sys) => Math.Clamp(sys.SectorRadius * MaxDim,
        sys.StarKeepOut + 6000,
        Math.Max(sys.StarKeepOut + 6000, sys.SectorRadius * 0.8));

    public const int MinBand = 3;

    public const int MaxStops = 36;

    public const int PerKind = 12;

    public const double MaxDim = 0.4;

    public const double YieldCut = 0.15;

    public const int RemnantOdds = 200;

    public static readonly long HealTicks = 946_080_000, RemnantTicks = 7_776_000;

    public static readonly long LaneTicks = 1_944_000;

    public static readonly long StayTicks = 648_000;

    public static TitanRoute Of(IReadOnlyList<TitanStop> stops, ulong seed, long startAt = 0) =>
        new(stops, seed, startAt);

    /// <summary>
    /// With no stops At, In and Next return null and Dimming returns 0.
    /// </summary>
    public static readonly TitanRoute Empty = new([], 0, 0);

    public static TitanRoute Build(Galaxy g, HistoryRecord history, ulong salt)
    {
        var seed = SplitMix.Mix(salt ^ Salt, g.Seed, 0);
        var used = new HashSet<uint>();
        var picks = new List<(uint System, TitanStopKind Kind, int Anchor)>();

        void Add(IEnumerable<(uint System, int Anchor)> pool, TitanStopKind kind)
        {
            // Only open-space systems with band at least MinBand qualify.
            bool ok((uint System, int Anchor) p) => g.IsOpenSpace(p.System) && g.OpenBand(p.System) >= MinBand;

            // Seeded hash order shuffles candidates reproducibly; system id breaks ties.
            foreach (var (system, anchor) in pool.Where(ok).OrderBy(c => SplitMix.Mix(seed, c.System, (ulong)kind + 1))
                                              .ThenBy(c => c.System))
            {
                // Caps each kind at PerKind picks; skipped duplicates do not count.
                if (picks.Count(p => p.Kind == kind) >= PerKind)
                    return;

                // A system already taken by an earlier call is skipped, so Feeding, then DeadLane,
                // then Ruin get first claim.
                if (used.Add(system))
                    picks.Add((system, kind, anchor));
            }
        }

        bool cool(uint s) => g.StarOf(s) is StarClass.M or StarClass.K or StarClass.Giant;

        // Unlocated systems sort as if at the origin, angle 0.
        Vec2 pos(uint s) => g.Locate(s)?.Item2 ?? Vec2.Zero;

        Add(g.OpenSpace.Where(cool).Select(s => (s, -1)), TitanStopKind.Feeding);

        List<(uint System, int Anchor)> feeding = history.Sites
                .Where(p => p.Kind is SiteKind.Feeding or SiteKind.MutyPassage && p.System >= 0)
                .Select(p => ((uint)p.System, p.Id)).ToList();

        var bridge = g.Plan;

        // Plan indices serve directly as system ids.
        if (bridge is not null)
            feeding.AddRange(Enumerable.Range(0, bridge.Count)
                .Where(i => bridge.Zone[i] == PlanZone.Bridge)
                .Select(i => ((uint)i, -1)));

        Add(feeding, TitanStopKind.DeadLane);

        Add(history.Sites
            .Where((HistorySite p) => p.Kind is SiteKind.Ruin or SiteKind.Maze && p.System >= 0)
            .Select(p => ((uint)p.System, p.Id)), TitanStopKind.Ruin);

        // Sorting by polar angle makes consecutive stops sweep around the origin; indices are
        // reassigned in that order. Three kinds of twelve cannot exceed MaxStops.
        return new TitanRoute(picks
            .OrderBy(p => Math.Atan2(pos(p.System).Y, pos(p.System).X))
            .ThenBy(p => p.System).Take(MaxStops)
            .Select((p, i) => new TitanStop(i, p.System, p.Kind, p.Anchor)).ToList(),
            seed, 0);
    }
}

/// <summary>Место на маршруте.</summary>
public readonly record struct TitanVisit(TitanStop Stop, long Arrives, long Leaves, long Lap);

/// <summary>
/// Index is the stop's position in Stops and fixes its slot within each lap.
/// </summary>
public sealed record TitanStop(int Index, uint System, TitanStopKind Kind, int Anchor);
