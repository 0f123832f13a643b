namespace So.Sim.World;

/// <summary>
/// One star of a system as the sector flies it: its disc, the heat band around it where hulls
/// burn, and the glare band beyond that clutters scanners. <see cref="Locked"/> marks a
/// companion held to the system's orbit.
/// </summary>
public sealed record StarBody(StarClass Class, Vec2 Centre, double Radius, bool Locked = false)
{
    /// <summary>Heat a hull takes per second at the disc's edge; it falls off to nothing at the
    /// heat band's outer edge.</summary>
    public const double DiscDps = 400;

    /// <summary>The outer edge of the glare band.</summary>
    public double GlareRadius { get; init; }

    /// <summary>The outer edge of the heat band: halfway out from the disc to the glare's edge.</summary>
    public double HeatRadius => Radius + (GlareRadius - Radius) * 0.5;

    /// <summary>The disc no course may cross, a tenth past the photosphere.</summary>
    public double NoFlyRadius => Radius * 1.1;

    /// <summary>A companion star, not the system's own.</summary>
    public bool Companion => Locked;

    /// <summary>The star as it stands at an orbit tick: stars hold their places while the bodies
    /// travel round them.</summary>
    public StarBody At(long orbitTick) => this;

    /// <summary>A star of the class at its place and size, its glare sized from both.</summary>
    public static StarBody Make(StarClass cls, Vec2 centre, double radius, bool locked = false)
        => new(cls, centre, radius, locked) { GlareRadius = StrangeStars.GlareOf(cls, radius) };

    /// <summary>The class's disc radius before any layout shrinks it; zero for a system with no
    /// star disc (no star, or a black hole, whose well does the work).</summary>
    public static double BaseRadius(StarClass cls) => cls switch
    {
        StarClass.O => 2400,
        StarClass.B => 2000,
        StarClass.A => 1600,
        StarClass.F => 1300,
        StarClass.G => 1100,
        StarClass.K => 900,
        StarClass.M => 600,
        StarClass.Giant => 3000,
        StarClass.BrownDwarf => 300,
        StarClass.WhiteDwarf => 120,
        StarClass.NeutronStar => 60,
        _ => 0,
    };

    /// <summary>The dead stars: small, hot discs with a fixed glare.</summary>
    public static bool IsRemnant(StarClass cls) => cls is StarClass.WhiteDwarf or StarClass.NeutronStar or StarClass.BlackHole;

    /// <summary>A star at the heart sized so its glare stays inside <paramref name="free"/>.</summary>
    public static StarBody Fit(StarBody star, double free) => FitAt(star, free);

    /// <summary>The star shrunk until its glare, measured out from the system's heart through the
    /// star's own centre, stays inside <paramref name="free"/>; the glare is cut short where even
    /// the smallest disc would overrun it.</summary>
    public static StarBody FitAt(StarBody star, double free)
    {
        double room = free - star.Centre.Length;
        if (star.GlareRadius <= room) return star;
        double radius = star.Radius;
        for (int pass = 0; pass < 40 && StrangeStars.GlareOf(star.Class, radius) > room && radius > star.Radius * 0.25; pass++)
            radius *= 0.94;
        var fitted = Make(star.Class, star.Centre, Math.Round(radius), star.Locked);
        return fitted with { GlareRadius = Math.Max(fitted.Radius, Math.Min(fitted.GlareRadius, room)) };
    }

    /// <summary>A system's stars: the strange layouts' own, else its one star filling the room
    /// its bodies leave, then the stars the system's phenomena add.</summary>
    public static IReadOnlyList<StarBody> Compute(StarSystem s)
    {
        if (BaseRadius(s.Star) <= 0) return Array.Empty<StarBody>();
        double free = s.StarKeepOut;
        double largest = s.Bodies.Count == 0 ? 0 : s.Bodies.Max(b => b.Radius);
        var stars = StrangeStars.Layout(s, StrangeKinds.Of(s), free, largest)
            ?? [Fit(Make(s.Star, Vec2.Zero, Math.Max(BaseRadius(s.Star), largest * 1.25)), free)];
        StrangeStars.Hooks(s, stars, free);
        return stars;
    }

    /// <summary>The stars of a system, as its view holds them.</summary>
    public static IReadOnlyList<StarBody> Of(StarSystem s) => s.Stars;

    /// <summary>The lone star of a class at the heart, at its class's size; none for a class with
    /// no star disc.</summary>
    public static IReadOnlyList<StarBody> Alone(StarClass cls)
        => BaseRadius(cls) <= 0 ? Array.Empty<StarBody>() : [Make(cls, Vec2.Zero, BaseRadius(cls))];

    /// <summary>The share of scanner returns the glare clutters at <paramref name="p"/>, 0 to 1:
    /// nothing at the glare band's outer edge, rising to all of it at the heat band's edge; the
    /// worst star counts.</summary>
    public static double ClutterOf(IReadOnlyList<StarBody> stars, Vec2 p)
    {
        double clutter = 0;
        foreach (var star in stars)
        {
            double d = (p - star.Centre).Length;
            if (d >= star.GlareRadius) continue;
            double band = star.GlareRadius - star.HeatRadius;
            clutter = Math.Max(clutter, band <= 0 || d <= star.HeatRadius ? 1 : (star.GlareRadius - d) / band);
        }
        return clutter;
    }

    /// <summary>The deepest band any star reaches at <paramref name="p"/>, the star, and the
    /// distance from its centre; the nearest star breaks a tie.</summary>
    public static (HeatZone Zone, StarBody? Star, double Distance) Worst(IReadOnlyList<StarBody> stars, Vec2 p)
    {
        (HeatZone Zone, StarBody? Star, double Distance) worst = (HeatZone.None, null, double.PositiveInfinity);
        foreach (var star in stars)
        {
            double d = (p - star.Centre).Length;
            var zone = d <= star.NoFlyRadius ? HeatZone.Critical
                : d <= star.HeatRadius ? HeatZone.Extreme
                : d <= star.GlareRadius ? HeatZone.Glare
                : HeatZone.None;
            if (zone > worst.Zone || zone == worst.Zone && zone != HeatZone.None && d < worst.Distance)
                worst = (zone, star, d);
        }
        return worst;
    }

    /// <summary>Heat per second a hull takes at <paramref name="p"/> from every star: the full
    /// <see cref="DiscDps"/> on the disc, falling off with the square of the depth left in the
    /// heat band.</summary>
    public static double DpsOf(IReadOnlyList<StarBody> stars, Vec2 p, long tick = 0)
    {
        double dps = 0;
        foreach (var star in stars)
        {
            double d = (p - star.Centre).Length;
            if (d >= star.HeatRadius) continue;
            double band = star.HeatRadius - star.Radius;
            double depth = band <= 0 || d <= star.Radius ? 1 : 1 - (d - star.Radius) / band;
            dps += DiscDps * depth * depth;
        }
        return dps;
    }

    /// <summary>The wanted velocity bent past the stars: a course from <paramref name="from"/>
    /// that would cut a star's no-fly disc (with a third to spare) runs along the disc's edge on
    /// the side it was passing instead, at the same speed.</summary>
    public static Vec2 Skirt(IReadOnlyList<StarBody> stars, Vec2 from, Vec2 wanted)
    {
        double speed = wanted.Length;
        if (speed < 1e-9) return wanted;
        var dir = wanted * (1 / speed);
        foreach (var star in stars)
        {
            var to = star.Centre - from;
            double along = to.X * dir.X + to.Y * dir.Y;
            if (along <= 0) continue;
            var miss = dir * along - to;
            double edge = star.NoFlyRadius * 1.3;
            if (miss.Length >= edge || to.Length < star.NoFlyRadius) continue;
            var side = miss.Length > 1e-9 ? miss * (1 / miss.Length) : new Vec2(-dir.Y, dir.X);
            var tangent = new Vec2(-to.Y, to.X) * (1 / to.Length);
            if (tangent.X * side.X + tangent.Y * side.Y < 0) tangent *= -1;
            return tangent * speed;
        }
        return wanted;
    }
}
