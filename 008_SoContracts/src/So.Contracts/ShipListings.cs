using System;

namespace So.Contracts;

/// <summary>One listed fleet, as a shipstore shows it. The client never supplies the price, the
/// appraisal, or the commission: the seller names a price (0 = not for sale) and the host reads
/// everything else. <c>Void</c> is the reason the hull will not trade, or empty when the listing
/// is live.</summary>
[Message(4311u)]
public sealed record ShipListingInfo
{
    /// <summary>
    /// The fleet member this entry shows; ShipSaleCommand names a member by the same kind of uint
    /// id.
    /// </summary>
    [Field(1)] public uint FleetId { get; init; }
    /// <summary>The seller's account.</summary>
    [Field(2, MaxLength = 32)] public string Seller { get; init; } = "";
    /// <summary>The hull's class-definition id.</summary>
    [Field(3, MaxLength = 64)] public string HullId { get; init; } = "";
    /// <summary>The hull's own name.</summary>
    [Field(4, MaxLength = 32)] public string Name { get; init; } = "";
    /// <summary>The asking price, credits. 0 means NOT FOR SALE — a live listing always has a price.</summary>
    [Field(5)] public long Price { get; init; }
    /// <summary>The host's estimate of the hull's worth, credits; zero when the hull went in
    /// unappraised.</summary>
    [Field(6)] public long Appraisal { get; init; }
    /// <summary>Who appraised the hull, when the appraisal is an appraiser's own opinion; empty
    /// otherwise.</summary>
    [Field(7, MaxLength = 32)] public string Crafter { get; init; } = "";
    /// <summary>THIS account's commission on the sale (0 when this is not the viewer's listing).</summary>
    [Field(8)] public long CommissionDue { get; init; }
    /// <summary>This is the viewer's own listing.</summary>
    [Field(9)] public bool Yours { get; init; }
    /// <summary>
    /// Empty means live. A non-empty reason, up to 16 characters, means the hull will not trade.
    /// Read this before Price, since a nonzero Price alone does not make the listing live.
    /// </summary>
    [Field(10, MaxLength = 16)] public string Void { get; init; } = "";
}

/// <summary>A seller's request about a fleet ship on the market: list it at a price, or withdraw
/// its listing. The host answers with a verdict.</summary>
[Message(4312u)]
public sealed record ShipSaleCommand
{
    /// <summary>The request's tag, echoed in the verdict.</summary>
    [Field(1)] public Guid CommandId { get; init; }
    /// <summary>The act requested.</summary>
    [Field(2)] public ShipSaleCode Kind { get; init; }
    /// <summary>The fleet member named.</summary>
    [Field(3)] public uint FleetId { get; init; }
    /// <summary>The asking price, credits — the seller NAMES it.</summary>
    [Field(4)] public long Price { get; init; }
}
