using So.Sim.World;

namespace So.Sim.Mining;

/// <summary>Where a pool sits. Every shape is a pure function of the system and the tick.</summary>
public enum PoolShape : byte { Zone, Disk, BehindShock, Sphere, Ring }

/// <summary>
/// A standing pool the prospector scans for: a material, a shape, a cap and a regrowth figure, together
/// with the geometry its shape reads.
/// </summary>
public sealed record PoolSite(uint System, int Index, ExoticMaterial Material, PoolShape Shape,
    double Cap, double RegrowPerDay, uint Seed)
{
    /// <summary>The fraction of each period the comet tail is active.</summary>
    public const double CometActiveDuty = 0.6;
    /// <summary>The part of a supernova shell that remains is a thin skin behind the blast wall.</summary>
    public const double BehindShockDepth = 1500;
    public const double MaxSpeed = 150;

    public int Field { get; init; } = -1;        // index into system.fields when the shape names one
    public int Well { get; init; } = -1;         // index into system.wells for the disk shape
    public double Inner { get; init; }           // ring shapes: the inner radius about the centre
    public double Outer { get; init; }
    public Vec2 Centre { get; init; }            // the fixed centre for a Sphere or a Ring
    /// <summary>The scene body a <see cref="PoolShape.Ring"/> or <see cref="PoolShape.Sphere"/> is centred
    /// on, so the pool follows the body. Zero when the centre is fixed.</summary>
    public uint Body { get; init; }
    /// <summary>Non-zero for an entity that glitches rather than regrows (the pulsar's phase slips).</summary>
    public long GlitchTicks { get; init; }
    /// <summary>
    /// Glitch number k falls at GlitchPhase + k * GlitchTicks.
    /// </summary>
    public long GlitchPhase { get; init; }

    /// <summary>
    /// reach only widens the behind-shock depth; bodies only move a Sphere or Ring whose Body is
    /// found among them.
    /// </summary>
    public bool Contains(StarSystem system, Vec2 p, long tick, IReadOnlyList<Body>? bodies = null,
        double reach = 1)
    {
        var fields = system.Fields;
        switch (Shape)
        {
            case PoolShape.Zone:
            {
                // An index outside the system's fields means no pool rather than an error.
                if (Field < 0 || Field >= fields.Count) return false;
                var f = fields[Field];
                var (z, d) = f.DepthAt(p, tick, out _, bodies);
                if (z < FieldZone.Edge || d <= 0) return false;
                // TailActive folds negative ticks into the period: period 100 and tick -30 give
                // 70, past the active first 60.
                return f.Kind != FieldKind.CometTail || TailActive(f, tick);
            }
            case PoolShape.Disk:
            {
                var wells = system.Wells;
                if (Well < 0 || Well >= wells.Count) return false;
                var w = wells[Well];
                return w.PlasmaAt((p - w.Centre).Length) > 0.05;
            }
            case PoolShape.BehindShock:
            {
                if (Field < 0 || Field >= fields.Count || fields[Field].ShellRadius(tick) is not { } R) return false;
                // Depth inside the shell: with R = 10,000 and reach 1, a point 9,000 out has d =
                // 1,000 and counts; one at 8,000 has d = 2,000 and does not.
                var d = R - (p - fields[Field].Centre).Length;
                return d > 0 && d < BehindShockDepth * reach;
            }
            default:
            {
                var c = Centre;
                if (Body != 0 && bodies is not null)
                    foreach (var b in bodies)
                        if (b.Id == Body) { c = b.Position; break; }
                var d = (p - c).Length;
                // Both bounds are strict, so with Inner 0 the exact centre is outside.
                return d > Inner && d < Outer;   // the band between the inner and outer radius about the centre
            }
        }
    }

    /// <summary>Whether the comet tail is active this tick: the first <see cref="CometActiveDuty"/> of each
    /// period, or always when the comet has no period.</summary>
    public static bool TailActive(SpaceField comet, long tick) =>
        comet.Period <= 0 || (tick % comet.Period + comet.Period) % comet.Period < comet.Period * CometActiveDuty;

    /// <summary>
    /// The stock after the window from <c>fromTick</c> to <c>toTick</c>, never above the cap. A glitching
    /// pool gains one glitch's whole-unit yield at each glitch tick inside the window; any other pool
    /// regrows steadily at <c>RegrowPerDay</c>.
    /// </summary>
    public double Grow(double stock, long fromTick, long toTick)
    {
        // A stock over the cap comes back clamped to it, even for an empty or reversed window.
        if (toTick <= fromTick || stock >= Cap) return Math.Min(stock, Cap);
        // Each glitch's yield is drawn from its number k, so growing over split windows gives the
        // same stock as one window. The window is (fromTick, toTick]: with phase 100, interval 50
        // and fromTick 200, k starts at 3, the glitch at 250.
        if (Material.Glitches && GlitchTicks > 0)
        {
            // One glitch per interval on the phase grid after fromTick, up to and including toTick.
            for (var k = fromTick < GlitchPhase ? 0 : (fromTick - GlitchPhase) / GlitchTicks + 1;
                 GlitchPhase + k * GlitchTicks <= toTick && stock < Cap; k++)
                if (GlitchPhase + k * GlitchTicks > fromTick) stock = Math.Min(Cap, stock + GlitchUnits(k));
        }
        else
        {
            // Days of 2,592,000 ticks: 1,296,000 ticks at 4 per day add 2.
            var days = (toTick - fromTick) / 2_592_000.0;
            stock = Math.Min(Cap, stock + RegrowPerDay * days);
        }
        return stock;
    }

    /// <summary>One glitch's whole-unit yield: floor(min + (max-min+1)*x), x drawn from the pool's seed
    /// and the glitch number.</summary>
    public double GlitchUnits(long k) =>
        Math.Floor(Material.RegrowMin + (Material.RegrowMax - Material.RegrowMin + 1) *
            new SplitMix(SplitMix.Mix(Seed, (ulong)k, 0x47_4C_49_54ul)).NextDouble());

    /// <summary>The next glitch tick on the phase grid at or after <paramref name="tick"/>, or never when
    /// the pool does not glitch.</summary>
    public long NextGlitch(long tick)
    {
        if (!Material.Glitches || GlitchTicks <= 0) return long.MaxValue;
        // Ceiling division, inclusive of tick: with phase 100 and interval 50, tick 150 gives 150
        // and tick 151 gives 200.
        var k = tick <= GlitchPhase ? 0 : (tick - GlitchPhase + GlitchTicks - 1) / GlitchTicks;
        return GlitchPhase + k * GlitchTicks;
    }
}
