namespace So.Contracts;

/// One hull's overlay in one slot. `Target` is the parent scope the overlay is painted in:
/// "" = applies anywhere; otherwise the body/hull the overlay is specific to.
[Message(4200)]
public sealed record ShipLook
{
    [Field(1, MaxLength = 16)]
    public string Slot { get; init; } = "";

    [Field(2, MaxLength = 64)]
    public string AssetRef { get; init; } = "";

    /// <summary>
    /// Empty means the overlay applies in any scope. ShipSkin.In reads only empty targets, and
    /// ShipSkin.On needs an exact match.
    /// </summary>
    [Field(3, MaxLength = 64)]
    public string Target { get; init; } = "";
}

/// Station look, keyed by (SystemId, BodyId). Looks reuse ShipLook.
[Message(4400)]
public sealed record StationSkin
{
    [Field(1)]
    public uint SystemId { get; init; }

    [Field(2)]
    public uint BodyId { get; init; }

    /// <summary>
    /// Capped at 16 looks, the same limit ShipSkin.MaxLooks gives for hulls.
    /// </summary>
    [Field(3, MaxLength = 16)]
    public ShipLook[] Looks { get; init; } = Array.Empty<ShipLook>();

    [Field(4)]
    public int Seed { get; init; }
}

/// One system's stations.
[Message(4401)]
public sealed record StationSkins
{
    [Field(1)]
    public uint SystemId { get; init; }

    [Field(2, MaxLength = 64)]
    public StationSkin[] Stations { get; init; } = Array.Empty<StationSkin>();
}
