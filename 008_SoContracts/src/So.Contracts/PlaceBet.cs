namespace So.Contracts;

using System;

/// <summary>Lays a stake on the current heat. Capped per day; the odds are fixed here.</summary>
[Message(6306)]
public sealed record PlaceBet
{
    /// <summary>The UUID echoed back for client-side correlation.</summary>
    [Field(1)]
    public Guid CommandId { get; init; }

    /// <summary>The team backed, 0 (first) or 1 (second).</summary>
    [Field(2)]
    public int Team { get; init; }

    /// <summary>The stake.</summary>
    [Field(3)]
    public long Stake { get; init; }
}
