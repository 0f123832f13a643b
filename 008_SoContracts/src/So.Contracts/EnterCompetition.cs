namespace So.Contracts;

using System;

/// <summary>Registers the competitor in a competition.</summary>
[Message(6305)]
public sealed record EnterCompetition
{
    /// <summary>The UUID echoed back for client-side correlation.</summary>
    [Field(1)]
    public required Guid CommandId { get; init; }

    /// <summary>The competition entered.</summary>
    [Field(2, MaxLength = 48)]
    public required string Competition { get; init; } = "";
}
