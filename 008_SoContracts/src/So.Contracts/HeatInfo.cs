namespace So.Contracts;

using System;

/// <summary>The state of team heat racing.</summary>
[Message(6303)]
public sealed record HeatInfo
{
    /// <summary>Heat number.</summary>
    [Field(1)]
    public required long Heat { get; init; }

    /// <summary>The heat's start, as Unix seconds.</summary>
    [Field(2)]
    public required long StartsUnixSeconds { get; init; }

    /// <summary>The heat's end, as Unix seconds.</summary>
    [Field(3)]
    public required long EndsUnixSeconds { get; init; }

    /// <summary>The two teams, 0 and 1.</summary>
    [Field(4, MaxLength = 2)]
    public required string[] Teams { get; init; } = Array.Empty<string>();

    /// <summary>Each team's odds times 1000; lower means more likely.</summary>
    [Field(5, MaxLength = 2)]
    public required long[] OddsMilli { get; init; } = Array.Empty<long>();

    /// <summary>Each team's lap in the last heat.</summary>
    [Field(6, MaxLength = 2)]
    public required long[] LastLaps { get; init; } = Array.Empty<long>();

    /// <summary>The team that won the last heat.</summary>
    [Field(7)]
    public required int LastWinner { get; init; }
}
