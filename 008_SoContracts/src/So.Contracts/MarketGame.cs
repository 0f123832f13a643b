/*
 * Defines two market messages with numbered fields: a wallet snapshot of balances and hold
 * settings, and a query that carries only a command identifier.
 */
using System;

namespace So.Contracts;

/// <summary>The player's wallet state.</summary>
[Message(300)]
public sealed record Wallet
{
    [Field(order: 1)]
    public long Credits { get; init; }

    [Field(order: 2)]
    public long Carried { get; init; }

    [Field(order: 3)]
    public int HoldMinutes { get; init; }

    [Field(order: 4)]
    public bool HoldChain { get; init; }

    [Field(order: 5)]
    public long StarterHeld { get; init; }
}

/// <summary>Request to re-send the wallet.</summary>
[Message(301)]
public sealed record MarketQuery
{
    /// <summary>
    /// The query's only field; the Guid type here is why System is imported.
    /// </summary>
    [Field(order: 1)]
    public Guid CommandId { get; init; }
}
