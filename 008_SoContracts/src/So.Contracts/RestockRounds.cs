using System;

namespace So.Contracts;

// Port action: buy rounds at the station. Carries no quantity.
[Message(6622)]
public sealed record RestockRounds
{
    [Field(1)] public Guid CommandId { get; init; }
}

// Result: rounds taken, tonnes freed, credits spent, balance after.
[Message(6623)]
public sealed record RestockResult
{
    [Field(1)] public Guid CommandId { get; init; }
    /// <summary>
    /// Rounds and Tonnes may be fractional. Credits and Balance are whole amounts.
    /// </summary>
    [Field(2)] public double Rounds { get; init; }
    [Field(3)] public double Tonnes { get; init; }
    [Field(4)] public long Credits { get; init; }
    [Field(5)] public long Balance { get; init; }
    [Field(6)] public bool Short { get; init; }
}
