using System.Runtime.CompilerServices;

namespace So.Sim.World;

/// <summary>
/// A system's orbit table, read off its body list: a moon circles its parent, a station
/// rides its parent where it stands, and everything else holds its place. Tick 0 is
/// <see cref="Epoch"/>, where every body stands at its listed position.
/// </summary>
public static class Orbits
{
    /// <summary>The moment orbit tick 0 stands for.</summary>
    public static readonly DateTimeOffset Epoch = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>Ticks a moon 1,000 units from its parent takes for one turn; farther moons
    /// take longer, as the 3/2 power of their distance.</summary>
    public const long TicksAtThousand = 108_000;

    /// <summary>One moon in this many turns the other way.</summary>
    public const int RetrogradeOneIn = 10;

    private static readonly ConditionalWeakTable<StarSystem, OrbitTable> Tables = new();

    public static OrbitTable For(StarSystem s) => Tables.GetValue(s, Build);

    private static OrbitTable Build(StarSystem s)
    {
        var bodies = s.Bodies;
        var orbits = new Orbit[bodies.Count];
        var parent = new int[bodies.Count];
        var epoch = new Vec2[bodies.Count];
        for (int i = 0; i < bodies.Count; i++)
        {
            var b = bodies[i];
            epoch[i] = b.Position;
            int p = -1;
            if (b.Parent != 0)
                for (int j = 0; j < bodies.Count; j++)
                    if (j != i && bodies[j].Id == b.Parent) { p = j; break; }
            parent[i] = p;
            if (p < 0)
            {
                orbits[i] = new Orbit(OrbitMode.Fixed, uint.MaxValue, b.Position, 0, false, 0);
                continue;
            }
            var offset = b.Position - bodies[p].Position;
            if (b.Kind != BodyKind.Moon)
            {
                orbits[i] = new Orbit(OrbitMode.Attached, (uint)p, offset, 0, false, 0);
                continue;
            }
            double r = offset.Length / 1000.0;
            long period = Math.Max(1L, (long)Math.Round(TicksAtThousand * r * Math.Sqrt(r)));
            bool retrograde = SplitMix.Mix(s.Id, b.Id, 0x4F52424954UL) % RetrogradeOneIn == 0;
            orbits[i] = new Orbit(OrbitMode.Orbit, (uint)p, offset, period, retrograde, 0);
        }
        return new OrbitTable(orbits, parent, epoch);
    }
}
