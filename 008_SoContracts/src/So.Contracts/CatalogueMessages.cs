/*
 * Declares four sealed, init-only records tagged with Message numbers 4904 to 4907. Field ordinals
 * restart at 1 in each record. Properties marked required must be set when the record is created.
 * The rest default to an empty string, an empty array or zero.
 */
using System;

namespace So.Contracts;

[Message(4904)]
public sealed record HeadlineGoodsInfo
{
    [Field(1)] public required long HeadlineId { get; init; }
    [Field(2, MaxLength = 64)] public string Item { get; init; } = "";
    [Field(3)] public required int Direction { get; init; }
}

[Message(4905)]
public sealed record FrontDemandInfo
{
    [Field(1)] public required uint SystemId { get; init; }
    [Field(2)] public required double Demand { get; init; }
}

[Message(4906)]
public sealed record TrendInfo
{
    [Field(1)] public required uint SystemId { get; init; }
    [Field(2)] public required uint BodyId { get; init; }
    [Field(3, MaxLength = 64)] public string Item { get; init; } = "";
    [Field(4)] public required int Direction { get; init; }
    [Field(5)] public long SeenUnix { get; init; }
}

[Message(4907)]
public sealed record SetAuctionWatch
{
    [Field(1)] public required Guid CommandId { get; init; }
    /// <summary>
    /// Starts as an empty array rather than null. Here MaxLength is set on an array of strings, not
    /// on a single string.
    /// </summary>
    [Field(2, MaxLength = 10)] public string[] Filters { get; init; } = [];
}
