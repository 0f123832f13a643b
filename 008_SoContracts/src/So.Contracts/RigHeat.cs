namespace So.Contracts;

using System;

/// <summary>Marshal tool: the next heat favours a team, whoever bets. Admin-only.</summary>
[Message(6307)]
public sealed record RigHeat
{
    /// <summary>The UUID echoed back for client-side correlation.</summary>
    [Field(1)]
    public Guid CommandId { get; init; }

    /// <summary>The team that wins the next heat: 0 or 1.</summary>
    [Field(2)]
    public int Team { get; init; }
}
