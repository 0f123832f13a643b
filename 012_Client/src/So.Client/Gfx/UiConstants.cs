using System.Numerics;

namespace So.Client.Gfx;

/// <summary>
/// One effects vertex.
/// </summary>
public struct FxVertex
{
    /// <summary>
    /// These are all floats, so there is no padding: 12 + 8 + 16 + 4 gives a 40-byte stride, which
    /// the vertex layout must match.
    /// </summary>
    public System.Numerics.Vector3 Position;
    public System.Numerics.Vector2 Uv;
    public System.Numerics.Vector4 Colour;
    public float Mode;
}

/// <summary>
/// The screen overlay's constants, 96 bytes.
/// </summary>
public struct OverlayConstants
{
    public Matrix4x4 ToShip;
    public Vector4 Params;
    public Vector4 Extra;
}

/// <summary>
/// One icon instance of the shared billboard quad.
/// </summary>
public struct IconInstance
{
    public Vector4 Position;
    public Vector4 Forward;
    public Vector4 Right;
    public Vector4 Marks;
    public Vector4 Colour;
}
