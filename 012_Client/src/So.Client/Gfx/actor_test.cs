/*
 * Defines a space camera that blends between perspective and a flattened, near-orthographic
 * projection. `PitchFor` picks a tilt from the visible width on a log scale, and `FlatFor` turns
 * that tilt into a flatness factor. `Blended` builds a projection matrix from that factor. The
 * instance members project world points to pixels, cast rays and size spheres, scaling each eye
 * offset by `1 - Flat` so that rays become parallel as flatness nears 1. `Frame` packs the
 * matrices and scalars into shader constants.
 */
using System.Numerics;

namespace So.Client.Gfx;

public readonly partial struct SpaceCamera
{
    /// <summary>
    /// 32 degrees, stored in radians.
    /// </summary>
    public const float FovY = (float)(32.0 * Math.PI / 180.0);

    public const double TacticalPitch = 55;
    public const double OverviewPitch = 85;
    public const double FlightPitch = 78;
    public const double TopDownPitch = 90;

    public const double TacticalWidth = 150.0;
    public const double OverviewWidth = 3500.0;

    /// <summary>
    /// Interpolates on log width with smoothstep. A width of 150 gives 55°, 3500 gives 85°, and the
    /// geometric mean of about 725 gives u = 0.5 and so 70°. Widths outside that range clamp to the
    /// end pitches.
    /// </summary>
    public static double PitchFor(double viewWidth)
    {
        double u = Math.Clamp((Math.Log(viewWidth) - Math.Log(TacticalWidth)) / (Math.Log(OverviewWidth) - Math.Log(TacticalWidth)), 0, 1);
        u = u * u * (3 - 2 * u);
        return TacticalPitch + (OverviewPitch - TacticalPitch) * u;
    }

    public const float FlatFromPitch = 60f;

    public const float FlatFullPitch = 72f;

    /// <summary>
    /// The pitch arrives in radians and is converted to degrees. Up to 60° the result is 0, from
    /// 72° it is 1, and 66° gives 0.5, eased by smoothstep.
    /// </summary>
    public static float FlatFor(float pitch)
    {
        float u = Math.Clamp((pitch * 180f / MathF.PI - FlatFromPitch) / (FlatFullPitch - FlatFromPitch), 0f, 1f);
        return u * u * (3f - 2f * u);
    }

    public const float FlatBehind = 20000f;

    /// <summary>
    /// The matrix's w column gives w = flat·distance − (1 − flat)·z_view. With flat 0 this is
    /// ordinary perspective, and at flat 1 w is the constant `distance`, so there is no perspective
    /// division. `behind` pushes the near plane back past the eye, capped at `FlatBehind`.
    /// </summary>
    public static Matrix4x4 Blended(float fovY, float aspect, float distance, float flat, float near, float far)
    {
        if (flat <= 0f)
        {
            return Matrix4x4.CreatePerspectiveFieldOfView(fovY, aspect, near, far);
        }

        float cot = 1f / MathF.Tan(fovY * 0.5f);
        float sx = cot / aspect;
        float orth = 1f - flat;
        float behind = orth <= 0f ? FlatBehind : MathF.Min(FlatBehind, 0.5f * flat * distance / orth);
        float p0 = orth * near - behind;
        float sA = (orth * far + flat * distance) / (p0 - far);
        return new Matrix4x4(
            sx, 0, 0, 0,
            0, cot, 0, 0,
            0, 0, sA, -orth,
            0, 0, sA * p0, flat * distance);
    }

    public Matrix4x4 View { get; }

    public Matrix4x4 Projection { get; }

    public Matrix4x4 ViewProj { get; }

    public Matrix4x4 RelativeViewProj { get; }

    public Matrix4x4 InverseRelativeViewProj { get; }

    public Matrix4x4 SkyRelativeViewProj { get; }

    public Matrix4x4 InverseSkyRelativeViewProj { get; }

    public Vector3 EyeOffset { get; }

    public Vector3 Eye { get; }

    public Vector3 Focus { get; }

    public Vector3 Right { get; }

    public Vector3 Up { get; }

    public float Pitch { get; }

    public float Flat { get; }

    public bool ShipsOnTop => Flat >= 0.5f;

    public double ViewWidth { get; }

    public int Width { get; }

    public int Height { get; }

    /// <summary>
    /// For example, a width of 1500 px across 150 m gives 10 pixels per metre.
    /// </summary>
    public double PixelsPerMetre => Width / ViewWidth;

    /// <summary>
    /// Lowers a plane point by `depth` and shifts it along z by depth / tan(`Pitch`). At a 90°
    /// pitch the shift is about zero.
    /// </summary>
    public Vector3 Registered(double x, double y, double depth) => new((float)x, (float)-depth, (float)(-y - depth / Math.Tan(Pitch)));

    /// <summary>
    /// At Flat 1 every ray equals −`EyeOffset`, giving parallel view rays.
    /// </summary>
    public Vector3 ViewRay(Vector3 world) => Vector3.Normalize((world - Focus) * (1 - Flat) - EyeOffset);

    public float EyeDistanceTo(Vector3 world)
    {
        float d = 1 - Flat;
        // When the view is fully flat there is no finite eye, so the result is infinity.
        return d > 1e-6f ? ((world - Focus) * d - EyeOffset).Length() / d : float.PositiveInfinity;
    }

    /// <summary>
    /// `h` is half the view height at the eye's distance. The origin is an offset on the focus
    /// plane, and the direction blends that slope in by `1 - Flat`.
    /// </summary>
    public (Vector3 Origin, Vector3 Dir) PixelRay(Vector2 px)
    {
        float ndcX = px.X / Width * 2 - 1, ndcY = 1 - px.Y / Height * 2;
        float h = EyeOffset.Length() * MathF.Tan(FovY / 2);
        Vector3 slope = Right * (ndcX * h * (Width / (float)Height)) + Up * (ndcY * h);
        return (slope, Vector3.Normalize(slope * (1 - Flat) - EyeOffset));
    }

    public float? SphereRadiusPx(Vector3 centre, float radius)
    {
        float sin = radius / EyeDistanceTo(centre);
        // When the eye is inside the sphere (sin ≥ 1), or the centre does not project, no radius
        // is returned.
        if (sin >= 1f || Project(centre) is not { } c)
        {
            return null;
        }

        // Offsets along Up to the silhouette tangent point. For example, radius 1 at distance 2
        // gives sin 0.5 and rim ≈ 1.155.
        float rim = radius / MathF.Sqrt(1 - sin * sin);
        return Project(centre + Up * rim) is { } r ? Vector2.Distance(c, r) : null;
    }

    public Vector2? Project(Vector3 world)
    {
        Vector4 clip = Vector4.Transform(new Vector4(world, 1), ViewProj);
        // Points at or behind the eye have w near or below zero and would flip on division, so
        // they return null.
        if (clip.W <= 1e-3f)
        {
            return null;
        }

        return new Vector2((clip.X / clip.W * 0.5f + 0.5f) * Width, (0.5f - clip.Y / clip.W * 0.5f) * Height);
    }

    /// <summary>
    /// Plane y maps to world −z and height maps to world y, which matches the axes used by
    /// `Registered`.
    /// </summary>
    public Vector2? ProjectPlane(double x, double y, double height = 0)
    {
        return Project(new Vector3((float)x, (float)height, (float)-y));
    }

    /// <summary>
    /// The w components carry extra scalars, including time, pixels per metre, view width, pitch
    /// and Flat, so the shader gets them without extra fields.
    /// </summary>
    public FrameConstants Frame(double time)
    {
        Matrix4x4.Invert(ViewProj, out Matrix4x4 invViewProj);
        return new FrameConstants
        {
            ViewProj = ViewProj,
            InvViewProj = invViewProj,
            LightDir = new Vector4(Vector3.Normalize(new Vector3(0.82f, -0.48f, 0.30f)), 2f * WorldScene.LightScale),
            Ambient = new Vector4(0.10f, 0.11f, 0.13f, 0f),
            CameraPos = new Vector4(Eye, (float)time),
            CameraRight = new Vector4(Right, (float)PixelsPerMetre),
            CameraUp = new Vector4(Up, (float)ViewWidth),
            Focus = new Vector4(Focus, Pitch),
            Screen = new Vector4(Width, Height, 1f / Width, 1f / Height),
            Star = WorldScene.StarKeyLight,
            RelViewProj = RelativeViewProj,
            InvRelViewProj = InverseRelativeViewProj,
            EyeOffset = new Vector4(EyeOffset, Flat),
            SkyRelViewProj = SkyRelativeViewProj,
            InvSkyRelViewProj = InverseSkyRelativeViewProj,
        };
    }
}
