using System;
using System.Collections.Generic;

namespace So.Sim.World;

/// <summary>
/// The playable edge -- doc/DESIGN_FACTIONS_III_THE_WORLD_OUTSIDE.md §1.5.
/// Past the edge a band slows outward movement and sheds what radial speed remains, and a guide
/// names the nearest place to land.
/// </summary>
public static class SystemEdge
{
    /// <summary>How deep the outer band runs -- a quarter sector, room to be guided and let go.</summary>
    public const double Band = 3000;
    /// <summary>The drag at the boundary itself.</summary>
    public const double Drag = 1;
    /// <summary>The share of the furthest anchored thing's reach the playable space carries past it.</summary>
    public const double MarginShare = 0.15;
    /// <summary>
    /// The margin is the larger of 15% and this floor. At far 30000 the floor wins (36000 over
    /// 34500). At far 50000 the share wins (57500).
    /// </summary>
    public const double MinMargin = 6000;
    /// <summary>How far out the guide to the nearest thing to land on begins.</summary>
    public const double WarnDistance = 4000;
    /// <summary>Beyond this the boundary reads as nonexistent (§1.5 CT-5).</summary>
    public const double FarFromEverything = 15000;

    /// <summary>
    /// The playable radius of a System: the furthest anchored thing's reach plus a margin, rounded up
    /// to the next hundred.
    /// </summary>
    public static double RadiusOf(StarSystem s)
    {
        // Every structure, every field, every body already on the sector's mesh, every body answering
        // for the radius -- one base: everything sits inside the cell that owns it (§1.5).
        double far = s.SectorRadius;
        foreach (var b in s.Bodies)
            far = Math.Max(far, b.Position.Length + b.Radius + 1500);
        foreach (var f in s.Belts)
            far = Math.Max(far, f.Centre.Length + Math.Max(f.RadiusAlong, f.RadiusAcross));
        foreach (var w in s.Wells)
            far = Math.Max(far, w.Centre.Length + w.ProximityRadius);
        foreach (var f in s.Fields)
            far = Math.Max(far, f.Centre.Length + f.Radius);
        return Math.Ceiling(Math.Max(far * (1 + MarginShare), far + MinMargin) / 100) * 100;
    }

    /// <summary>
    /// Stepped in cartesian coordinates after everything else (§1.5): the radial speed is scaled
    /// down past <paramref name="edge"/>, and whatever radial position remains is shed. Only the
    /// outward share of the movement slows -- drift across the edge, and a drive heading across the
    /// boundary, play at full speed (§1.5 movement-identical rule).
    /// </summary>
    public static Vec2 Apply(Vec2 position, Vec2 before, Vec2 after, double edge)
    {
        if (edge <= 0) return after;
        // Squared lengths settle the common inside case without a square root. Past here r > edge
        // > 0, so dividing by r is safe.
        double standoff = position.X * position.X + position.Y * position.Y;
        if (standoff <= edge * edge) return after;
        double r = Math.Sqrt(standoff);
        var outward = position * (1 / r);
        // deep reaches 1 halfway through the band (1500 past the edge) and 4 two full bands out.
        double deep = 2 * (r - edge) / Band;

        // What is moving outward, asked of the movement rather than the velocity.
        var moved = after - before;
        // Only the outward share of after minus before is cut. Movement along the edge or inward
        // passes untouched.
        double outwardMove = moved.X * outward.X + moved.Y * outward.Y;
        // From halfway through the band on, the whole outward share is removed.
        if (outwardMove > 0)
            after -= outward * (outwardMove * Math.Min(deep, 1));

        // What remains outward at the boundary is shed, more the deeper in the band.
        double radial = after.X * outward.X + after.Y * outward.Y;
        if (radial > 0)
            after -= outward * (radial * Math.Min(1, Drag * Math.Min(deep, 4) * (1.0 / SimConstants.SimulationTickHz)));
        return after;
    }

    /// <summary>
    /// A point held no further out than the playable space less <paramref name="margin"/>, pulled
    /// straight in toward the centre (§1.5).
    /// </summary>
    public static Vec2 Inside(Vec2 point, double edge, double margin)
    {
        if (edge <= 0) return point;
        // A margin at or beyond the edge pulls the point to the centre.
        double r = Math.Max(0, edge - margin), d = point.Length;
        return d > r ? point * (r / d) : point;
    }

    /// <summary>
    /// An edge of zero or less disables the warning entirely.
    /// </summary>
    public static bool Near(Vec2 position, double edge) => edge > 0 && position.Length >= edge - WarnDistance;

    /// <summary>
    /// The entry of a system where the space ahead is spoken for: the nearest thing a ship could
    /// usefully want to land on, and whether the ship is close enough to the wall to be told so, or
    /// far enough from everything that the course home passes the worry point. The ring answers "how
    /// close am I"; only this answers "where do I go" (§1.5 "The one thing left silent"). Null where
    /// the ring suffices.
    /// </summary>
    public readonly record struct Guide(uint Body, string Name, Vec2 Position, double Stop, bool NearEdge);

    public static Guide? GuideFrom(Vec2 position, double edge, IReadOnlyList<Body> bodies, double starKeepOut)
    {
        bool near = Near(position, edge);
        Body? station = null, other = null;
        double fromSurface = double.PositiveInfinity;
        foreach (var b in bodies)
        {
            // Distance is to the surface, so a point inside a body reads negative.
            double surface = (b.Position - position).Length - b.Radius;
            fromSurface = Math.Min(fromSurface, surface);
            if (b.Kind == BodyKind.Station && !b.NoDock)
            {
                // On equal distances the body met first is kept.
                if (station == null || surface < (station.Value.Position - position).Length - station.Value.Radius) station = b;
            }
            else if (b.Kind != BodyKind.Station)
            {
                if (other == null || surface < (other.Value.Position - position).Length - other.Value.Radius) other = b;
            }
        }
        // A guide is given only near the edge, or farther than FarFromEverything from every
        // surface. An empty body list leaves fromSurface infinite, so it always gets one.
        if (!near && fromSurface <= FarFromEverything) return null;
        // A dockable station wins over any nearer non-station. NoDock stations are never picked
        // but still count toward fromSurface.
        var nearest = station ?? other;
        // No landable body: the guide points at the system's heart, stopping short at the star's keep-out.
        return nearest is { } n ? new Guide(n.Id, n.Name, n.Position, n.Radius * 0.5, near)
            : new Guide(0, "", Vec2.Zero, starKeepOut + 2000, near);
    }
}
