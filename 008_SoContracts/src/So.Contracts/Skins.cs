using System;

namespace So.Contracts;

/// <summary>
/// One ship skin in the pilot's collection.
/// </summary>
[Message(1007u)]
public sealed record OwnedSkin
{
    [Field(1, MaxLength = 64)] public string ItemId { get; init; } = "";
    [Field(2)] public SkinKindCode Kind { get; init; }
    [Field(3, MaxLength = 64)] public string HullType { get; init; } = "";
    [Field(4, MaxLength = 64)] public string Name { get; init; } = "";
    [Field(5, MaxLength = 64)] public string AssetRef { get; init; } = "";
    [Field(6)] public long AcquiredMs { get; init; }
    /// <summary>
    /// Defaults to "paint" when unset, the same default as SkinChoice.Slot.
    /// </summary>
    [Field(7, MaxLength = 16)] public string Slot { get; init; } = "paint";
}

/// <summary>
/// The skin a hull currently wears in one slot.
/// </summary>
[Message(1008u)]
public sealed record SkinChoice
{
    /// <summary>
    /// A hull can have one entry per slot, so HullType alone does not identify a choice.
    /// </summary>
    [Field(1, MaxLength = 64)] public string HullType { get; init; } = "";
    [Field(2, MaxLength = 64)] public string ItemId { get; init; } = "";
    [Field(3, MaxLength = 64)] public string AssetRef { get; init; } = "";
    [Field(4, MaxLength = 16)] public string Slot { get; init; } = "paint";
}

/// <summary>
/// Server → client: the pilot's ship-skin collection and what each hull currently wears.
/// </summary>
[Message(1009u)]
public sealed record OwnedSkins
{
    [Field(1, MaxLength = 4096)] public OwnedSkin[] Skins { get; init; } = [];
    [Field(2, MaxLength = 1024)] public SkinChoice[] Choices { get; init; } = [];
    [Field(3)] public int Seed { get; init; }
}

/// <summary>
/// Client → server: wear a skin in a slot of one hull.
/// </summary>
[Message(1010u)]
public sealed record ApplySkin
{
    /// <summary>Idempotency token.</summary>
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2, MaxLength = 64)] public string HullType { get; init; } = "";
    /// <summary>The skin to wear.</summary>
    [Field(3, MaxLength = 64)] public string ItemId { get; init; } = "";
    /// <summary>
    /// Unlike OwnedSkin and SkinChoice, this has no "paint" default, so a command built without
    /// setting Slot carries an empty string.
    /// </summary>
    [Field(4, MaxLength = 16)] public string Slot { get; init; } = "";
}
