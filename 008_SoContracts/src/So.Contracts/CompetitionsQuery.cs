namespace So.Contracts;

using System;

/// <summary>Asks the Races server for the competition structure.</summary>
[Message(6300)]
public sealed record CompetitionsQuery
{
    /// <summary>The UUID echoed on the matching view.</summary>
    [Field(1)]
    public required Guid CommandId { get; init; }
}
