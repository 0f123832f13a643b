using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;

namespace So.Assets.Procedural;

/// <summary>One asteroid vertex: position, normal and a four-component
/// data channel.</summary>
public readonly record struct AsteroidVertex(Vector3 Position, Vector3 Normal, Vector4 Data);

public sealed record AsteroidMesh(AsteroidVertex[] Vertices, uint[] Indices)
{
    /// <summary>
    /// Trailing indices short of a full triangle are ignored.
    /// </summary>
    public int TriangleCount => Indices.Length / 3;

    /// <summary>Mean vertex distance from the origin.</summary>
    public double MeanRadius => Vertices.Average(v => v.Position.Length());
    /// <summary>
    /// Throws on an empty Vertices array, as do MinRadius and MeanRadius.
    /// </summary>
    public double MaxRadius => Vertices.Max(v => v.Position.Length());
    public double MinRadius => Vertices.Min(v => v.Position.Length());

    /// <summary>FNV-1a over the packed vertex and index bytes: a stable
    /// content hash of the mesh.</summary>
    public ulong Hash()
    {
        ulong h = 14695981039346656037UL;
        // Hashes raw struct bytes, so changing AsteroidVertex layout or byte order changes the
        // hash.
        foreach (byte b in MemoryMarshal.AsBytes(Vertices.AsSpan()))
            h = (h ^ b) * 1099511628211UL;
        foreach (byte b in MemoryMarshal.AsBytes(Indices.AsSpan()))
            h = (h ^ b) * 1099511628211UL;
        return h;
    }
}
