using System.Numerics;
using System.Runtime.InteropServices;

namespace So.Client.Gfx;

/// <summary>
/// CPU-side billboard builder. Pure geometry, no GPU: the batch orients itself relative
/// to a camera the caller gives it in <see cref="Begin"/>. Three shapes for three jobs —
/// a round sprite for stars and dust, a streak for beams and bolts, a cone for thruster
/// plumes — because no single primitive reads as both "star" and "laser beam".
/// </summary>
public sealed class FxBatch
{
    private Vector3 _eye, _focus;
    private float _flat;
    private Vector3 _right, _up;

    public List<FxVertex> Vertices { get; } = [];

    /// <summary>
    /// Vertices built while this is set land in <see cref="ShipVertices"/> instead of
    /// <see cref="Vertices"/>.
    /// </summary>
    public bool ShipLayer
    {
        get;
        set;
    }

    public List<FxVertex> ShipVertices { get; } = [];

    public int Count => Vertices.Count + ShipVertices.Count;

    public void Begin(Vector3 eye, Vector3 focus, float flat, Vector3 right, Vector3 up)
    {
        _eye = eye;
        _focus = focus;
        _flat = flat;
        _right = right;
        _up = up;
        // Both layers are emptied here and nowhere else, so each Begin starts a fresh frame.
        Vertices.Clear();
        ShipVertices.Clear();
    }

    /// <summary>A camera-facing quad about <paramref name="at"/>.</summary>
    public void Sprite(Vector3 at, float radius, Vector4 colour)
    {
        Vector3 r = _right * radius;
        Vector3 u = _up * radius;
        Quad(at - r - u, at + r - u, at + r + u, at - r + u,
            new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1),
            colour, colour, 0f);
    }

    /// <summary>
    /// A camera-facing puff. The fractional part of <paramref name="seed"/> travels in the
    /// colour's alpha so overlapping puffs do not look like stamps of one another.
    /// </summary>
    public void Puff(Vector3 at, float radius, Vector3 colour, float seed)
    {
        Vector3 r = _right * radius;
        Vector3 u = _up * radius;
        // In C# the remainder keeps the sign of the seed, so 3.25 gives alpha 0.25 and -3.25 gives
        // -0.25.
        Vector4 c = new(colour, seed % 1f);
        Quad(at - r - u, at + r - u, at + r + u, at - r + u,
            new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1),
            c, c, 2f);
    }

    /// <summary>
    /// A plume pointing along <paramref name="dir"/>, spread sideways in the horizontal
    /// plane rather than turned to face the camera.
    /// </summary>
    public void Cone(Vector3 from, Vector3 dir, float length, float halfAngle, Vector4 colour)
    {
        // This is dir turned 90° in the horizontal plane, with no normalising. Spread and neck
        // therefore scale with dir's horizontal length, and a straight-up dir gives a zero-width
        // quad.
        Vector3 side = new(-dir.Z, 0f, dir.X);
        Vector3 tip = from + dir * length;
        // Clamping below π/2 keeps the tangent finite; tan(1.45) is about 8.2, so the far end is
        // at most about 16 lengths wide.
        Vector3 spread = side * (MathF.Tan(MathF.Min(halfAngle, 1.45f)) * length);
        // The near end keeps a narrow neck, so the plume does not show a wide flat base
        // where it meets the nozzle.
        Vector3 neck = side * 0.6f;
        Quad(from - neck, tip - spread, tip + spread, from + neck,
            new Vector2(0, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(0, 1),
            colour, colour, 3f);
    }

    /// <summary>
    /// A quad along <c>a→b</c>, its width running across the camera's view of the line so
    /// it reads as a stroke from any angle. The flat factor given to <see cref="Begin"/>
    /// leans that view direction by the offset from the focus point.
    /// </summary>
    public void Streak(Vector3 a, Vector3 b, float widthA, float widthB, Vector4 colourA, Vector4 colourB)
    {
        Vector3 axis = b - a;
        // A zero-length streak has no direction to stroke along and adds no vertices.
        if (axis.LengthSquared() < 1e-8f)
        {
            return;
        }
        Vector3 mid = (a + b) * .5f;
        Vector3 toEye = _eye - mid;
        // With flat 0 this is just the view direction from the midpoint. The cross product
        // vanishes when the line points at the eye.
        Vector3 perp = Vector3.Cross(axis, toEye + (mid - _focus) * _flat);
        if (perp.LengthSquared() < 1e-8f)
        {
            // The fallback is camera right, so a line seen end-on still gets some width.
            perp = _right;
        }
        else
        {
            perp = Vector3.Normalize(perp);
        }

        Quad(a - perp * widthA, b - perp * widthB, b + perp * widthB, a + perp * widthA,
            new Vector2(0, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(0, 1),
            colourA, colourB, 1f);
    }

    /// <summary>
    /// Mode tags the shape for the shader: 0 sprite, 1 streak, 2 puff, 3 cone. Colour cA goes on
    /// the p0/p3 edge and cB on the p1/p2 edge, which gives a streak its a→b gradient.
    /// </summary>
    private void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector2 t0, Vector2 t1, Vector2 t2, Vector2 t3, Vector4 cA, Vector4 cB, float mode)
    {
        List<FxVertex> dst = ShipLayer ? ShipVertices : Vertices;
        int at = dst.Count;
        // Growing the list once and writing through a span avoids six separate Adds. The span must
        // be taken after SetCount, because growing can move the backing array.
        CollectionsMarshal.SetCount(dst, at + 6);
        Span<FxVertex> tri = CollectionsMarshal.AsSpan(dst).Slice(at, 6);
        tri[0] = new FxVertex { Position = p0, Uv = t0, Colour = cA, Mode = mode };
        tri[1] = new FxVertex { Position = p1, Uv = t1, Colour = cB, Mode = mode };
        tri[2] = new FxVertex { Position = p2, Uv = t2, Colour = cB, Mode = mode };
        // There is no index buffer: triangles p0-p1-p2 and p0-p2-p3 repeat the shared corners.
        tri[3] = tri[0];
        tri[4] = tri[2];
        tri[5] = new FxVertex { Position = p3, Uv = t3, Colour = cA, Mode = mode };
    }
}
