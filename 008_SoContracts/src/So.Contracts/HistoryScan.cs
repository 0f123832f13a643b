using System.Buffers;

namespace So.Contracts;

/// <summary>Request the player's standing racial-history survey of a system.</summary>
[Message(1150)]
public sealed record HistoryScan
{
    /// <summary>Command id.</summary>
    [Field(1)] public Guid CommandId { get; init; }
}
