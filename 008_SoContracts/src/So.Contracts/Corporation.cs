using System;
using System.Runtime.CompilerServices;

namespace So.Contracts;

/// <summary>Query a corp's public shipping capacity.</summary>
[Message(543)]
public sealed record SupplyQuery
{
    /// <summary>
    /// SupplyQuote carries the same CommandId field, which lets a reply be paired with its query.
    /// </summary>
    [Field(1)]
    public Guid CommandId { get; init; }

    /// <summary>Cargo item to query capacity for.</summary>
    [Field(2, MaxLength = 64)]
    public string Item { get; init; } = "";

    /// <summary>Quantity the buyer wants; 1 = unit cost.</summary>
    [Field(3)]
    public double Quantity { get; init; }

    /// <summary>
    /// Same flag as StartSupplying.Exposed, where it limits the buyer to exposed corps.
    /// </summary>
    [Field(4)]
    public bool Exposed { get; init; }
}

/// <summary>Reply to <see cref="SupplyQuery"/> with route + pricing.</summary>
[Message(544)]
public sealed record SupplyQuote
{
    /// <summary>
    /// CommandId, Item and Quantity repeat the values from the SupplyQuery being answered.
    /// </summary>
    [Field(1)]
    public Guid CommandId { get; init; }

    [Field(2, MaxLength = 64)]
    public string Item { get; init; } = "";

    [Field(3)]
    public double Quantity { get; init; }

    /// <summary>"Can I buy <see cref="Quantity"/> from this corp?"</summary>
    [Field(4)]
    public bool Available { get; init; }

    [Field(5)]
    public uint FromSystem { get; init; }

    [Field(6)]
    public uint FromBody { get; init; }

    [Field(7, MaxLength = 64)]
    public string FromName { get; init; } = "";

    /// <summary>Item credits.</summary>
    [Field(8)]
    public long Goods { get; init; }

    /// <summary>Delivery in ISC.</summary>
    [Field(9)]
    public long Fee { get; init; }

    /// <summary>Goods + Fee.</summary>
    [Field(10)]
    public long Total { get; init; }

    [Field(11)]
    public long TopTotal { get; init; }

    /// <summary>Estimated delivery time.</summary>
    [Field(12)]
    public double ArrivesInSeconds { get; init; }

    [Field(13)]
    public bool Exposed { get; init; }
}

/// <summary>Open a new supply mapping (the buyer accepted a <see cref="SupplyQuote"/>).</summary>
[Message(545)]
public sealed record StartSupplying
{
    /// <summary>
    /// No field refers back to the accepted quote, so Item, Quantity and Exposed have to restate
    /// the SupplyQuote values here.
    /// </summary>
    [Field(1)]
    public Guid CommandId { get; init; }

    [Field(2, MaxLength = 64)]
    public string Item { get; init; } = "";

    [Field(3)]
    public double Quantity { get; init; }

    /// <summary>Buyer requires exposed corps only.</summary>
    [Field(4)]
    public bool Exposed { get; init; }

    /// <summary>Buyer's <c>TopAccepts</c>; server aborts counter if the quote would be inflated past this.</summary>
    [Field(5)]
    public long MaxTotal { get; init; }
}

/// <summary>Corp's current supply commitments.</summary>
[Message(546)]
public sealed record Shipments
{
    /// <summary>
    /// This MaxLength sits on an array, so it caps how many lines one Shipments message can carry.
    /// </summary>
    [Field(1, MaxLength = 64)]
    public ShipmentInfo[] Lines { get; init; } = Array.Empty<ShipmentInfo>();
}

/// <summary>One committed shipment in the <see cref="Shipments"/> list.</summary>
[Message(547)]
public sealed record ShipmentInfo
{
    /// <summary>Id of the shipment — unique per shipment, the notice-dedup key.</summary>
    [Field(1)]
    public Guid Id { get; init; }

    [Field(2, MaxLength = 64)]
    public string Item { get; init; } = "";

    /// <summary>Reserved quantity.</summary>
    [Field(3)]
    public double Quantity { get; init; }

    /// <summary>
    /// Unlike SupplyQuote, which gives only the origin, a shipment records both ends of the route.
    /// </summary>
    [Field(4)]
    public uint FromSystem { get; init; }

    [Field(5)]
    public uint FromBody { get; init; }

    [Field(6)]
    public uint ToSystem { get; init; }

    [Field(7)]
    public uint ToBody { get; init; }

    [Field(8)]
    public bool Exposed { get; init; }

    [Field(9)]
    public ShipmentStatusCode Status { get; init; }

    /// <summary>Unix seconds (whole).</summary>
    [Field(10)]
    public long ArrivesUnixSeconds { get; init; }

    /// <summary>ISC at commitment.</summary>
    [Field(11)]
    public long Fee { get; init; }

    [Field(12)]
    public bool Supply { get; init; }

    [Field(13, MaxLength = 64)]
    public string ToName { get; init; } = "";
}
