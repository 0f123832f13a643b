namespace So.Contracts;

using System;

/// <summary>The Races rooms: the competition structure, and the heat racing.</summary>
[Message(6301)]
public sealed record CompetitionsView
{
    /// <summary>The room's competitions: registration, the leaderboard, the staking.</summary>
    [Field(1, MaxLength = 32)]
    public required CompetitionInfo[] Competitions { get; init; } = Array.Empty<CompetitionInfo>();

    /// <summary>The state of heat racing; one per view.</summary>
    [Field(2, MaxLength = 1)]
    public required HeatInfo[] Heat { get; init; } = Array.Empty<HeatInfo>();

    /// <summary>Your bets.</summary>
    [Field(3, MaxLength = 16)]
    public required BetInfo[] Bets { get; init; } = Array.Empty<BetInfo>();

    /// <summary>The stake staked today.</summary>
    [Field(4)]
    public required long StakedToday { get; init; }

    /// <summary>The daily stake limit.</summary>
    [Field(5)]
    public required long StakeCap { get; init; }

    /// <summary>The race running on the Grand Prix course, or empty.</summary>
    [Field(6, MaxLength = 48)]
    public required string Running { get; init; } = "";
}
