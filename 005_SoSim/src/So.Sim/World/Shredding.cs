using System.Runtime.CompilerServices;

namespace So.Sim.World;

public sealed record ShreddingEvent(
    int Index,
    uint System,
    int Well,
    long WarnAt,
    long FlareAt,
    long FlareEnd,
    long DebrisEnd,
    uint Seed)
{
    public bool Warned(long orbitTick) => orbitTick >= WarnAt && orbitTick < FlareAt;
    public bool Flaring(long orbitTick) => orbitTick >= FlareAt && orbitTick < FlareEnd;
    public bool Debris(long orbitTick) => orbitTick >= FlareEnd && orbitTick < DebrisEnd;
    public bool Live(long orbitTick) => orbitTick >= WarnAt && orbitTick < DebrisEnd;
}

/// <summary>Shredding Well events (§4.6). Every roll is derived from the galaxy seed.</summary>
public static class Shredding
{
    public const long Day = 2_592_000;
    public const int FirstDay = 90;
    public const int WarningDays = 21;
    public const int FlareHours = 48;
    public const double FlareRad = 0.5;
    public const double M3RegrowthFactor = 3.0;
    const ulong Salt = 0x5348_5245_4444_494E; // "SHREDDIN"

    /// <summary>
    /// Caches the host list per galaxy instance without keeping the galaxy alive.
    /// </summary>
    static readonly ConditionalWeakTable<Galaxy, IReadOnlyList<(uint Sys, int Well)>> _hosts = new();

    /// <summary>The first Accreting Black Hole or The Undertow of each system, in galaxy order, by well (§4.6.1).</summary>
    public static IReadOnlyList<(uint Sys, int Well)> Hosts(Galaxy g) => _hosts.GetValue(g, static g =>
    {
        var list = new List<(uint Sys, int Well)>();
        for (uint id = 0; id < g.WebCount; id++)
        {
            var s = g.Find(id);
            if (s is null) continue;
            int w = 0;
            foreach (var site in s.Sites)
            {
                if (!site.IsBlackHole) continue;
                // The well index counts only black-hole sites, and only the first match per system
                // is kept.
                if (site.Phenomenon is "accreting_black_hole" or "the_undertow") { list.Add((id, w)); break; }
                w++;
            }
        }
        return list;
    });

    /// <summary>Event k of the schedule alone (§4.6.2): the roll this event consumes, and nothing else.</summary>
    public static ShreddingEvent? Event(Galaxy g, int k)
    {
        var hosts = Hosts(g);
        if (hosts.Count == 0 || k < 0) return null;
        long warn = FirstDay * Day;
        for (int i = 1; i <= k; i++)
            warn += ((120 + (long)(new SplitMix(SplitMix.Mix(Salt, g.Seed, (ulong)i)).NextDouble() * 61)) * Day);
        // A different salt keeps host, lifetime and seed rolls independent of the gap rolls.
        var r = new SplitMix(SplitMix.Mix(0x5348_5245_4444_1E1D, g.Seed, (ulong)k));
        var (sys, well) = hosts[(int)(r.Next() % (ulong)hosts.Count)];
        long life = (90 + (long)(r.NextDouble() * 91)) * Day;
        // The flare lasts 48 hours, which is two days or 5,184,000 ticks.
        long flareAt = warn, flareEnd = flareAt + FlareHours * Day / 24;
        return new ShreddingEvent(k, sys, well, warn - WarningDays * Day, flareAt, flareEnd, flareEnd + life, (uint)(r.Next() & 0xffffffffu));
    }

    /// <summary>The first event not yet over at this tick, else null.</summary>
    public static ShreddingEvent? Current(Galaxy g, long orbitTick)
    {
        // Only the first 64 events are searched, so later ticks return null.
        for (int k = 0; k < 64; k++)
        {
            var e = Event(g, k);
            if (e is null) return null;
            if (orbitTick < e.DebrisEnd) return e;
        }
        return null;
    }

    /// <summary>Flare opacity by position (§4.6.4): 0.5 at the well's axis, 0.2 at the system edge,
    /// linear between.</summary>
    public static double FlareRadAt(StarSystem s, int well, Vec2 p)
    {
        if (well < 0 || well >= s.Wells.Count) return 0;
        double d = (p - s.Wells[well].Centre).Length;
        // For example, d = 0 gives 0.5 and d ≥ SectorRadius gives 0.2. The Max(1) avoids dividing
        // by zero.
        return FlareRad * (1 - 0.6 * System.Math.Min(1, d / System.Math.Max(1, s.SectorRadius)));
    }
}
