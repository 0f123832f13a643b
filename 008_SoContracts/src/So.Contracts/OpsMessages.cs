using System;

namespace So.Contracts;

// ───────────────────────────────────────────────────────────
// operations.
//   1415 CollectCustody — resolve a fleet's courier holding box:
//        banked to licensed stocks, or withheld.
//   1416-1417 SetSupplyOrder — maintain a standing buy order at a
//        station (fleet-carrier or planetary), capped at MaxPrice
//        per unit and a credit allowance.
// ───────────────────────────────────────────────────────────

/// <summary>
/// Resolve the courier fleet's custody holding box.
/// </summary>
[Message(1415)]
public sealed record CollectCustody
{
    [Field(1)]
    public Guid CommandId { get; init; }
    /// <summary>
    /// The custody lot to resolve.
    /// </summary>
    [Field(2)]
    public Guid LotId { get; init; }
    /// <summary>
    /// When set, withhold rather than release into stocks.
    /// </summary>
    [Field(3)]
    public bool ToHold { get; init; }
}

/// <summary>
/// Create or remove a standing supply order.
/// </summary>
[Message(1416)]
public sealed record SetSupplyOrder
{
    [Field(1)]
    public Guid CommandId { get; init; }
    /// <summary>
    /// Order id; empty for a new order.
    /// </summary>
    [Field(2)]
    public Guid Id { get; init; }
    /// <summary>
    /// Removal names an existing order through Id, which is left empty only when creating one.
    /// </summary>
    [Field(3)]
    public bool Remove { get; init; }
    /// <summary>
    /// Item names are limited to 64 characters.
    /// </summary>
    [Field(4, MaxLength = 64)]
    public string Item { get; init; } = "";
    /// <summary>
    /// Stock level to maintain.
    /// </summary>
    [Field(5)]
    public double Target { get; init; }
    /// <summary>
    /// Most paid per unit.
    /// </summary>
    [Field(6)]
    public long MaxPrice { get; init; }
    /// <summary>
    /// SupplyOrderInfo does not echo this price back.
    /// </summary>
    [Field(7)]
    public long SecondPrice { get; init; }
    /// <summary>
    /// Total credit allowance.
    /// </summary>
    [Field(8)]
    public long Allowance { get; init; }
    /// <summary>
    /// SystemId and BodyId together pick the station the order stocks.
    /// </summary>
    [Field(9)]
    public uint SystemId { get; init; }
    /// <summary>
    /// 0 = a fleet's carrier station.
    /// </summary>
    [Field(10)]
    public uint BodyId { get; init; }
}

/// <summary>
/// A standing supply order (response and event).
/// </summary>
[Message(1417)]
public sealed record SupplyOrderInfo
{
    /// <summary>
    /// This is the Id a later SetSupplyOrder passes to change or remove this order.
    /// </summary>
    [Field(1)]
    public Guid Id { get; init; }
    [Field(2, MaxLength = 64)]
    public string Item { get; init; } = "";
    [Field(3)]
    public double Target { get; init; }
    /// <summary>
    /// This is the most paid per unit. With Allowance 5000 and Spent 1200, 3800 credits remain for
    /// buying.
    /// </summary>
    [Field(4)]
    public long MaxPrice { get; init; }
    /// <summary>
    /// Total credit allowance.
    /// </summary>
    [Field(5)]
    public long Allowance { get; init; }
    /// <summary>
    /// Credits spent so far.
    /// </summary>
    [Field(6)]
    public long Spent { get; init; }
    [Field(7)]
    public uint SystemId { get; init; }
    /// <summary>
    /// 0 = a fleet's carrier station.
    /// </summary>
    [Field(8)]
    public uint BodyId { get; init; }
    /// <summary>
    /// Stocked counts units already at the station, and OnTheWay counts units still in transit,
    /// kept separately.
    /// </summary>
    [Field(9)]
    public double Stocked { get; init; }
    /// <summary>
    /// Units bought but still in the courier&apos;s hold.
    /// </summary>
    [Field(10)]
    public double OnTheWay { get; init; }
    [Field(11)]
    public bool Planet { get; init; }
}

/// <summary>
/// Withdraw a fleet to another system, or quote it.
/// </summary>
[Message(1418)]
public sealed record RelocateShip
{
    [Field(1)]
    public Guid CommandId { get; init; }
    [Field(2)]
    public uint FleetId { get; init; }
    [Field(3)]
    public uint ToSystem { get; init; }
    /// <summary>
    /// Arrive at this body&apos;s station; 0 for the main gateway.
    /// </summary>
    [Field(4)]
    public uint ToBody { get; init; }
    /// <summary>
    /// False quotes the fee and arrival time without withdrawing.
    /// </summary>
    [Field(5)]
    public bool Confirm { get; init; }
}

/// <summary>
/// A relocation quote or withdrawal (response and event).
/// </summary>
[Message(1419)]
public sealed record RelocationInfo
{
    [Field(1)]
    public uint FleetId { get; init; }
    [Field(2)]
    public uint ToSystem { get; init; }
    /// <summary>
    /// As in RelocateShip, 0 means the main gateway.
    /// </summary>
    [Field(3)]
    public uint ToBody { get; init; }
    [Field(4)]
    public long Fee { get; init; }
    [Field(5)]
    public long ArrivesUnix { get; init; }
    /// <summary>
    /// True when Confirm was false. The fleet has not been withdrawn, and Fee and ArrivesUnix are
    /// only quoted.
    /// </summary>
    [Field(6)]
    public bool Quote { get; init; }
    [Field(7)]
    public Guid CommandId { get; init; }
}
