using System;

namespace So.Contracts;

/// <summary>The one command the bay bar sends: this body's standing order.</summary>
[Message(1200)]
public sealed record BayCommand
{
    /// <summary>
    /// Unique per command so a duplicate or replayed click is recognised rather than applied
    /// twice.
    /// </summary>
    [Field(1)]
    public Guid CommandId { get; init; }

    [Field(2)]
    public BayCommandCode Command { get; init; }

    /// <summary>
    /// Bay is a plain int and Families an int bitmask. Nothing in this contract bounds either, so
    /// any value can arrive.
    /// </summary>
    [Field(3)]
    public int Bay { get; init; }

    [Field(4)]
    public LaunchOnlyCode Only { get; init; }

    /// <summary>
    /// The free-berth send rule, as a bitmask.
    /// </summary>
    [Field(5)]
    public int Families { get; init; }
}
