namespace So.Contracts;

using System;

/// <summary>One of your bets: its stake, its odds at placement, and how it settled.</summary>
[Message(6304)]
public sealed record BetInfo
{
    /// <summary>The heat the bet was laid on.</summary>
    [Field(1)]
    public required long Heat { get; init; }

    /// <summary>The team backed, 0 or 1.</summary>
    [Field(2)]
    public required int Team { get; init; }

    /// <summary>The stake; refunded if the bet is void.</summary>
    [Field(3)]
    public required long Stake { get; init; }

    /// <summary>Odds times 1000, fixed at placement.</summary>
    [Field(4)]
    public required long OddsMilli { get; init; }

    /// <summary>Whether the heat has settled.</summary>
    [Field(5)]
    public required bool Settled { get; init; }

    /// <summary>The payout; meaningful once settled.</summary>
    [Field(6)]
    public required long Paid { get; init; }

    /// <summary>Whether the bet was refunded to the competitor.</summary>
    [Field(7)]
    public required bool Void { get; init; }
}
