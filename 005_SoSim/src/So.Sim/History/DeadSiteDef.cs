namespace So.Sim.History;

/// <summary>One catalog item. A Count above one places that many distinct systems, each with its own roll. An item with a Quest is anchored at that quest's site instead of being placed.</summary>
public sealed class DeadSiteDef
{
    public string Id { get; set; } = "";

    /// Kind names the site kind, as read by ParseKind.
    public string Kind { get; set; } = "";

    /// <summary>
    /// Parsed on every read. An unknown Kind throws when first placed, not when loaded.
    /// </summary>
    public SiteKind SiteKind => DeadBefore.ParseKind(Kind);

    public string Ref { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>
    /// Zero or less places nothing.
    /// </summary>
    public int Count { get; set; } = 1;

    public bool Dead { get; set; } = true;

    /// <summary>
    /// Only "middle" and "deep" are recognised. Anything else counts as near.
    /// </summary>
    public string From { get; set; } = "near";

    public bool Placeholder { get; set; }

    public string Title { get; set; } = "";

    public string Model { get; set; } = "";

    public PlateDef[] Plates { get; set; } = System.Array.Empty<PlateDef>();

    public string Scene { get; set; } = "";

    /// The single quest whose line anchors here, 0 if placed by roll.
    public int Quest { get; set; }

    public DangerMapDef? Map { get; set; }

    public VolumesDef? Volumes { get; set; }

    public string Card { get; set; } = "";
}
