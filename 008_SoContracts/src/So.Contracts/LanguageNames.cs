namespace So.Contracts;

/// <summary>One per-alien-language name layer on a system or body — a
/// faction-private name slot per ALIENS.md (UI-068): every proper name is a
/// column of renderings, one per language in the observer's reach.</summary>
[Message(6639)]
public sealed record NameLayer
{
    /// <summary>The language the observer reads this layer in.</summary>
    [Field(1)] public uint Language { get; init; }

    /// <summary>Whether the layer's name is annotated as historic.</summary>
    [Field(2)] public bool Historic { get; init; }

    /// <summary>The name as rendered in this layer's language.</summary>
    [Field(3)] public AlienText Native { get; init; }
}

/// <summary>The per-language name layers of one system, tagged with the
/// system's own id for the batched names query (same shape as
/// `BodySummary` batching).</summary>
[Message(6640)]
public sealed record SystemNameLayers
{
    [Field(1)] public uint SystemId { get; init; }

    /// <summary>
    /// Up to 12 layers, so one entry carries at most 12 languages for a system.
    /// </summary>
    [Field(2, MaxLength = 12)] public NameLayer[] Layers { get; init; } = [];

    /// <summary>The probe-derivation chain (UI-068). Empty on a system
    /// with no open probe.</summary>
    [Field(3, MaxLength = 200)] public string Why { get; init; } = "";
}

/// <summary>The names query: the systems whose language layers the client
/// wants (batched, same shape as `BodiesQuery`).</summary>
[Message(6641)]
public sealed record SystemNamesQuery
{
    /// <summary>
    /// At most 32 ids per query; more systems need several queries.
    /// </summary>
    [Field(1, MaxLength = 32)] public uint[] Systems { get; init; } = [];
}

/// <summary>The names reply: the requested systems' language layers, one
/// `SystemNameLayers` entry per requested id in the same order.</summary>
[Message(6642)]
public sealed record SystemNames
{
    /// <summary>
    /// Matched to Systems by position; the shared cap of 32 lets every query get a full reply in
    /// one message.
    /// </summary>
    [Field(1, MaxLength = 32)] public SystemNameLayers[] Entries { get; init; } = [];
}
