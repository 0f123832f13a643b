namespace So.Sim.World;

/// <summary>
/// SecondsLeft counts down to the end of the current phase; Index is the whole pulses since
/// burstStart. Both At and BeamAt return default before the burst begins.
/// </summary>
public readonly record struct HaloPulse(HaloPhase Phase, double Angle,
                                        double SecondsLeft, long Index);

/// <summary>
/// The core's hazard (chart 8 §3). A system PULSES, not rages: every
/// 480 s the halo stamps one arc of the sky for 90 s (30 s of warning,
/// 60 s of cone), the rest is 390 s of quiet, and the next arc is not
/// predictable, only knowable once the cone has come: each pulse's arc
/// is hashed from the event key and the pulse index. The beam is the
/// slower, fixed-bearing variant: every 1200 s, 60 s of warning and
/// 120 s on.
/// </summary>
public static class HaloBurst
{
    public const int PulseSeconds = 480;   // one stamp per 480 s (chart 8 §4.2)
    public const int WarnSeconds = 30;     // the sky looks wrong
    public const int ConeSeconds = 60;
    public const double HalfAngleDegrees = 18;
    /// <summary>
    /// InCone uses this value, not HalfAngleDegrees, so the two must be changed together.
    /// </summary>
    public static readonly double HalfAngle = Math.PI / 10; // 18 degrees
    public const double Dps = 4.0;         // the r^-2 flux, times the edge (SITUATION #15)
    // The beam (chart 8b §5): one fixed bearing on a slower cycle.
    public const int BeamPulseSeconds = 1200;
    public const int BeamWarnSeconds = 60;
    public const int BeamOnSeconds = 120;
    public const double BeamHalfAngleDegrees = 10; // chart 8b §3.5's ~0.17 rad
    public const double BeamDps = 7.0;
    public static HaloPulse At(string eventKey, long burstStart, double unix)
    {
        if (unix < burstStart) return default;
        double t = unix - burstStart;
        // t is never negative here, so the cast floors. For example, t = 1000 gives index 2 and
        // phase 40, which is Cone with 50 s left.
        long index = (long)(t / PulseSeconds);
        double phase = t - index * PulseSeconds;
        // The top 53 bits are scaled into [0, 1) and then into [0, 2π). The same key and index
        // always give the same arc, and Quiet reports the arc of the pulse just past.
        double angle = (SplitMix.Mix(So.Sim.Logistics.StoryVerbs.Seed(eventKey), (ulong)index, 18960UL) >> 11)
                       * (1.0 / (1UL << 53)) * 2 * Math.PI;
        // Warning covers [0, 30), Cone covers [30, 90), and Quiet covers [90, 480).
        return phase < WarnSeconds
            ? new HaloPulse(HaloPhase.Warning, angle, WarnSeconds - phase, index)
            : phase < WarnSeconds + ConeSeconds
                ? new HaloPulse(HaloPhase.Cone, angle, WarnSeconds + ConeSeconds - phase, index)
                : new HaloPulse(HaloPhase.Quiet, angle, PulseSeconds - phase, index);
    }
    /// <summary>Is p inside the cone? (glare is the distance around the
    /// star the cone skips; halfAngle defaults to HalfAngle.)</summary>
    public static bool InCone(Vec2 star, double angle, Vec2 p, double glare = 0,
                              double? halfAngle = null)
    {
        var d = p - star;
        double r = d.Length;
        // The r floor keeps the division below from reaching zero. Points inside the glare are
        // never hit.
        if (r <= glare || r < 1e-6) return false;
        var dir = new Vec2(Math.Cos(angle), Math.Sin(angle));
        // This compares the cosine of the angle off the bearing, and the edge counts as inside.
        return (d.X * dir.X + d.Y * dir.Y) / r >= Math.Cos(halfAngle ?? HalfAngle);
    }
    // The beam's fixed bearing, hashed from the event key.
    public static double BeamAngle(string eventKey)
    {
        // Nothing here varies by pulse, so the beam holds one bearing for the whole burst.
        return (SplitMix.Mix(So.Sim.Logistics.StoryVerbs.Seed(eventKey), 27435UL, 0UL) >> 11)
               * (1.0 / (1UL << 53)) * 2 * Math.PI;
    }
    public static HaloPulse BeamAt(string eventKey, long burstStart, double unix)
    {
        if (unix < burstStart) return default;
        double t = unix - burstStart;
        long index = (long)(t / BeamPulseSeconds);
        double phase = t - index * BeamPulseSeconds;
        double angle = BeamAngle(eventKey);
        return phase < BeamWarnSeconds
            ? new HaloPulse(HaloPhase.Warning, angle, BeamWarnSeconds - phase, index)
            : phase < BeamWarnSeconds + BeamOnSeconds
                ? new HaloPulse(HaloPhase.Cone, angle,
                    BeamWarnSeconds + BeamOnSeconds - phase, index)
                : new HaloPulse(HaloPhase.Quiet, angle,
                    BeamPulseSeconds - phase, index);
    }
    /// <summary>
    /// π/18 must stay in step with BeamHalfAngleDegrees.
    /// </summary>
    public static readonly double BeamHalfAngle = Math.PI / 18; // 10 degrees
    public static bool InBeam(Vec2 star, double angle, Vec2 p, double glare = 0)
        => InCone(star, angle, p, glare, BeamHalfAngle);
    /// <summary>Is the ray from the star to p broken by a body whose
    /// disk (position, radius) is in the way?</summary>
    public static bool Sheltered(Vec2 star, Vec2 p,
                                 System.Collections.Generic.IEnumerable<(Vec2 pos, double r)> bodies)
    {
        var d = p - star;
        double len = d.Length;
        if (len < 1e-6) return false;
        var dir = d * (1 / len);
        foreach (var (pos, radius) in bodies)
        {
            var e = pos - star;
            double along = e.X * dir.X + e.Y * dir.Y;
            // Only a body whose centre projects strictly between the star and p can shelter it.
            if (along <= 0 || along >= len) continue;        // beyond either end
            // This is the distance from the body's centre to the ray through dir, a unit vector.
            // Touching the rim counts as sheltered.
            double perp = Math.Abs(e.X * dir.Y - e.Y * dir.X);
            if (perp <= radius) return true;                 // through the disk
        }
        return false;
    }
}
