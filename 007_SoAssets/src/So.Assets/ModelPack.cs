using System.Numerics;

namespace So.Assets;

/// <summary>
/// A self-contained model: everything needed to draw one asset, with no
/// references back to the glTF it came from. Parts are kept separate rather
/// than merged.
/// </summary>
public sealed class ModelPack
{
    /// <summary>
    /// Materials refer to these by index, and a BaseColorTexture of -1 means no texture.
    /// </summary>
    public List<PackTexture> Textures { get; } = [];
    /// <summary>
    /// Parts refer to these by index, and a Material of -1 means none.
    /// </summary>
    public List<PackMaterial> Materials { get; } = [];
    /// <summary>
    /// Level 0 of Lod. TriangleCount sums only these and ignores the reduced levels.
    /// </summary>
    public List<PackPart> Parts { get; } = [];
    public List<PackSocket> Sockets { get; } = [];

    /// <summary>
    /// Reduced copies of the parts, one list per coarser level, finest first. An
    /// empty list means this asset has no reduced levels.
    /// </summary>
    public List<List<PackPart>> Lods { get; } = [];

    /// <summary>Levels available, including the full one.</summary>
    public int LodCount => 1 + Lods.Count;

    /// <summary>The geometry for one level: 0 is full, handed out as-is.</summary>
    public IReadOnlyList<PackPart> Lod(int level) =>
        level == 0 ? Parts : Lods[level - 1];

    /// <summary>
    /// Key/value provenance. Keys are sorted ordinally so the written order does
    /// not depend on insertion order.
    /// </summary>
    public SortedDictionary<string, string> Metadata { get; } =
        new(StringComparer.Ordinal);

    /// <summary>Triangles across every part, for status and cost checks.</summary>
    public int TriangleCount => Parts.Sum(p => p.TriangleCount);
}
