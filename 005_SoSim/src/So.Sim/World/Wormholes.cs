using System.Collections.Concurrent;

namespace So.Sim.World;

/// <summary>
/// One open wormhole span (<c>DESIGN/MAP.md</c> "Wormholes" §22.12): a mouth in each of two
/// systems, joined through space. The throat carries a limited hull (<see cref="Fits"/>,
/// for the jump resolver).
/// </summary>
/// <param name="Line">Which named line the span belongs to (the catalogued anchors,
/// <see cref="Wormholes.Anchors"/>, in order).</param>
/// <param name="Cycle">The exit-schedule cycle, counted from system day zero.</param>
/// <param name="A">The near end — the anchor or one of its jump neighbours.</param>
/// <param name="AtA">That end's mouth.</param>
/// <param name="B">The far end, picked from the systems in the reachable jump band.</param>
/// <param name="AtB">The far end's mouth.</param>
/// <param name="Opens">The first open tick.</param>
/// <param name="Closes">The close tick (lifetime end).</param>
public sealed record Throat(
    int Line, long Cycle, uint A, Vec2 AtA, uint B, Vec2 AtB, long Opens, long Closes)
{
    /// <summary>The radius of a mouth.</summary>
    public const double MouthRadius = 90.0;
    /// <summary>The navigation radius: a mouth is flyable inside this range of the star (§22.12: ~1,200 AU).</summary>
    public const double InfluenceRadius = 1200.0;
    /// <summary>The transit hull limit: the biggest hull the throat carries (<c>DESIGN/MAP.md</c> §22.12).</summary>
    public const double MaxHullTonnes = 2000.0;
    /// <summary>The exit offset along the throat axis (§22.12).</summary>
    public const double ExitOffset = 400.0;
    /// <summary>The scatter around the plain exit offset (§22.12).</summary>
    public const double ExitScatter = 2000.0;

    /// <summary>Is the span open at this tick?</summary>
    public bool OpenAt(long tick) => tick >= Opens && tick < Closes;

    /// <summary>This span's mouth in the named system, if it touches it.</summary>
    public Vec2? MouthIn(uint system) => system == A ? AtA : system == B ? AtB : null;

    /// <summary>The system and mouth a hull reaches by entering the mouth in
    /// <paramref name="system"/>: the other end of the span.</summary>
    public (uint System, Vec2 At) FarSide(uint system) => system == A ? (B, AtB) : (A, AtA);

    /// <summary>The transit fit rule (<c>DESIGN/MAP.md</c> §22.12): the throat carries hulls
    /// up to 2,000 t. The jump resolver refuses a larger hull at the mouth.</summary>
    public static bool Fits(double hullTonnes) => hullTonnes <= MaxHullTonnes;
}

/// <summary>The wormhole layer (<c>DESIGN/MAP.md</c> §22.12): named, charted spans —
/// <c>Barnard's Star − X</c>, any <see cref="TeachingAnchor">further lines</see> — whose
/// other end lands in the reachable jump band of the near end. A line's span opens once per
/// cycle (<see cref="CycleTicks"/>) for a bounded lifetime, while the throat carries hulls
/// up to 2,000 t (<see cref="Throat.MaxHullTonnes"/>).</summary>
public static class Wormholes
{
    /// <summary>The catalogued teaching anchor — always a line (<c>DESIGN/MAP.md</c> §22.12,
    /// <c>DESIGN/CONTENT.md</c> "Named Stars"); further lines are the systems whose
    /// phenomena name a wormhole.</summary>
    public const string TeachingAnchor = "Barnard's Star";

    /// <summary>The named lines, in roster order: the teaching anchor first, then every other
    /// system whose phenomenon list names the wormhole (<c>DESIGN/MAP.md</c> §22.12).</summary>
    public static IReadOnlyList<uint> Anchors(Galaxy g) => AnchorCache.GetOrAdd(g.Seed, _ =>
    {
        // Cached by galaxy seed alone, so two galaxies with one seed share this roster. The
        // teaching anchor leads if the galaxy has it, and a system is listed once even when it is
        // both the anchor and a wormhole system.
        var roster = new List<uint>();
        var anchor = g.FindByName(TeachingAnchor);
        if (anchor is not null) roster.Add(anchor.Id);
        foreach (var s in g.Systems)
            if (s.Phenomena.Contains("wormhole") && !roster.Contains(s.Id)) roster.Add(s.Id);
        return [.. roster];
    });

    public static readonly long CycleTicks = 36_288_000L;
    public static readonly long MinLifeTicks = 7_776_000L;
    public static readonly long MaxLifeTicks = 36_180_000L;

    /// <summary>How many jumps between the near end and the throat's far end
    /// (<c>DESIGN/MAP.md</c> §22.12).</summary>
    public const int MinJumps = 8;
    /// <inheritdoc cref="MinJumps"/>
    public const int MaxJumps = 30;

    /// <summary>
    /// Mixed into every throat's seed; changing it moves every throat in every galaxy.
    /// </summary>
    private const ulong Salt = 6073194597861053217UL;
    /// <summary>
    /// Null results are cached too, so a line that cannot close is worked out once per cycle.
    /// </summary>
    private static readonly ConcurrentDictionary<(ulong seed, int line, long cycle), Throat?> Cache = new();
    private static readonly ConcurrentDictionary<ulong, uint[]> AnchorCache = new();

    /// <summary>The throat of named line <paramref name="line"/> (an index into
    /// <see cref="Anchors"/>) in cycle <paramref name="cycle"/>, pure (per line
    /// and cycle): one end on the line's anchor or one of its jump neighbours, the other
    /// in the band <see cref="MinJumps"/>..<see cref="MaxJumps"/> jumps away from it. Null if
    /// the line cannot close (no anchor, or no system in the reachable band).</summary>
    public static Throat? Of(Galaxy g, int line, long cycle) => Cache.GetOrAdd((g.Seed, line, cycle), key =>
    {
        var roster = Anchors(g);
        var (seed, l, c) = key;
        // A line index outside the roster yields null rather than throwing.
        if (l < 0 || l >= roster.Count) return null;
        // The stream depends only on seed, line and cycle. Draws run in a fixed order: near end,
        // far end, open offset, lifetime, mouth scatter. Reordering them changes every throat.
        var rng = new SplitMix(SplitMix.Mix(seed ^ Salt, (ulong)l, (ulong)c));
        var a = roster[l];
        // The near end is the anchor itself or one of its jump neighbours.
        var neighbours = g.JumpNeighbours(a);
        // One draw over the neighbours plus one. With 3 neighbours, rng % 4 gives 0 for the anchor
        // itself or 1..3 for a neighbour.
        var choice = (int)(rng.Next() % (ulong)(neighbours.Count + 1));
        var b = choice == 0 ? a : neighbours[choice - 1];
        // The band is measured from the chosen near end, not from the anchor.
        var hops = g.JumpHops(b);
        var beyond = new List<uint>();
        // The hop table is indexed by system id, so each index kept is a system id.
        for (uint s = 0; s < hops.Length; s++)
            if (hops[s] >= MinJumps && hops[s] <= MaxJumps) beyond.Add(s);
        if (beyond.Count == 0) return null;
        var c2 = beyond[(int)(rng.Next() % (ulong)beyond.Count)];
        var sysA = g.Find(b);
        var sysB = g.Find(c2);
        if (sysA is null || sysB is null) return null;
        // Opens up to 3,600 × SimulationTickHz ticks after the cycle start, so cycle 2 opens no
        // earlier than tick 72,576,000.
        var opens = c * CycleTicks + (long)(rng.NextDouble() * 3_600.0 * SimConstants.SimulationTickHz);
        // The lifetime runs from MinLifeTicks up to, but not including, MaxLifeTicks.
        var life = MinLifeTicks + (long)(rng.NextDouble() * (MaxLifeTicks - MinLifeTicks));
        // One draw seeds both mouths; the far mouth takes seed + 1 so the two ends never share a
        // seed.
        var scatterSeed = rng.Next();
        return new Throat(l, c, b, SpaceFields.ClearPoint(sysA, 1500.0, scatterSeed),
            c2, SpaceFields.ClearPoint(sysB, 1500.0, scatterSeed + 1), opens, opens + life);
    });

    /// <summary>Every open span at a galaxy tick, in line order.</summary>
    public static IEnumerable<Throat> Open(Galaxy g, long tick)
    {
        // Ticks before zero fall back to cycle 0, and only the cycle holding the tick is asked.
        var cycle = Math.Max(0L, tick / CycleTicks);
        for (var line = 0; line < Anchors(g).Count; line++)
        {
            var t = Of(g, line, cycle);
            if (t is not null && t.OpenAt(tick)) yield return t;
        }
    }

    /// <summary>The open span touching <paramref name="system"/> at a galaxy tick, if any
    /// (the navigation mouth and the approach flight both read this).</summary>
    public static Throat? In(Galaxy g, uint system, long tick)
    {
        // When several spans touch the system, the first in line order wins.
        foreach (var t in Open(g, tick))
            if (t.MouthIn(system) is not null) return t;
        return null;
    }
}
