
namespace So.Contracts;

/// <summary>§Mailroom. C:parcels — §281.1 p.29 R:carry and hand off goods
/// between locations if we're here and they're there. We stage parcels at
/// our ORBIT; the bay snaps them up on board; the courier does the walking.
/// To-pilot only — between agents the CoKnowledge sync carries the note.</summary>
[Message(1410)]
public sealed record SendParcel
{
    /// <summary>
    /// Only CommandId is required. The recipient, item, quantity, money and COD all fall back to
    /// empty or zero when omitted.
    /// </summary>
    [Field(1)] public required Guid CommandId { get; init; }
    [Field(2, MaxLength = 64)] public string ToPilot { get; init; } = "";
    [Field(3, MaxLength = 64)] public string Item { get; init; } = "";
    [Field(4)] public double Quantity { get; init; }
    [Field(5)] public long Money { get; init; }
    /// <summary>Cash-on-delivery, p.29 — paid out of recipient money on drop.</summary>
    [Field(6)] public long Cod { get; init; }
}

/// <summary>Mail fold. E:ParcelRecorded (+ delivered/returned to-pilot) →
/// Parcels; E:CollectionRecorded (+ returned to-pilot) → Custody; E:
/// ResupplyRequestRecorded/Cleared → SupplyOrders; E:SupplyConfigChanged /
/// ShipCodeChanged → SupplyLimit/PlanetLimit (that config is ours, so
/// fold-visible); E:RelocationRecorded/Arrived (+ cleared to-pilot) →
/// Relocations. Racks of parcels and buckets of held goods are finite too.</summary>
[Message(1411)]
public sealed record MailView
{
    /// <summary>
    /// Every list defaults to an empty array, so an empty fold gives empty lists and never null.
    /// Parcels and Custody each cap at 64 rows.
    /// </summary>
    [Field(1, MaxLength = 64)] public ParcelInfo[] Parcels { get; init; } = [];
    [Field(2, MaxLength = 64)] public CustodyInfo[] Custody { get; init; } = [];
    /// <summary>One order per base, each with its own command id (the seq
    /// that opens the request) and its own kind.</summary>
    [Field(3, MaxLength = 32)] public SupplyOrderInfo[] SupplyOrders { get; init; } = [];
    [Field(4)] public int SupplyLimit { get; init; } // V(final.f) combined — the hull's two tanks.
    [Field(5)] public int PlanetLimit { get; init; } // V(final.h) per-slot.
    [Field(6, MaxLength = 16)] public RelocationInfo[] Relocations { get; init; } = [];
}

/// <summary>One row each from F:mail.parcels, F:mail.custody.parcels,
/// F:mail.custody.holds, F:mail.supply.requests. Id is the seq of the
/// command that opened the thread (send for parcels — Requester names the
/// sender; resupply for supply orders). Money/Cod/Owed
/// are credits (already ×V(base.s) where the wire asks for it).</summary>
[Message(1412)]
public sealed record ParcelInfo
{
    /// <summary>
    /// Id is the CommandId of the command that opened the thread. For a sent parcel that is the
    /// SendParcel's CommandId, and CollectParcel.ParcelId names a parcel by this value.
    /// </summary>
    [Field(1)] public Guid Id { get; init; }
    [Field(2)] public bool Incoming { get; init; }
    [Field(3, MaxLength = 64)] public string Other { get; init; } = "";
    [Field(4, MaxLength = 64)] public string Item { get; init; } = "";
    [Field(5)] public double Quantity { get; init; }
    /// <summary>
    /// Money, Cod and Owed are whole credits held as longs. Quantity stays a double.
    /// </summary>
    [Field(6)] public long Money { get; init; }
    [Field(7)] public long Cod { get; init; }
    /// <summary>COD we still owe at the pickup.</summary>
    [Field(8)] public long Owed { get; init; }
    [Field(9)] public ParcelStateCode State { get; init; }
    [Field(10)] public uint SystemId { get; init; }
    [Field(11)] public uint BodyId { get; init; }
    /// <summary>
    /// ArrivesUnix is 64-bit unix time.
    /// </summary>
    [Field(12)] public long ArrivesUnix { get; init; }
    [Field(13, MaxLength = 64)] public string Label { get; init; } = "";
}

/// <summary>
/// Acts on the one parcel named by ParcelId. Decline defaults to false, so a request that leaves it
/// out pulls the parcel aboard instead of returning it.
/// </summary>
[Message(1413)]
public sealed record CollectParcel
{
    [Field(1)] public required Guid CommandId { get; init; }
    [Field(2)] public required Guid ParcelId { get; init; }
    /// <summary>True: return to sender. False: pull it aboard (needs room,
    /// arming, and an exit to the sender's planet).</summary>
    [Field(3)] public bool Decline { get; init; }
}

/// <summary>One row of F:mail.custody.holds per collection — §281.10's
/// "balloon it out". Items are the full manifest (what aboard, or what
/// we're due off it). SystemId/BodyId are the goods' planet. DeadlineUnix
/// is store unixtime.</summary>
[Message(1414)]
public sealed record CustodyInfo
{
    [Field(1)] public required Guid Id { get; init; } // Command seq of the opening request.
    [Field(2)] public uint SystemId { get; init; }
    [Field(3)] public uint BodyId { get; init; }
    /// <summary>
    /// A collection's manifest carries at most 32 item stacks.
    /// </summary>
    [Field(4, MaxLength = 32)] public ItemStack[] Items { get; init; } = [];
    [Field(5)] public CustodySourceCode Source { get; init; }
    [Field(6)] public long DeadlineUnix { get; init; }
    [Field(7)] public long FeeDue { get; init; } // Credits; §281.10 forfeit renewal.
}
