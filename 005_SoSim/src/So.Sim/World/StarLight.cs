namespace So.Sim.World;

/// <summary>
/// A star's light: how bright each class burns against the Sun, the thermal band an orbit
/// falls in under that light, and how much of it reaches a point of a sector.
/// </summary>
public static class StarLight
{
    /// <summary>Where the bands part, in units of orbit at the Sun's brightness: closer than
    /// the first is band 0 (hottest), past the last is band 4 (coldest).</summary>
    private static readonly double[] BandEdges = [8_000, 12_000, 18_000, 27_000];

    /// <summary>Brightness against the Sun's 1; 0 for what gives no light to warm a world.</summary>
    public static double Luminosity(StarClass star) => star switch
    {
        StarClass.O => 40,
        StarClass.B => 12,
        StarClass.A => 4,
        StarClass.F => 1.8,
        StarClass.G => 1,
        StarClass.K => 0.45,
        StarClass.M => 0.1,
        StarClass.Giant => 60,
        StarClass.HotSupergiant => 100,
        StarClass.Supergiant => 80,
        StarClass.WhiteDwarf => 0.01,
        StarClass.BrownDwarf => 0.001,
        _ => 0,
    };

    /// <summary>The thermal band of an orbit: its distance over the square root of the star's
    /// luminosity against the band edges; a star with no light leaves every orbit coldest.</summary>
    public static int Band(double orbit, double luminosity)
    {
        if (luminosity <= 0) return BandEdges.Length;
        double scaled = orbit / Math.Sqrt(luminosity);
        int band = 0;
        while (band < BandEdges.Length && scaled >= BandEdges[band]) band++;
        return band;
    }

    /// <summary>How much of the light at a point is left after the eclipses of the system:
    /// none in totality, less the deeper into the shadow; <paramref name="global"/> scales it.</summary>
    public static double Dimming(StarSystem system, Vec2 at, double global, long tick)
    {
        double left = global;
        foreach (var f in system.Fields)
        {
            if (f.Kind != FieldKind.Eclipse) continue;
            var (zone, depth) = f.DepthAt(at, tick, out _);
            if (zone == FieldZone.Core) return 0;
            if (zone == FieldZone.Inside) left *= 1 - depth;
        }
        return Math.Clamp(left, 0, 1);
    }

    /// <summary>The share of a lit star's light that reaches a point; 0 under a star that gives none.</summary>
    public static double Factor(StarSystem system, Vec2 at, double global, long tick)
        => Luminosity(system.Star) > 0 ? Dimming(system, at, global, tick) : 0;
}
