using System;

namespace So.Contracts;

/// <summary>
/// Server → client: the calling player's job board — the current offers, how many jobs they may
/// take at once, the roll status and the mercenaries on offer. Sent in answer to a
/// <see cref="JobBoardQuery"/>.
/// </summary>
[Message(535)]
public sealed record JobBoard
{
    [Field(1)]
    public uint SystemId { get; init; }
    [Field(2)]
    public uint BodyId { get; init; }
    [Field(3, MaxLength = 32)]
    public JobInfo[] Offers { get; init; } = System.Array.Empty<JobInfo>();
    [Field(4)]
    public int MaxActive { get; init; }
    [Field(5)]
    public bool Exhausted { get; init; }
    [Field(6)]
    public uint TryInsteadSystem { get; init; }
    [Field(7)]
    public uint TryInsteadBody { get; init; }
    [Field(8)]
    public int TryInsteadClass { get; init; }
    /// <summary>
    /// Seconds since the Unix epoch.
    /// </summary>
    [Field(9)]
    public long RollEndsUnixSeconds { get; init; }
    /// <summary>A board handed over by a relay, not rolled here.</summary>
    [Field(10)]
    public bool Remote { get; init; }
    /// <summary>
    /// Empty rather than null when unset; MaxLength caps it at 8 offers.
    /// </summary>
    [Field(11, MaxLength = 8)]
    public MercenaryOfferInfo[] Mercenaries { get; init; } = System.Array.Empty<MercenaryOfferInfo>();
}
