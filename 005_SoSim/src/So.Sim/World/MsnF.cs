using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.History;

namespace So.Sim.World;

public static class DarkZones
{
    public const double Radius = 1100;
    public const double EyeRange = 150;
    public const double DroneReach = 520;

    /// <summary>Sites on the system's primary body (body 0) of the darkening kinds.</summary>
    public static bool Darkens(PlacedSite site) =>
        site.BodyId == 0 && site.Kind is SiteKind.PeopleStation or SiteKind.Church or SiteKind.DebrisRing;

    /// <summary>One zone around each darkening site, centred where <paramref name="at"/> places it.</summary>
    public static IReadOnlyList<DarkZone> Of(IEnumerable<PlacedSite> sites, Func<PlacedSite, Vec2> at) =>
        [.. sites.Where(Darkens).Select(s => new DarkZone(at(s), Radius))];

    /// <summary>How deep a point is inside the union of spheres: 0 outside any, 1 at a centre.</summary>
    public static double Depth(IReadOnlyList<DarkZone> zones, Vec2 p)
    {
        double h = 0;
        foreach (var z in zones)
        {
            double d = (z.Centre - p).Length / z.Radius;
            if (d >= 1) continue;
            // Full depth out to 60% of the radius, then smoothstepped down to 0 at the rim. For
            // example, d = 0.8 gives t = 0.5 and a depth of 0.5.
            double t = d <= 0.6 ? 1 : 1 - (d - 0.6) / 0.4;
            // The deepest zone wins rather than a sum, so overlapping zones never exceed 1.
            h = Math.Max(h, t * t * (3 - 2 * t));
        }
        return h;
    }

    /// <summary>
    /// The share is clamped to 0..1, so the radius runs from 80 to 600.
    /// </summary>
    public static double DroneRadius(double share) => DroneReach * Math.Clamp(share, 0, 1) + 80;

    /// <summary>Whether a lamp at <paramref name="lamp"/> aimed at <paramref name="aim"/> lights <paramref name="p"/>: within range and inside the cone, or all-round.</summary>
    public static bool Covers(Vec2 lamp, int aim, Fitting.LightStats beam, Vec2 p)
    {
        var to = p - lamp;
        if (to.Length > beam.RangeM) return false;
        // Points under a metre from the lamp count as lit without an angle test. Any other point
        // must lie within half the cone angle of the aim.
        return beam.AllRound || to.Length < 1 || Math.Abs(FixedAngle.Delta(aim, FixedAngle.HeadingOf(to.X, to.Y))) <= FixedAngle.FromDegrees(beam.ConeDeg * 0.5);
    }
}
