/*
 * Declares immutable message records for broker commands and their results, price history queries
 * and replies, and carried deposits, each tagged with a message number and numbered fields.
 * BrokerCommand and BrokerResult share CommandId and Kind of the same types, and PriceHistoryQuery
 * and DepositCarried also carry a CommandId. PriceHistory nests PricePoint records in its Points
 * array.
 */
using System;

namespace So.Contracts;

[Message(1404)]
public sealed record BrokerCommand
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public BrokerCommandCode Kind { get; init; }
    [Field(3)] public uint SystemId { get; init; }
    [Field(4)] public uint BodyId { get; init; }
    /// <summary>
    /// Defaults to an empty string, so an instance built without setting Item holds no null; the
    /// field attribute declares a MaxLength of 64.
    /// </summary>
    [Field(5, MaxLength = 64)] public string Item { get; init; } = "";
    [Field(6)] public double Quantity { get; init; }
    [Field(7)] public long Price { get; init; }
    [Field(8)] public int Days { get; init; }
    [Field(9)] public bool Auction { get; init; }
    [Field(10)] public long Reserve { get; init; }
    [Field(11)] public Guid TargetId { get; init; }
    [Field(12)] public uint DeliverSystem { get; init; }
    [Field(13)] public uint DeliverBody { get; init; }
}

[Message(1405)]
public sealed record BrokerResult
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public BrokerCommandCode Kind { get; init; }
    [Field(3)] public long Credits { get; init; }
    [Field(4)] public long Fee { get; init; }
    [Field(5)] public double Quantity { get; init; }
    [Field(6)] public long Balance { get; init; }
}

[Message(1406)]
public sealed record PriceHistoryQuery
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public uint SystemId { get; init; }
    [Field(3)] public uint BodyId { get; init; }
    [Field(4, MaxLength = 64)] public string Commodity { get; init; } = "";
}

[Message(1407)]
public sealed record PriceHistory
{
    [Field(1)] public uint SystemId { get; init; }
    [Field(2)] public uint BodyId { get; init; }
    /// <summary>
    /// SystemId, BodyId and Commodity here mirror the fields of PriceHistoryQuery, with the same
    /// empty-string default and MaxLength of 64.
    /// </summary>
    [Field(3, MaxLength = 64)] public string Commodity { get; init; } = "";
    [Field(4)] public int Days { get; init; }
    /// <summary>
    /// Stored apart from Points; each PricePoint still carries a Volume value whatever this flag
    /// holds.
    /// </summary>
    [Field(5)] public bool HasVolume { get; init; }
    /// <summary>
    /// Starts as an empty array rather than null; the field attribute declares a MaxLength of 720
    /// elements.
    /// </summary>
    [Field(6, MaxLength = 720)] public PricePoint[] Points { get; init; } = [];
}

[Message(1408)]
public sealed record PricePoint
{
    [Field(1)] public long HourUnix { get; init; }
    [Field(2)] public double Bid { get; init; }
    [Field(3)] public double Ask { get; init; }
    [Field(4)] public double Volume { get; init; }
}

[Message(1409)]
public sealed record DepositCarried
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public long Amount { get; init; }
}
