/*
 * Immutable message records for ship boarding outcomes, fleet insurance settings and auction
 * listings. Each record is tagged with a message number from 835 to 840, and each property with a
 * field number. AuctionQuery carries only a command id. AuctionView holds lots that in turn nest
 * item lists, so MaxLength limits appear on strings and on both array levels.
 */
using System;

namespace So.Contracts;


[Message(835)]
public sealed record BoardResult
{
    [Field(1)] public uint TargetShipId { get; init; }
    [Field(2)] public BoardActionCode Action { get; init; }
    [Field(3)] public bool Success { get; init; }
    [Field(4)] public bool Cancelled { get; init; }
    [Field(5)] public bool Destroyed { get; init; }
    [Field(6)] public int Percent { get; init; }
    [Field(7)] public double Amount { get; init; }
    [Field(8)] public uint PrizeFleetId { get; init; }
}

[Message(836)]
public sealed record SetInsurance
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public uint FleetId { get; init; }
    [Field(3)] public bool KeepInsured { get; init; }
    [Field(4)] public bool PvpCover { get; init; }
    [Field(5)] public bool ReplaceIfUninsured { get; init; }
}

[Message(837)]
public sealed record LotItemInfo
{
    [Field(1, MaxLength = 64)] public string Item { get; init; } = "";
    [Field(2, MaxLength = 48)] public string Name { get; init; } = "";
    [Field(3)] public double Quantity { get; init; }
}

[Message(838)]
public sealed record AuctionLotInfo
{
    [Field(1)] public Guid LotId { get; init; }
    [Field(2, MaxLength = 64)] public string Title { get; init; } = "";
    [Field(3)] public uint SystemId { get; init; }
    [Field(4)] public uint BodyId { get; init; }
    /// <summary>
    /// The default empty array keeps Items non-null when no items are set, and MaxLength 32 applies
    /// to this array.
    /// </summary>
    [Field(5, MaxLength = 32)] public LotItemInfo[] Items { get; init; } = Array.Empty<LotItemInfo>();
    [Field(6)] public long TopBid { get; init; }
    [Field(7)] public long NextBid { get; init; }
    [Field(8)] public int Bids { get; init; }
    [Field(9)] public bool YouLead { get; init; }
    /// <summary>
    /// This value and AuctionView.NowUnixMs are both Unix milliseconds, so time left is EndsUnixMs
    /// minus NowUnixMs. For example, 1,000,060,000 minus 1,000,000,000 gives 60,000 ms.
    /// </summary>
    [Field(10)] public long EndsUnixMs { get; init; }
    [Field(11)] public long Value { get; init; }
    [Field(12)] public bool Sealed { get; init; }
    [Field(13)] public long YourBid { get; init; }
}

[Message(839)]
public sealed record AuctionQuery
{
    [Field(1)] public Guid CommandId { get; init; }
}

[Message(840)]
public sealed record AuctionView
{
    [Field(1, MaxLength = 64)] public AuctionLotInfo[] Lots { get; init; } = Array.Empty<AuctionLotInfo>();
    [Field(2)] public long NowUnixMs { get; init; }
    /// <summary>
    /// Watch defaults to an empty array rather than null, and MaxLength 10 applies to it.
    /// </summary>
    [Field(3, MaxLength = 10)] public string[] Watch { get; init; } = Array.Empty<string>();
}
