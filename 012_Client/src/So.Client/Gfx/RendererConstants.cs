using System.Numerics;

namespace So.Client.Gfx;

/// <summary>
/// Constant buffer layouts shared between C# and the shaders.
/// </summary>
public struct FrameConstants
{
    /// <summary>
    /// Order and sizes must match the shader's buffer. Each member fills one or four whole 16-byte
    /// registers: six matrices at 64 plus eleven vectors at 16 give 560 bytes.
    /// </summary>
    public Matrix4x4 ViewProj;
    public Vector4 LightDir;
    public Vector4 Ambient;
    public Matrix4x4 InvViewProj;
    public Vector4 CameraPos;
    public Vector4 CameraRight;
    public Vector4 CameraUp;
    public Vector4 Focus;
    public Vector4 Screen;
    public Vector4 Star;
    public Vector4 StarColour;
    public Matrix4x4 RelViewProj;
    public Matrix4x4 InvRelViewProj;
    public Vector4 EyeOffset;
    public Matrix4x4 SkyRelViewProj;
    public Matrix4x4 InvSkyRelViewProj;
    public Vector4 Layers;
}

/// <summary>
/// A black hole's constants, 80 bytes.
/// </summary>
public struct HoleConstants
{
    public Vector4 Centre;
    public Vector4 DiskNormal;
    public Vector4 DiskShape;
    public Vector4 DiskColour;
    public Vector4 Quality;
}

/// <summary>
/// One impostor instance, 80 bytes.
/// </summary>
public struct ImpostorInstance
{
    public Vector4 Row0;
    public Vector4 Row1;
    public Vector4 Row2;
    public Vector4 TintDamage;
    public Vector4 Extra;
}

/// <summary>
/// Per-object constants, 112 bytes.
/// </summary>
public struct ObjectConstants
{
    /// <summary>
    /// 64 bytes for the matrix plus three 16-byte vectors make the 112 bytes.
    /// </summary>
    public Matrix4x4 World;
    public Vector4 BaseColor;
    public Vector4 Emissive;
    public Vector4 TexParams;
    public Vector4 Extra;
}
