using System;
using System.Linq;

namespace So.Contracts;

/// The silhouette — self only. Implants in fitted order, with their
/// development stages.
[Message(1456)]
public sealed record AugmentView
{
    [Field(1, MaxLength = 8)] public string[] Implants { get; init; } = Array.Empty<string>();
    [Field(2, MaxLength = 16)] public string[] Development { get; init; } = Array.Empty<string>();
    [Field(3)] public int Slots { get; init; }
}

/// Fit ONE implant. The server takes NAMES from the client and DERIVES
/// every figure — the client never sends a bonus value it will persist.
[Message(1457)]
public sealed record InstallAugment
{
    [Field(1)] public Guid CommandId { get; init; }
    /// <summary>
    /// Only a name travels here. As the type comment says, every figure the server stores is
    /// derived from this name, never taken from the client.
    /// </summary>
    [Field(2, MaxLength = 64)] public string Item { get; init; } = "";
    /// The implant to displace when the slots are full — the player's
    /// choice.
    [Field(3, MaxLength = 64)] public string Replace { get; init; } = "";
}

/// <summary>
/// Removal identifies the implant by name alone, since this message carries no slot index.
/// </summary>
[Message(1458)]
public sealed record RemoveAugment
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2, MaxLength = 64)] public string Item { get; init; } = "";
}

// ── Overview layouts (server-stored presets) ──
[Message(1459)]
public sealed record RenameLayout
{
    [Field(1)] public Guid CommandId { get; init; }
    /// <summary>
    /// A layout is addressed by its slot number, and Name carries the new label.
    /// </summary>
    [Field(2)] public int Slot { get; init; }
    [Field(3, MaxLength = 64)] public string Name { get; init; } = "";
}

[Message(1460)]
public sealed record DeleteLayout
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public int Slot { get; init; }
}
