namespace So.Assets;

/// <summary>
/// An instance's texture — a small encoded image carried inside the ship file and
/// bound by name against a faction's materials.
/// </summary>
public sealed record ShipImage(string Name, byte[] Encoded);

/// <summary>A ship asset extracted from the game data.</summary>
public sealed class ShipAsset
{
    /// <summary>
    /// Counts only whole triangles and treats every part's indices as a triangle list. A trailing
    /// one or two indices count for nothing.
    /// </summary>
    public int TriangleCount => Parts.Sum(p => p.Indices.Length / 3);

    /// <summary>
    /// These collections have no setter and start empty, so they are filled in place and never
    /// replaced.
    /// </summary>
    public List<ShipMaterialDef> Materials { get; } = [];
    public List<ShipPart> Parts { get; } = [];

    /// <summary>
    /// The carrier's hull sockets — the fitting locations that module art binds to
    /// (<see cref="ModulePlacement"/>).
    /// </summary>
    public List<ShipSocketDef> Sockets { get; } = [];

    /// <summary>The carrier's lights.</summary>
    public List<ShipLight> Lights { get; } = [];

    /// <summary>
    /// The instance's textures — one per named material the carrier node's mesh
    /// reaches, bound by name against a faction's materials.
    /// </summary>
    public List<ShipImage> Images { get; } = [];

    /// <summary>The decal canvases the carrier's node carries — empty for most ships.</summary>
    public List<ShipDecalEmpty> DecalEmpties { get; } = [];

    /// <summary>The animations of the carrier's mounted decals.</summary>
    public List<PartAnim> Anims { get; } = [];

    /// <summary>
    /// Externally-fitted modules, keyed by the fitted socket's name. The value is
    /// the module type fitted there.
    /// </summary>
    public Dictionary<string, string> ModuleTypes { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The carrier node's own skeleton. Its mesh's bone-keyed vertices are placed
    /// by these bones.
    /// </summary>
    public List<ShipMarker> Markers { get; } = [];
}
