using System;

namespace So.Contracts;

/// <summary>Client → server: request the actor's current standings.</summary>
[Message(1500)]
public sealed record StandingQuery
{
    /// <summary>
    /// The only field: the query has no filter and asks for every current standing.
    /// </summary>
    [Field(1)] public Guid CommandId { get; init; }
}
