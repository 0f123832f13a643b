using System;

namespace So.Contracts;

/// <summary>
/// What the yard is selling here and now (doc/new_ships.md, Msg 707-710).
/// </summary>
[Message(707)]
public sealed record ShipyardOffer
{
    // Writable members, exact
    // binary wire. MaxLength: these ride the 16384-byte buffer; the field
    // count on the wire is 24.
    [Field(1, MaxLength = 64)] public required string HullId { get; init; }
    [Field(2, MaxLength = 48)] public required string Name { get; init; }
    /// <summary>
    /// The field number identifies a member on the wire. Renumbering one makes peers misread it,
    /// just as reusing a retired number would.
    /// </summary>
    [Field(3)] public required long Price { get; init; }
    [Field(4)] public required double Cargo { get; init; }
    [Field(5, MaxLength = 160)] public required string Summary { get; init; } = "";
    [Field(6)] public int Tier { get; init; }
    [Field(7, MaxLength = 32)] public string ClassName { get; init; } = "";
    [Field(8)] public bool Ready { get; init; }
    [Field(9)] public long PapersFee { get; init; }
    /// <summary>
    /// This defaults to true, so an offer built without setting it reads as standing being fine.
    /// </summary>
    [Field(10)] public bool StandingOk { get; init; } = true;
    [Field(11, MaxLength = 32)] public string Maker { get; init; } = "";
    [Field(12, MaxLength = 48)] public string Model { get; init; } = "";
    [Field(13)] public long PatternPrice { get; init; }
    [Field(14)] public bool PatternKnown { get; init; }
    [Field(15)] public bool Worn { get; init; }
    [Field(16)] public int UsedStock { get; init; }
    [Field(17)] public bool BuiltToOrder { get; init; }
    /// <summary>
    /// The commodity code that gates this hull. Empty on a free hull.
    /// </summary>
    [Field(18, MaxLength = 8)] public string GateLabel { get; init; } = "";
    [Field(19)] public double GateUnits { get; init; }
    [Field(20)] public double GateHeld { get; init; }
    [Field(21)] public double GateListed { get; init; }
    [Field(22)] public long GateCost { get; init; }
    [Field(23)] public long BuildSeconds { get; init; }
    [Field(24)] public bool Equipped { get; init; }
}

/// <summary>Msg 708 — the yard's offers and listings.</summary>
[Message(708)]
[Reserved(5)]  // retired fields: never reuse a field number; mark it gone so ProtocolSchema shows the hole and the wire stays greppable.
public sealed record ShipyardView
{
    // Writable members, matching the wire.
    [Field(1)] public required uint SystemId { get; init; }
    [Field(2)] public required uint BodyId { get; init; }
    /// <summary>
    /// Here MaxLength caps the array at 96 offers. Each offer carries its own string caps, and all
    /// of it must still fit the encode buffer.
    /// </summary>
    [Field(3, MaxLength = 96)] public required ShipyardOffer[] Offers { get; init; } = [];
    [Field(4)] public required int Owned { get; init; }
    /// <summary>
    /// The brokerage listings of this port (Msg 711). Field 5 is retired.
    /// </summary>
    [Field(6, MaxLength = 32)] public ShipListingInfo[] Listings { get; init; } = [];
    /// <summary>
    /// Why this yard is closed to the player; empty when it is open.
    /// </summary>
    [Field(7, MaxLength = 96)] public string LockReason { get; init; } = "";
}

/// <summary>
/// Msg 709: buy a hull at this yard.
/// </summary>
[Message(709)]
public sealed record BuyShip  // Code CS_request_buyship
{
    // writable members, exact binary
    // wire. MaxLength bounds the encode buffer; wire field count is 4.
    [Field(1)] public Guid CommandId { get; init; }
    /// <summary>
    /// HullId allows 64 characters, the same cap as ShipyardOffer.HullId, so any hull id a yard
    /// offers fits in a buy request. Change both together.
    /// </summary>
    [Field(2, MaxLength = 64)] public required string HullId { get; init; }
    [Field(3, MaxLength = 32)] public string Name { get; init; } = "";
    /// <summary>
    /// This defaults to true, so a BuyShip created without setting it asks for consignment.
    /// </summary>
    [Field(4)] public bool Consign { get; init; } = true;
}

/// <summary>
/// Msg 710: replace a ship you already fly.
/// </summary>
[Message(710)]
public sealed record ReplaceShip  // Code CS_request_replaceship
{
    // writable members, exact binary
    // wire.
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public uint FleetId { get; init; }
}
