using System.Numerics;

namespace So.Client.Gfx;

public readonly partial struct SpaceCamera
{
    /// <summary>
    /// A camera over <paramref name="focus"/> showing <paramref name="viewWidth"/> metres across
    /// a <paramref name="width"/> x <paramref name="height"/> pixel view. It looks down at
    /// <paramref name="pitch"/> degrees (90 straight down; null takes <see cref="PitchFor"/>
    /// of the width) from the side <paramref name="yaw"/> degrees round from the south. The
    /// projection flattens towards orthographic with the pitch (<see cref="FlatFor"/>), or fully
    /// with <paramref name="flat"/>.
    /// </summary>
    public SpaceCamera(Vector3 focus, double viewWidth, int width, int height, double? pitch = null,
        bool flat = false, double yaw = 0)
    {
        Width = Math.Max(1, width);
        Height = Math.Max(1, height);
        ViewWidth = viewWidth;
        Focus = focus;
        Pitch = (float)((pitch ?? PitchFor(viewWidth)) * Math.PI / 180.0);
        Flat = flat ? 1f : FlatFor(Pitch);

        float aspect = Width / (float)Height;
        float distance = (float)(viewWidth / (2.0 * Math.Tan(FovY / 2.0) * aspect));
        float yawRad = (float)(yaw * Math.PI / 180.0);
        var ahead = new Vector3(MathF.Sin(yawRad), 0f, -MathF.Cos(yawRad));
        float cos = MathF.Cos(Pitch), sin = MathF.Sin(Pitch);
        EyeOffset = (-ahead * cos + Vector3.UnitY * sin) * distance;
        Eye = focus + EyeOffset;
        var up = ahead * sin + Vector3.UnitY * cos;

        View = Matrix4x4.CreateLookAt(Eye, focus, up);
        Right = new Vector3(View.M11, View.M21, View.M31);
        Up = new Vector3(View.M12, View.M22, View.M32);
        float near = MathF.Max(0.5f, distance * 0.01f);
        float far = MathF.Max(distance * 100f, 1_000_000f);
        Projection = Blended(FovY, aspect, distance, Flat, near, far);
        ViewProj = View * Projection;

        // Relative to the focus, so large coordinates keep their precision on the GPU.
        RelativeViewProj = Matrix4x4.CreateLookAt(EyeOffset, Vector3.Zero, up) * Projection;
        Matrix4x4.Invert(RelativeViewProj, out var invRel);
        InverseRelativeViewProj = invRel;

        // The sky turns with the camera but never moves: direction only, an ordinary perspective.
        SkyRelativeViewProj = Matrix4x4.CreateLookAt(Vector3.Zero, -EyeOffset, up)
            * Matrix4x4.CreatePerspectiveFieldOfView(FovY, aspect, 1f, 10_000_000f);
        Matrix4x4.Invert(SkyRelativeViewProj, out var invSky);
        InverseSkyRelativeViewProj = invSky;
    }
}
