using System.Numerics;

namespace So.UI;

/// <summary>
/// Programmatic glyphs available for the <c>parts.icon</c> theme role. Every icon is
/// composed of <see cref="DrawList"/> primitives around a centre and takes its colour from
/// the caller, so a single role accent recolours every use of it and antialiasing is served
/// by the path tessellator rather than handled per icon. Angles are in radians, with zero
/// pointing right and positive angles running clockwise on screen (downward), matching the
/// control-space convention used throughout So.UI.
/// </summary>
public static class Icons
{
    /// <summary>Unit vector for an on-screen angle (radians, clockwise positive).</summary>
    private static Vector2 Dir(float angle) => new(MathF.Cos(angle), MathF.Sin(angle));

    /// <summary>Right-hand normal of a unit vector in the same on-screen orientation.</summary>
    private static Vector2 Perp(Vector2 d) => new(-d.Y, d.X);

    /// <summary>
    /// A ship seen from above at <paramref name="angle"/> (facing angle, clockwise), filled so
    /// the hull reads as a solid shape.
    /// </summary>
    public static void Ship(DrawList d, Vector2 centre, float size, float angle, uint color)
    {
        Vector2 dir = Dir(angle);
        Vector2 side = Perp(dir);
        Vector2 tip = centre + dir * size;
        // The tail sits 0.35·size behind centre, ahead of the wing roots at 0.75·size, so the hull
        // has a rear notch and is concave. It is drawn as two triangles on the tip–tail edge. For
        // size 10 at angle 0: tip (10,0), tail (−3.5,0), wings (−7.5,±7).
        Vector2 tail = centre - dir * (size * 0.35f);
        Vector2 wingA = centre - dir * (size * 0.75f) + side * (size * 0.7f);
        Vector2 wingB = centre - dir * (size * 0.75f) - side * (size * 0.7f);
        d.Triangle(tip, wingA, tail, color);
        d.Triangle(tip, tail, wingB, color);
    }

    /// <summary>Four-pointed diamond, for hazards and jump flags.</summary>
    public static void Diamond(DrawList d, Vector2 centre, float size, uint color, bool filled = false)
    {
        // The points go round the outline in order, so one span serves both the filled and the
        // closed-outline draw.
        Span<Vector2> p = stackalloc Vector2[4]
        {
            centre + new Vector2(0, -size), centre + new Vector2(size, 0),
            centre + new Vector2(0, size),  centre + new Vector2(-size, 0),
        };
        // The stroke width never drops below 1.5. At size 5, 0.22·5 = 1.1 is raised to 1.5.
        if (filled) d.ConvexFill(p, color);
        else d.Polyline(p, true, MathF.Max(1.5f, size * 0.22f), color);
    }

    /// <summary>Ring with a nub, for route waypoints.</summary>
    public static void JumpRoute(DrawList d, Vector2 centre, float size, float outward, uint color)
    {
        d.Ring(centre, size, MathF.Max(1.5f, size * 0.16f), color);
        d.Circle(centre, size * 0.38f, color);
        Vector2 dir = Dir(outward);
        // The nub starts at 1.3·size, beyond the ring's radius, so it stays visually detached from
        // the ring.
        d.Line(centre + dir * (size * 1.3f), centre + dir * (size * 1.9f), MathF.Max(1.5f, size * 0.16f), color);
    }

    /// <summary>Bag for salvage and loot.</summary>
    public static void Salvage(DrawList d, Vector2 centre, float size, uint color)
    {
        // Dir(−π/2) is (0,−1), straight up. With size 10, dir is (0,−10) and side is (7,0), so the
        // bag is 14 wide by 20 tall.
        Vector2 dir = Dir(-MathF.PI / 2) * size;
        Vector2 side = Perp(dir) * 0.7f;
        Span<Vector2> bag = stackalloc Vector2[4]
        {
            centre - dir - side, centre + dir - side, centre + dir + side, centre - dir + side,
        };
        float w = MathF.Max(1.5f, size * 0.18f);
        d.Polyline(bag, true, w, color);
        // The tie runs horizontally through the centre, between the two side edges.
        d.Line(centre - side, centre + side, w, color);
    }

    /// <summary>Single arrowhead pointing along <paramref name="angle"/>.</summary>
    public static void Arrowhead(DrawList d, Vector2 tip, float size, float angle, uint color)
    {
        Vector2 dir = Dir(angle);
        Vector2 side = Perp(dir);
        d.Triangle(tip, tip - dir * size + side * (size * 0.55f), tip - dir * size - side * (size * 0.55f), color);
    }

    /// <summary>Check mark, for completed progress steps.</summary>
    public static void Check(DrawList d, UiRect r, float thickness, uint color)
    {
        Span<Vector2> p = stackalloc Vector2[3]
        {
            new(r.X + r.W * 0.20f, r.Y + r.H * 0.52f),
            new(r.X + r.W * 0.42f, r.Y + r.H * 0.74f),
            new(r.X + r.W * 0.80f, r.Y + r.H * 0.28f),
        };
        d.Polyline(p, false, thickness, color);
    }

    /// <summary>Four corner brackets ([ and ]), for highlighting an element's bounds. Each
    /// bracket is a two-segment poly-line running parallel to its corner's edges.</summary>
    public static void Brackets(DrawList d, UiRect r, float length, float thickness, uint color)
    {
        Span<Vector2> seg = stackalloc Vector2[3];
        // dx and dy point inward from each corner, so both arms run along the rect's edges.
        ReadOnlySpan<(float x, float y, float dx, float dy)> corners =
        [
            (r.X, r.Y, 1, 1), (r.Right, r.Y, -1, 1), (r.Right, r.Bottom, -1, -1), (r.X, r.Bottom, 1, -1),
        ];
        foreach ((float x, float y, float dx, float dy) in corners)
        {
            seg[0] = new Vector2(x + dx * length, y);
            // The corner point is the middle vertex, so each bracket bends there.
            seg[1] = new Vector2(x, y);
            seg[2] = new Vector2(x, y + dy * length);
            d.Polyline(seg, false, thickness, color);
        }
    }
}
