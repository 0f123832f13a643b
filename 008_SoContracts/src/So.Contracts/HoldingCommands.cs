using System;

namespace So.Contracts;

/// <summary>Command 2704 — hold / size / skim a standing market budget.</summary>
[Message(2704u)]
public sealed record HoldingBudgetCommand
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public HoldingBudgetCode Kind { get; init; }
    [Field(3)] public uint SystemId { get; init; }
    [Field(4)] public uint BodyId { get; init; }
    [Field(5)] public long Amount { get; init; }
}

/// <summary>Command 2705 — courier pods to propagate colonisation.</summary>
[Message(2705u)]
public sealed record CourierColonists
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public int Pods { get; init; }
    [Field(3)] public uint ToSystem { get; init; }
    [Field(4)] public uint ToBody { get; init; }
}

/// <summary>Command 2707 — found a station.</summary>
[Message(2707u)]
public sealed record FoundStation
{
    /// <summary>
    /// This command's only field is its CommandId, so no location or target travels with it.
    /// </summary>
    [Field(1)] public Guid CommandId { get; init; }
}

/// <summary>Command 2703 — query the title offers, optionally refreshing them.</summary>
[Message(2703u)]
public sealed record TitleOffersQuery
{
    /// <summary>
    /// Unlike the commands above, this query carries no CommandId, and Refresh defaults to false,
    /// so a bare query asks for the offers without refreshing them.
    /// </summary>
    [Field(1)] public bool Refresh { get; init; }
}
