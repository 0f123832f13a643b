using System.Numerics;

namespace So.Client.Mining;

/// <summary>
/// One asteroid's constants for the rock shader: its world matrix, rock and vein colours,
/// tiling/seed/target/time, ore, material and texture parameters.
/// </summary>
public struct RockConstants
{
    public Matrix4x4 World;
    public Vector4 RockColor;
    public Vector4 VeinColor;
    public Vector4 Params;
    public Vector4 OreParams;
    public Vector4 Material;
    public Vector4 TexParams;
    public Vector4 Extra;
}
