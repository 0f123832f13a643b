using System.Buffers.Binary;
using System.Numerics;
using System.Text.Json;
using SharpGLTF.Schema2;

namespace So.Assets;

/// <summary>A source image, kept as its encoded bytes.</summary>
public sealed record PackTexture(string Name, byte[] EncodedImage);

public sealed record PackMaterial(string Name, Vector4 BaseColorFactor, Vector3 EmissiveFactor, int BaseColorTexture);

/// <summary>One vertex is 8 floats — position, normal, UV; UVs are (0,0) when the source part has none. <see cref="Transform"/>
/// is the node's world matrix. <see cref="Indices"/> are uint in memory.</summary>
public sealed record PackPart(string Name, Matrix4x4 Transform, int Material, bool HasUv, float[] Vertices, uint[] Indices)
{
    /// <summary>
    /// 3 position + 3 normal + 2 UV floats; VertexCount and the Vertices layout depend on this.
    /// </summary>
    public const int FloatsPerVertex = 8;
    /// <summary>
    /// Integer division drops a trailing partial vertex, e.g. 20 floats give 2 vertices.
    /// </summary>
    public int VertexCount => Vertices.Length / FloatsPerVertex;
    /// <summary>
    /// Indices past the last full triangle are not counted.
    /// </summary>
    public int TriangleCount => Indices.Length / 3;
    public PartEncoding Encoding { get; init; }
    public (Vector3, Vector3)? QuantBounds { get; init; }
}
/// <summary>An authored node that is not a mesh and whose extras declare a socket_type.</summary>
public sealed record PackSocket(string Name, Matrix4x4 Transform, string ExtrasJson);
