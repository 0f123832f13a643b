using System.Numerics;

namespace So.Client.Gfx;

/// <summary>
/// One cell's impostor: a fixed world frame and a slot in the atlas. The frame is the
/// cell's horizontal footprint with a little apron and its vertical extent.
/// </summary>
public sealed class ImpostorCell
{
    public required int Slice { get; init; }
    public required Vector3 Centre { get; init; }

    /// <summary>Horizontal half-extent of the frame, world units.</summary>
    public required float Half { get; init; }
    /// <summary>World-space bottom of the frame.</summary>
    public required float Bottom { get; init; }
    /// <summary>World-space top of the frame.</summary>
    public required float Top { get; init; }

    /// <summary>True once a photograph of this cell is in its slice.</summary>
    public bool Ready { get; internal set; }

    /// <summary>
    /// The horizontal frame around a box: its centre, and half its wider horizontal side
    /// with a 5% apron, never below 0.001.
    /// </summary>
    public static (Vector3 Centre, float Half) Frame(Vector3 lo, Vector3 hi)
    {
        Vector3 centre = (lo + hi) * .5f;
        // Y plays no part. For example lo (0,0,0) and hi (10,5,4) give Half = 10 × 0.5 × 1.05 =
        // 5.25.
        float half = MathF.Max(0.001f, MathF.Max(hi.X - lo.X, hi.Z - lo.Z) * .5f * 1.05f);
        return (centre, half);
    }

    /// <summary>
    /// The orthographic bake matrix, looking straight down: world X and Z map onto the
    /// frame's clip x and y, and depth runs from one unit above <see cref="Top"/> to one
    /// unit below <see cref="Bottom"/>.
    /// </summary>
    public Matrix4x4 BakeViewProj()
    {
        // The +2 is the one-unit margin at each end. The clamp avoids dividing by zero or a
        // negative span when Top sits two or more below Bottom.
        float span = MathF.Max(0.001f, Top - Bottom + 2f);
        float far = Top + 1f;
        // These are row vectors, as System.Numerics uses. Clip z = (Top + 1 − y) / span, so y =
        // Top + 1 maps to 0 and y = Bottom − 1 maps to 1. Clip y = (Centre.Z − z) / Half, so
        // larger Z lies lower in the atlas.
        return new Matrix4x4(
            1f / Half, 0f, 0f, 0f,
            0f, 0f, -1f / span, 0f,
            0f, -1f / Half, 0f, 0f,
            -Centre.X / Half, Centre.Z / Half, far / span, 1f);
    }

    /// <summary>Quad → world: spread to the frame and centred on the cell.</summary>
    public Matrix4x4 QuadLocal =>
        Matrix4x4.CreateScale(Half) *
        Matrix4x4.CreateTranslation(Centre);
}
