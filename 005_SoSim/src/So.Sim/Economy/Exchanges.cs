/*
 * Declares immutable exchange entries (a buy goal, a travel offer and a delivery contract) and an
 * Outcome that reports whether a posting was accepted and gathers what it produced. Entries are
 * records with init-only properties, so an edit yields a new instance, and EntryChange pairs the
 * before and after instances under one Id, either side nullable.
 */
using System.Collections.Generic;

namespace So.Sim.Economy;

/// A goal to buy a commodity.
public sealed record StockTarget : ExchangeEntry
{
    /// <summary>
    /// required means any object initializer must set Item or the code will not compile.
    /// </summary>
    public required string Item { get; init; }

    public double Target { get; init; }

    public long MaxPrice { get; init; }

    public long SecondPrice { get; init; }

    public long Allowance { get; init; }

    public long Spent { get; init; }

    public long LastFilled { get; init; }

    public bool Planet { get; init; }
}

/// An offer to take someone somewhere at a price.
public sealed record Relocation : ExchangeEntry
{
    public uint FleetId { get; init; }

    public uint ToSystem { get; init; }

    public uint ToBody { get; init; }

    public long Fee { get; init; }

    public long Arrives { get; init; }
}

/// An offer to carry goods somewhere, with a deposit.
public sealed record DeliveryContract : ExchangeEntry
{
    public required string Item { get; init; }

    public double Quantity { get; init; }

    public uint ToSystem { get; init; }

    public uint ToBody { get; init; }

    public long Reward { get; init; }


    public long Ends { get; init; }

    public ContractState State { get; init; }

    public System.Guid? Carrier { get; init; }

    public long TakenAt { get; init; }

    public ContractKind Kind { get; init; }

    public System.Guid? Target { get; init; }

    /// <summary>
    /// Defaults to an empty string rather than null when not set.
    /// </summary>
    public string TargetName { get; init; } = "";

    public bool OpenCargo { get; init; }

    public long Deposit { get; init; }

    public bool Aboard { get; init; }

    public long NpcAt { get; init; }
}

/// One change made to one offer — after-state included.
public readonly record struct EntryChange(
    System.Guid Id,
    ExchangeEntry? Before,
    ExchangeEntry? After);

/// Whether a posting was accepted, and what it changed.
public sealed class Outcome
{
    public ExchangeRefusal Refusal { get; init; }

    /// <summary>
    /// Refused whenever Refusal holds anything other than None.
    /// </summary>
    public bool Ok => Refusal == ExchangeRefusal.None;

    /// <summary>
    /// The refused Outcome still gets an empty Plan and empty lists, so callers can read them
    /// without null checks.
    /// </summary>
    public static Outcome No(ExchangeRefusal r) => new Outcome { Refusal = r };

    public Plan Plan { get; } = new Plan();

    /// <summary>
    /// Get-only, so callers add to this list rather than replace it.
    /// </summary>
    public List<EntryChange> Changes { get; } = new List<EntryChange>();

    public List<CustodyLot> ToAuction { get; } = new List<CustodyLot>();

    public List<Relocation> Arrived { get; } = new List<Relocation>();

    /// <summary>
    /// Each entry pairs a contract with a Parcel.
    /// </summary>
    public List<(DeliveryContract Contract, Parcel Support)> ToNpc { get; } = new List<(DeliveryContract, Parcel)>();
}
