/*
 * Describes a nebula's geometry and its combined effect on a ship. NebulaShape treats the cloud as
 * a union of rotated ellipses (lobes). It precomputes an outer bound and a row of covering circles
 * per lobe. It measures a point's signed depth as the deepest lobe's approximate distance to its
 * edge, roughened by two octaves of value noise drawn from NoiseSeed. NebulaEffect is a plain
 * value built by adding weighted effects and scaled down by Shrouded. Its additive fields start at
 * 0, and its multiplicative factors (Cycle, Regen, Lasers) start at 1 in Calm and are blended
 * toward 1 rather than scaled.
 */
using So.Catalog;

namespace So.Sim.World;

/// <summary>
/// Один лепесток формы облака; ось — целые градусы, sin/cos вычислены при создании.
/// </summary>
public sealed record NebulaLobe(Vec2 Offset, double Major, double Minor, int Axis)
{
    /// <summary>
    /// Computed once per lobe from the integer-degree axis, so Depth and BuildCircles reuse them.
    /// </summary>
    public double Cos { get; } = FixedAngle.Cos(Axis);
    public double Sin { get; } = FixedAngle.Sin(Axis);
}

/// <summary>
/// Форма облака: объединение лепестков, граница искажена двухоктавным шумом от seed.
/// Первый лепесток — ядро.
/// </summary>
public sealed class NebulaShape(IReadOnlyList<NebulaLobe> lobes, uint noiseSeed)
{
    public const double CellA = 2600, CellB = 900;
    /// <summary>
    /// The two octave weights sum to 1, so EdgeNoise stays within -1 to 1. Depth scales it by
    /// Amplitude times the lobe's minor axis.
    /// </summary>
    public const double WeightA = 0.65, WeightB = 0.35;
    public const double Amplitude = 0.2;
    public const double Bulge = 1.25;
    public const uint SeedB = 1592635573u;

    public IReadOnlyList<NebulaLobe> Lobes { get; } = lobes;
    public uint NoiseSeed { get; } = noiseSeed;
    /// <summary>Внешняя граница: самый дальний лепесток с учётом выпуклости.</summary>
    public double Bound { get; } = lobes.Aggregate(0d,
        (max, l) => Math.Max(max, l.Offset.Length + l.Major * Bulge));
    /// <summary>
    /// Built once at construction from the same lobes as Bound.
    /// </summary>
    public IReadOnlyList<(Vec2, double)> Circles { get; } = BuildCircles(lobes);
    public double CoreRadius => Lobes[0].Minor;

    static (Vec2, double)[] BuildCircles(IReadOnlyList<NebulaLobe> lobes)
    {
        var circles = new List<(Vec2, double)>();
        foreach (var l in lobes)
        {
            double radius = l.Minor * Bulge;
            double extra = l.Major - l.Minor;
            // Lays circles along the major axis with centres at most 1.5 * Minor apart. For Major
            // 1000 and Minor 400, extra is 600 and n = ceil(1200 / 600) + 1 = 3, giving centres at
            // -600, 0 and 600, each with radius 500.
            int n = extra < 1 ? 1 : (int)Math.Ceiling(2 * extra / (1.5 * l.Minor)) + 1;
            if (n == 1)
            {
                // A nearly round lobe gets one circle wide enough for both Major and the bulged
                // minor radius.
                circles.Add((l.Offset, Math.Max(radius, l.Major)));
                continue;
            }
            for (int i = 0; i < n; i++)
            {
                double t = -extra + 2 * extra * i / (n - 1);
                // Offsets are rounded to whole units along the lobe's axis.
                circles.Add((l.Offset + new Vec2(Math.Round(l.Cos * t), Math.Round(l.Sin * t)), radius));
            }
        }
        return circles.ToArray();
    }

    public static uint Hash(uint seed, int ix, int iy)
    {
        // Multiplications wrap in int arithmetic, and >>> is an unsigned shift. The result depends
        // only on the seed and the cell coordinates.
        int h = (int)seed ^ ix * -1640531535 ^ iy * -2048144777;
        h = (h ^ h >>> 16) * 2146121005;
        h = (h ^ h >>> 15) * -2073254261;
        return (uint)(h ^ h >>> 16);
    }

    /// <summary>
    /// Keeps the top 24 bits, divides by 2^24 to get a value in [0, 1), then maps it to [-1, 1).
    /// </summary>
    public static double Lattice(uint seed, int ix, int iy) =>
        (Hash(seed, ix, iy) >> 8) / 16777216d * 2 - 1;

    public static double Noise(uint seed, double x, double y, double cell)
    {
        double fx = x / cell, fy = y / cell;
        // Flooring before the cast keeps negative coordinates in the lower cell. For example, fx =
        // -0.3 gives cell -1 with a fraction of 0.7.
        double x0 = Math.Floor(fx), y0 = Math.Floor(fy);
        int ix = (int)x0, iy = (int)y0;
        double tx = fx - x0, ty = fy - y0;
        // Smoothstep easing makes the blend flat at cell edges, which avoids creases between
        // cells.
        tx = tx * tx * (3 - 2 * tx);
        ty = ty * ty * (3 - 2 * ty);
        double a = Lattice(seed, ix, iy), b = Lattice(seed, ix + 1, iy);
        double c = Lattice(seed, ix, iy + 1), d = Lattice(seed, ix + 1, iy + 1);
        double top = a + (b - a) * tx;
        double bottom = c + (d - c) * tx;
        // Bilinear blend of the four corner lattice values.
        return top + (bottom - top) * ty;
    }

    public double EdgeNoise(double x, double y) =>
        WeightA * Noise(NoiseSeed, x, y, CellA) + WeightB * Noise(NoiseSeed ^ SeedB, x, y, CellB);

    /// <summary>Глубина точки внутри облака (отрицательная — снаружи); narrow — малая полуось ближайшего лепестка.</summary>
    public double Depth(Vec2 rel, double scale, out double narrow)
    {
        // Works in unscaled shape units; the result is multiplied back by scale at the end.
        double x = rel.X / scale, y = rel.Y / scale;
        double best = double.NegativeInfinity;
        narrow = Lobes[0].Minor;
        foreach (var l in Lobes)
        {
            double dx = x - l.Offset.X, dy = y - l.Offset.Y;
            double u = dx * l.Cos + dy * l.Sin;
            // Rotates the offset into the lobe frame: u runs along the major axis, w along the
            // minor.
            double w = -dx * l.Sin + dy * l.Cos;
            double nu = u / l.Major, nw = w / l.Minor;
            // r is 1 on the ellipse edge, below 1 inside and above 1 outside.
            double r = Math.Sqrt(nu * nu + nw * nw);
            double depth;
            if (r < 1e-9)
                depth = l.Minor;
            else
            {
                double gu = nu / l.Major, gw = nw / l.Minor;
                // (1 - r) divided by the gradient length of r, which equals this expression, is a
                // first-order distance to the edge. It is positive inside and negative outside,
                // and it is capped at Minor.
                depth = Math.Min((1 - r) * r / Math.Sqrt(gu * gu + gw * gw), l.Minor);
            }
            // The deepest lobe wins, and its minor axis sets the noise amplitude.
            if (depth > best)
            {
                best = depth;
                narrow = l.Minor;
            }
        }
        // Noise shifts the edge by up to 0.2 * narrow in either direction, so points near the edge
        // can flip between inside and outside.
        return (best + Amplitude * narrow * EdgeNoise(x, y)) * scale;
    }

    public double Depth(Vec2 rel) => Depth(rel, 1, out _);
}

/// <summary>Суммарное воздействие облака на корабль.</summary>
public struct NebulaEffect
{
    public double Drag;
    public double ShieldDps;
    public double GlowDps;
    public double DrainDps;
    public double RadDps;
    public double CorrodeDps;
    public double HeatDps;
    public double Clutter;
    public double Lensing;
    public double Misjump;
    public double LaneDrag;
    public double Cycle;
    public double Regen;
    public double Lasers;
    public bool Ink;
    public bool CoreNoJump;

    /// <summary>
    /// Multiplicative factors start at 1 and every additive field at 0, so Add can compound onto
    /// it.
    /// </summary>
    public static NebulaEffect Calm => new() { Regen = 1, Lasers = 1, Cycle = 1 };

    public NebulaEffect Shrouded(double share)
    {
        var e = this;
        e.Drag *= share;
        e.ShieldDps *= share;
        e.GlowDps *= share;
        e.DrainDps *= share;
        e.RadDps *= share;
        e.CorrodeDps *= share;
        e.HeatDps *= share;
        // Factors are pulled toward 1 rather than scaled. Regen 0.6 at share 0.5 becomes 1 - 0.4 *
        // 0.5 = 0.8.
        e.Cycle = 1 - (1 - Cycle) * share;
        e.Lensing *= share;
        e.Misjump *= share;
        e.LaneDrag *= share;
        e.Regen = 1 - (1 - Regen) * share;
        e.Lasers = 1 - (1 - Lasers) * share;
        // Clutter never drops below 0.5 once shrouded, and both flags are cleared.
        e.Clutter = Math.Max(0.5, Clutter * share);
        e.Ink = false;
        e.CoreNoJump = false;
        return e;
    }

    /// <summary>
    /// Additive fields sum weighted contributions. Factors compound, so a Cycle of 0.8 with o.Cycle
    /// 0.5 at share 0.4 becomes 0.8 * 0.8 = 0.64.
    /// </summary>
    public void Add(in NebulaEffect o, double share)
    {
        Drag += o.Drag * share;
        ShieldDps += o.ShieldDps * share;
        GlowDps += o.GlowDps * share;
        DrainDps += o.DrainDps * share;
        RadDps += o.RadDps * share;
        CorrodeDps += o.CorrodeDps * share;
        HeatDps += o.HeatDps * share;
        LaneDrag += o.LaneDrag * share;
        Cycle *= 1 - (1 - o.Cycle) * share;
        // Clutter and Lensing keep the strongest single source rather than summing.
        Clutter = Math.Max(Clutter, o.Clutter * share);
        Lensing = Math.Max(Lensing, o.Lensing * share);
        // Misjump accumulates but is capped at 0.5.
        Misjump = Math.Min(0.5, Misjump + o.Misjump * share);
        Regen *= 1 - (1 - o.Regen) * share;
        Lasers *= 1 - (1 - o.Lasers) * share;
        // A trait sets Ink only when its weight is at least 0.25, and Ink once set stays set.
        Ink |= o.Ink && share >= 0.25;
    }
}
