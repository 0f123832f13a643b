namespace So.Sim.World;

/// <summary>
/// A dense body bends light around itself (chart 8c E10), so a ghost of
/// the body can appear around it, at a travelling point that recurs on
/// a 1200-tick cadence at a reach scaled by the strength; one ghost in
/// four is denied.
/// </summary>
public static class Lensing
{
    public static (Vec2 pos, bool denied)? Ghost(uint id, Vec2 p, double strength, long tick)
    {
        // A body with zero or negative strength casts no ghost.
        if (strength <= 0) return null;
        uint h = id * 2654435761u;
        h ^= h >> 15; h *= 739982445u; h ^= h >> 12;
        const long period = 1200;
        // The low 16 bits fix each id's start, and the point advances 65536 units every 1200
        // ticks.
        int mean = (int)((h & 0xffff) + tick * 65536 / period);
        // The reach runs from 300 to 900 and is scaled by strength clamped to [0, 1]. For example,
        // 900 × 0.5 gives 450.
        double r = (300 + 600 * ((h >> 16) & 0xff) / 255.0) * Math.Clamp(strength, 0, 1);
        // The ghost is denied when bits 24–25 are zero, which is one in four.
        return (p + new Vec2(FixedAngle.Cos(mean), FixedAngle.Sin(mean)) * r,
                (h >> 24 & 3) == 0);
    }
}
