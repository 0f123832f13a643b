#nullable enable
using System;

namespace So.Sim.Combat;

/// <summary>
/// The error in a shot and the share of a blast a target takes. The error is a pure
/// function of the shot's id, so a replay draws it the same way.
/// </summary>
public static class ShotSpread
{
    /// <summary>The share of a charge's damage that reaches a target at the centre of its blast.</summary>
    public const double Splash = 0.5;

    /// <summary>
    /// The angle a shot is thrown off its line by, signed, in fixed-angle units. A pure
    /// function of the shot's own id, so a replay draws it as the first run did. Zero when
    /// the spread or the scale is not positive.
    /// </summary>
    public static int Angle(uint id, int spread, double scale = 1.0)
    {
        if (spread <= 0 || scale <= 0) return 0;
        // A splitmix64-shaped mix of the id, reduced to a uniform draw in [0, 1).
        ulong v = id * 0x9E3779B97F4A7C15UL + 0x5EED5EEDUL;
        v = (v ^ (v >> 30)) * 0xBF58476D1CE4E5B9UL;
        v = (v ^ (v >> 27)) * 0x94D049BB133111EBUL;
        v ^= v >> 31;
        // The top 53 bits fill a double's mantissa exactly, so u never reaches 1.
        double u = (v >> 11) * (1.0 / (1UL << 53));
        // Maps u onto the range from -spread*scale to spread*scale. With spread 100, scale 1 and u
        // 0.75 the angle is 50. Ties round away from zero.
        return (int)Math.Round((2.0 * u - 1.0) * spread * scale, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// A velocity thrown off its line by <see cref="Angle"/>: the part of the velocity
    /// relative to the carried velocity is rotated, the carried velocity itself is not.
    /// </summary>
    public static Vec2 Apply(Vec2 velocity, Vec2 carried, uint id, int spread, double scale = 1.0)
    {
        int a = Angle(id, spread, scale);
        if (a == 0) return velocity;
        // Rotating only the relative part keeps the shot's speed relative to its launcher.
        Vec2 rel = velocity - carried;
        double c = FixedAngle.Cos(a), s = FixedAngle.Sin(a);
        return carried + new Vec2(rel.X * c - rel.Y * s, rel.X * s + rel.Y * c);
    }

    /// <summary>
    /// The share a target takes of a blast of the given radius: whole at the centre,
    /// falling linearly to <paramref name="edge"/> toward the radius, and nothing at or
    /// past it.
    /// </summary>
    public static double BlastShareTo(double distance, double radius, double edge)
    {
        if (radius <= 0 || distance >= radius) return 0;
        // A negative distance counts as the centre. With edge 0.25, radius 10 and distance 5 the
        // share is 0.625.
        return 1 - (1 - edge) * (Math.Max(0, distance) / radius);
    }

    /// <summary>The share a target takes of a blast: <see cref="Splash"/> at the centre,
    /// falling linearly to nothing at the radius.</summary>
    public static double BlastShare(double distance, double radius)
    {
        if (radius <= 0 || distance >= radius) return 0;
        return Splash * (1 - Math.Max(0, distance) / radius);
    }
}
