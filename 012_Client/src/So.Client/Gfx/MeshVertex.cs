using System.Numerics;
using System.Runtime.InteropServices;

namespace So.Client.Gfx;

/// <summary>
/// A textured mesh vertex: position, unit normal, and uv. Thirty-two bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct MeshVertex(Vector3 Position, Vector3 Normal, Vector2 Uv);

/// <summary>
/// A ship hull's vertex: position, outward unit normal, uv, and tangent with a
/// handedness sign in its w. Forty-eight bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct ShipVertex(
    Vector3 Position, Vector3 Normal, Vector2 Uv, Vector4 Tangent);
