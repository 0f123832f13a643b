using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.World;

/// <summary>
/// The layouts of DESIGN_EXOTIC_STARS.md -- the catalogue's curiosities working gravitationally, deliberately and
/// rarely. Everything the binary and multiple-star sections of the catalogue have specced that
/// DESIGN_BINARY_MULTIPLE_STARS.md does not apply: a wide binary, a trinary, a quadruple, a binary with a
/// red-dwarf companion, a Circumbinary orbit drawn wide, a seam whose two stars physically touch, a
/// secondary that generously fits within its neighbourhood, a Black Widow, a microquasar -- is composed
/// here.
///
/// Two things follow outside this file by design alone (doc §Where these layouts are assembled):
/// <list type="bullet">
/// <item>Every secondary is a catalogue class with its own Paths -- not one mechanism this file adds.</item>
/// <item>The planetary belt's keep-out widens to the far star's glare only where the two are Distant,
///   and Close and Convoluted belts keep theirs; widening unconditionally would dispossess Dagan Prime's
///   belt and shift every authored asteroid in the World.</item>
/// </list>
/// </summary>
public static class StrangeStars
{
    /// <summary>The distant star's class menu and the weight of each class.</summary>
    private static readonly (StarClass Class, double Weight)[] FarMenu =
    {
        (StarClass.M, 50),
        (StarClass.K, 25),
        (StarClass.WhiteDwarf, 8),
        (StarClass.BrownDwarf, 7),
        (StarClass.G, 6),
        (StarClass.F, 4),
    };

    /// <summary>How large an apparent star is at <paramref name="radius"/> -- the occlusion owed to someone near it.</summary>
    internal static double GlareOf(StarClass c, double radius) =>
        StarBody.IsRemnant(c) ? (c == StarClass.WhiteDwarf ? 1800 : 2200)
            : radius + Math.Max(600, radius * 0.5);

    /// <summary>
    /// The Distant subsystem's members and its fair radius at <paramref name="id"/> -- before landing, which
    /// placement owns and only the trinary and quadruple need (doc: the subsystem radius is taken at the unit
    /// vector). Every other member is heliocentric.
    /// </summary>
    internal static (int Angle, FarSite Site) PlanFar(uint id, StrangeKind kind)
    {
        var rng = StrangeKinds.Stream(id, kind, 250);

        // One distant star of Paths Menu A odds; a Quadruple's second is drawn from the same menu.
        int members = kind == StrangeKind.Quad ? 2 : 1;
        var cls = new StarClass[members];
        for (int m = 0; m < members; m++)
        {
            // The menu's weights sum to 100. A draw of 80 passes M (80-50=30) and K (30-25=5),
            // then lands on WhiteDwarf because 5 < 8.
            double w = rng.NextDouble() * FarMenu.Sum(x => x.Weight);
            cls[m] = FarMenu[^1].Class; // rounding alone can leave no pick for the menu's last class
            foreach (var (c, weight) in FarMenu) { if (w < weight) { cls[m] = c; break; } w -= weight; }
        }

        // Where the two sit relative to each other is known before anything is placed: laid diametrically
        // about the subsystem's centre and locked to the orbit.
        var members2 = new List<(StarClass Class, double Radius, Vec2 Local)>(members);
        int bearing = rng.NextAngle();
        var unit = new Vec2(FixedAngle.Cos(bearing), FixedAngle.Sin(bearing));
        if (members == 1) members2.Add((cls[0], StarBody.BaseRadius(cls[0]), Vec2.Zero));
        else
        {
            double r1 = StarBody.BaseRadius(cls[0]), r2 = StarBody.BaseRadius(cls[1]);
            double sep = (r1 + r2) * 0.9 + 600;
            // The far member's share of the separation, using radius squared as the weight, so the
            // larger member sits nearer the centre. With r1 = r2, m2 = 0.5 and each sits sep/2
            // out.
            double m2 = r1 * r1 / (r1 * r1 + r2 * r2);
            members2.Add((cls[0], r1, unit * (-sep * (1 - m2))));
            members2.Add((cls[1], r2, unit * (sep * m2)));
        }

        // The subsystem radius is the furthest reach of any member's glare from the subsystem
        // centre.
        double radius = members2.Max(m => m.Local.Length + GlareOf(m.Class, m.Radius));
        // One outer ring, or two with odds of 0.35.
        int outer = 1 + (rng.NextDouble() < 0.35 ? 1 : 0);
        // With radius 1000 and one outer ring, the extent is 1000 + 2100 + 1300 + 700 = 5100. A
        // second ring adds 2000.
        double extent = radius + 2100 + 2000 * (outer - 1) + 1300 + 700;
        // The bearing is drawn after every class and placement draw. Reordering any draw on this
        // stream changes the layout that every Id yields.
        return (rng.NextAngle(), new FarSite(Vec2.Zero, Math.Round(extent), Math.Round(radius), members2, outer));
    }

    /// <summary>The Distant subsystem's hot spot at its fair bearing and distance, the sector centre at its heart.</summary>
    public static FarSite? FarOf(StarSystem s) => FarOf(s, StrangeKinds.Of(s));

    internal static FarSite? FarOf(StarSystem s, StrangeKind kind)
    {
        if (!StrangeKinds.HasFarSite(kind)) return null;
        var (bearing, site) = PlanFar(s.Id, kind);
        // Pulls the site in from the sector's rim by its own radius plus 3000.
        double r = s.SectorRadius - site.Radius - 3000;
        var centre = new Vec2(Math.Round(FixedAngle.Cos(bearing) * r), Math.Round(FixedAngle.Sin(bearing) * r));
        return site with { Centre = centre };
    }

    /// <summary>
    /// The layout's stars, the first the system's own -- null where the kind keeps its one star and a
    /// companion, which BuildStars places. Called after the belt and well lists exist and before landing;
    /// the widow's and microquasar's stars are added later by the shared crossings, which see them here.
    /// </summary>
    internal static List<StarBody>? Layout(StarSystem s, StrangeKind kind, double free, double largest)
    {
        // Remnants keep their base radius. Any other star grows to 1.25 times `largest` when that
        // exceeds its base.
        double unit = StarBody.IsRemnant(s.Star)
            ? StarBody.BaseRadius(s.Star) : Math.Max(StarBody.BaseRadius(s.Star), largest * 1.25);

        switch (kind)
        {
            case StrangeKind.WideBinary:
            {
                var stars = new List<StarBody> { Primary(s, unit, free) };
                stars.AddRange(Far(s, kind));
                return stars;
            }

            case StrangeKind.Trinary:
            case StrangeKind.Quad:
            {
                // The primary is capped at half the free radius, leaving room for NearCompanion's
                // bands.
                var primary = Primary(s, Math.Min(unit, free * 0.5), free);
                var stars = new List<StarBody> { primary };
                var near = NearCompanion(s, primary, free);
                if (near != null) stars.Add(near);
                stars.AddRange(Far(s, kind));
                return stars;
            }

            case StrangeKind.MixedPair:
            {
                var star = Primary(s, unit, free);
                // With free 3000: d = 1650, orbit = 1300, r = 520. With free 1500: r = 25, below
                // 150, so there is no companion.
                double d = Math.Min(1900, free * 0.55);
                double orbit = free - d - 50;
                double r = Math.Min(520, orbit - 600);
                var stars = new List<StarBody> { star };
                if (r >= 150)
                {
                    // s.Id is a uint, so the product wraps modulo 2^32. That cannot change the
                    // result mod 65536, a full turn, so every Id keeps one fixed bearing.
                    int angle = (int)(s.Id * 40503 % 65536);
                    stars.Add(StarBody.FitAt(StarBody.Make(StarClass.M,
                        new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle)) * d, r, locked: true), free));
                }
                return stars;
            }

            case StrangeKind.Circumbinary: return Straddle(s, unit, free, 0.8, 1.35, CoolerClass(s.Star), companionIsSame: false);
            case StrangeKind.ContactBinary: return Straddle(s, StarBody.BaseRadius(s.Star), free, 0.85, 0.75, s.Star, companionIsSame: true);
            case StrangeKind.GlobularCluster: return Cluster(s, free);

            case StrangeKind.GiantNeutronPair:
            {
                var star = Primary(s, unit, free);
                // The upper bound is floored at 800. Math.Clamp throws when its minimum exceeds
                // its maximum.
                double d = Math.Clamp(star.HeatRadius + 1100, 800, Math.Max(800, free - 700));
                int angle = (int)(s.Id * 40503 % 65536);
                return [
                    star,
                    StarBody.FitAt(StarBody.Make(StarClass.NeutronStar,
                        new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle)) * d, StarBody.BaseRadius(StarClass.NeutronStar),
                        locked: true), free),
                ];
            }
        }

        return null;
    }

    /// <summary>The two crossings' stars and phenomenon hooks -- the shared ones every generated System owes regardless of kind.</summary>
    internal static void Hooks(StarSystem s, List<StarBody> stars, double free)
    {
        // ---- A Black Widow's star, offset from the heart and close (doc §9). ----
        if (s.Phenomena.Contains("black_widow"))
        {
            var heart = SpaceFields.WidowAt(s);
            var bw = StarBody.Make(StarClass.BrownDwarf, heart, 300, locked: true);
            // The widow is added only when its glare plus 300 clears every body and belt.
            // Otherwise the system keeps no widow star.
            if (s.Bodies.All(b => (b.Position - heart).Length > b.Radius + bw.GlareRadius + 300)
                && s.Belts.All(f => (f.Centre - heart).Length
                    > Math.Max(f.RadiusAlong, f.RadiusAcross) + bw.GlareRadius + 300))
            {
                stars.Add(bw);
            }
        }

        // The radio microquasar's compact companion, at the system's own bearing and close in.
        else if (s.Phenomena.Contains("microquasar"))
        {
            // This is the same per-Id bearing the other companions use.
            int a = (int)(s.Id * 40503 % 65536);
            double d = Math.Min(1700, free * 0.55);
            stars.Add(StarBody.FitAt(StarBody.Make(StarClass.M,
                new Vec2(FixedAngle.Cos(a), FixedAngle.Sin(a)) * d, 260, locked: true), free));
        }
    }

    private static StarBody Primary(StarSystem s, double baseR, double free)
        => StarBody.Fit(StarBody.Make(s.Star, Vec2.Zero, baseR), free);

    /// <summary>The Distant subsystem's members, the whole thing Centred and locked to the orbit.</summary>
    private static IEnumerable<StarBody> Far(StarSystem s, StrangeKind kind)
    {
        // Far is reached only for the kinds given a distant site, so FarOf must not return null
        // for them.
        var site = FarOf(s, kind)!;
        foreach (var (c, r, local) in site.Members)
            yield return StarBody.Make(c, site.Centre + local, r, locked: true);
    }

    /// <summary>
    /// A Trinary/Quadruple's near companion -- the near half of doc/DESIGN_BINARY_MULTIPLE_STARS.md's pair
    /// recipe, except the system's star stands in for the "primary": its class is the layout's, its radius
    /// the layout's, and the gravitational center is its placed position. Null where the body is too small
    /// to keep a companion meaningfully distinct (the separation would swallow the sizing band).
    /// </summary>
    internal static StarBody? NearCompanion(StarSystem s, StarBody primary, double free)
    {
        // With Radius 1000 and free 4000: sepMin = 150, and sepMax = min(450, 2550 / 2.25 = 1133)
        // = 450, which clears the 200 floor.
        double sepMin = primary.Radius * 0.15;                         // touch margin
        double sepMax = Math.Min(primary.Radius * 0.45,
            (free - primary.Radius - sepMin - 300) / 2.25);
        if (sepMax < primary.Radius * 0.2) return null;

        int angle = (int)(s.Id * 40503 % 65536);
        var unit = new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle));
        // The companion's radius is sepMax, so its near edge sits exactly sepMin off the primary's
        // surface. In the example above, sep = 1600.
        double sep = primary.Radius + sepMin + sepMax;
        var companion = StarBody.Make(CoolerClass(s.Star), unit * sep, sepMax, locked: true);
        // The glare is measured from the body's own centre, which sits `sep` from the pair's centre.
        return companion with { GlareRadius = Math.Min(companion.GlareRadius, free - sep) };
    }

    /// <summary>The next class cooler -- the companion's tier for a star in the doc's own class terms.</summary>
    internal static StarClass CoolerClass(StarClass c) => c switch
    {
        StarClass.O => StarClass.B,
        StarClass.B => StarClass.A,
        StarClass.A => StarClass.F,
        StarClass.F => StarClass.G,
        StarClass.G => StarClass.K,
        StarClass.K => StarClass.M,
        _ => c,
    };

    /// <summary>
    /// A straddle layout: the pair's barycenter at the heart, the primary and the second on either side of it
    /// along the system's bearing, both shrunk a step at a time until each one's glare fits within the free radius.
    /// </summary>
    private static List<StarBody> Straddle(StarSystem s, double r1, double free, double ratio, double gapFactor,
        StarClass second, bool companionIsSame)
    {
        int angle = (int)(s.Id * 40503 % 65536);
        var unit = new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle));
        double grow = 1;
        // Each pass scales both radii by 0.94. The last pass returns whatever fits, at about
        // 0.94^59 ≈ 2.6% of the starting size.
        for (int pass = 0; pass < 60; pass++)
        {
            double a = r1 * grow, b = r1 * ratio * grow;
            // The same-class pair spaced by a share of their summed radii; any other companion a margin clear of the primary.
            double sep = companionIsSame ? gapFactor * (a + b) : a + b + 0.35 * a;
            double m2 = a * a / (a * a + b * b);   // the larger at the near end, orbits share an angle
            var p1 = unit * (-sep * (1 - m2));
            var p2 = unit * (sep * m2);
            if ((p1.Length + GlareOf(s.Star, a) <= free && p2.Length + GlareOf(second, b) <= free) || pass == 59)
                return [StarBody.FitAt(StarBody.Make(s.Star, p1, a, false), free),
                        StarBody.FitAt(StarBody.Make(second, p2, b, locked: true), free)];
            grow *= 0.94;
        }
        return [];
    }

    /// <summary>
    /// A Globular Cluster: a small primary at the heart and two to five small companions spread evenly round a
    /// jittered ring, every second one drawn a little further in.
    /// </summary>
    private static List<StarBody> Cluster(StarSystem s, double free)
    {
        var rng = StrangeKinds.Stream(s.Id, StrangeKind.GlobularCluster, 193);
        // count is 3 to 6 including the primary, so there are 2 to 5 companions.
        int count = 3 + (int)(s.Id % 4);
        var star = StarBody.Fit(StarBody.Make(s.Star, Vec2.Zero, Math.Min(StarBody.BaseRadius(s.Star) * 0.5, 700)), free);
        var stars = new List<StarBody> { star };

        // count - 1 is at least 2, so the full turn is always split among the companions without
        // dividing by zero.
        int spacing = 65536 / (count - 1);
        int start = rng.NextAngle();
        for (int m = 1; m < count; m++)
        {
            double w = rng.NextDouble();
            var cls = w < 0.55 ? StarClass.M : w < 0.85 ? StarClass.K : StarClass.BrownDwarf;
            // Each companion is 28% to 42% of its class's base radius, rounded.
            double radius = Math.Round(StarBody.BaseRadius(cls) * (0.28 + 0.14 * rng.NextDouble()));
            // Even-numbered companions sit 400 further in. Every separation stays between 1100 and
            // 2300.
            double sep = Math.Clamp(free - radius - 680 - (m % 2 == 0 ? 400 : 0), 1100, 2300);
            // The jitter is within ±10% of the spacing, so neighbouring companions never swap
            // order round the ring.
            int angle = FixedAngle.Normalize(start + (m - 1) * spacing + (int)(spacing * 0.2 * (rng.NextDouble() - 0.5)));
            var unit = new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle));
            stars.Add(StarBody.FitAt(StarBody.Make(cls, unit * sep, radius, locked: true), free));
        }
        return stars;
    }
}
