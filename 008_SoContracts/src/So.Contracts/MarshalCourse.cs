namespace So.Contracts;

using System;

/// <summary>Marshal tool: sets the behaviour of the Grand Prix course's bump systems.</summary>
[Message(6308)]
public sealed record MarshalCourse
{
    /// <summary>The UUID echoed back for client-side correlation.</summary>
    [Field(1)]
    public required Guid CommandId { get; init; }

    /// <summary>One mode per bump system.</summary>
    [Field(2, MaxLength = 6)]
    public required uint[] Systems { get; init; } = Array.Empty<uint>();
}
