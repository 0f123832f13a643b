namespace So.Client;

/// <summary>One ship type in the catalogue: its identity, level-of-detail meshes and texture locations,
/// with optional skin, paint and paint mask.</summary>
internal sealed record CatalogueShip(string Name, string Faction, int Number, string Role, string[] LodPaths, string TextureDir)
{
    /// <summary>
    /// Null when the ship has no skin; Paint stays null without paint.
    /// </summary>
    public string? SkinDir { get; init; }
    public string? Paint { get; init; }
    public PaintMaskLook Mask { get; init; }
}
