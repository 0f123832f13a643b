using System;

namespace So.Contracts;

/// <summary>
/// 304: one cargo line — a commodity and its tonnes.
/// </summary>
[Message(304)]
public sealed record CargoLine
{
    [Field(1, MaxLength = 64)] public string Commodity { get; init; } = "";
    [Field(2)] public double Tonnes { get; init; }
}

/// <summary>
/// 305: one buy or sell order for a commodity.
/// </summary>
[Message(305)]
public sealed record TradeOrder
{
    [Field(1)] public Guid CommandId { get; init; }
    /// <summary>
    /// Commodity is capped at 64 in CargoLine, TradeOrder and TradeResult alike, so a name that
    /// fits one fits the others.
    /// </summary>
    [Field(2, MaxLength = 64)] public string Commodity { get; init; } = "";

    [Field(3)] public double Tonnes { get; init; }
    /// <summary>
    /// True sells and false buys; TradeResult carries the same flag.
    /// </summary>
    [Field(4)] public bool Sell { get; init; }
    [Field(5)] public double LimitPrice { get; init; }

    /// <summary>
    /// The socket fits the order asks for; empty is the bare order.
    /// </summary>
    [Field(6, MaxLength = 64)] public string FitSocket { get; init; } = "";

    /// <summary>
    /// Consign it rather than take the spot price.
    /// </summary>
    [Field(7)] public bool Consign { get; init; }
}

/// <summary>
/// 306: the settled order. `Balance` is the pilot's balance after it.
/// </summary>
[Message(306)]
public sealed record TradeResult
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2, MaxLength = 64)] public string Commodity { get; init; } = "";
    [Field(3)] public double Tonnes { get; init; }
    [Field(4)] public bool Sell { get; init; }
    /// <summary>
    /// Credits, Fee and Balance are whole longs, while the order's LimitPrice is a double.
    /// </summary>
    [Field(5)] public long Credits { get; init; }

    [Field(6)] public long Fee { get; init; }
    [Field(7)] public long Balance { get; init; }
}
