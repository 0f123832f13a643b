using System;

namespace So.Contracts;

/// <summary>A postern's price for one commodity — or, when a `MarketBuyTransponderAndLicense`
/// is in flight, the post-purchase read model (M8): the listing (`Ask`/`Bid`/`Variant`/
/// `Formation`/`Standout`) reflects the NEW ability mix, the header flags (`BasicListOnly`/
/// `SpeakerDiscount`/`LockReason`) clear, and the staple grows by one baseline-access line.</summary>
[Message(303)]
public sealed record MarketLine
{
    [Field(1, MaxLength = 64)] public string Commodity { get; init; } = "";
    [Field(2)] public double Ask { get; init; }     // what selling here PAYS
    [Field(3)] public double Bid { get; init; }     // what buying here costs
    [Field(4)] public double Demand { get; init; }
    [Field(5)] public double Stock { get; init; }
    [Field(6)] public int Trend { get; init; }      // -1/0/+1
    [Field(7)] public double LoadPush { get; init; }
    /// <summary>
    /// The default is -1, the unlimited marker, not 0. An unset Room therefore reads as unlimited
    /// instead of sitting at the bottom of the 0..1 range.
    /// </summary>
    [Field(8)] public double Room { get; init; } = -1;    // 0..1, or -1 unlimited
    [Field(9, MaxLength = 96)] public string Variant { get; init; } = "";
    [Field(10, MaxLength = 24)] public string Formation { get; init; } = "";
    [Field(11, MaxLength = 96)] public string Standout { get; init; } = "";
}

/// <summary>Market view — the postern's price across a solid's staple: the last door paid
/// for on a widget purchase, or a transponder buy-order's POST-purchase state (M8) — the
/// listing, availability flags and baseline-access staple all read against the NEW mix. M9
/// window: on a basic list (no transponder, no "wider list" dev) the market is locked —
/// `Lines`/`Hold` come back empty and `LockReason` names the dev, so the answer stays
/// inspectable; a licensee grants a discount (multiplier on buying and selling). M12 windows:
/// the maker line (`Makers`, every fabricator station's listing) + re-order state (`Orders`)
/// — answers to `MarketMakers`/`MarketOrderMaker`, fed from `So.Maker.Maker`; `ScienceKind` +
/// `TraitLine` report the body's decisive trait when buying a dose of science or a genus trait.
/// Reads answer from the quoter after a catch-up.</summary>
[Message(302)]
public sealed record MarketView
{
    [Field(1)] public uint SystemId { get; init; }
    [Field(2)] public uint BodyId { get; init; }
    [Field(3)] public MarketClassCode Class { get; init; }
    /// <summary>
    /// Lines and Hold also come back empty on a locked market. Check BasicListOnly and LockReason
    /// to tell a locked market from one that has nothing listed.
    /// </summary>
    [Field(4, MaxLength = 64)] public MarketLine[] Lines { get; init; } = Array.Empty<MarketLine>();
    [Field(5, MaxLength = 64)] public CargoLine[] Hold { get; init; } = Array.Empty<CargoLine>();
    [Field(6)] public double HoldCapacity { get; init; }
    [Field(7)] public double SaleFee { get; init; }
    [Field(8)] public bool BasicListOnly { get; init; }
    [Field(9)] public double SpeakerDiscount { get; init; }
    [Field(10, MaxLength = 96)] public string LockReason { get; init; } = "";
    /// <summary>
    /// Makers allows 160 entries, ten times the cap on Orders. That leaves room for one line per
    /// fabricator station's listing.
    /// </summary>
    [Field(11, MaxLength = 160)] public MakerLine[] Makers { get; init; } = Array.Empty<MakerLine>();
    [Field(12, MaxLength = 16)] public MakerOrderInfo[] Orders { get; init; } = Array.Empty<MakerOrderInfo>();
    [Field(13, MaxLength = 16)] public string ScienceKind { get; init; } = "";
    [Field(14, MaxLength = 160)] public string TraitLine { get; init; } = "";
}

/// <summary>One maker in a view: the module it installs, the publishing maker, the per-model
/// price multiplier (permille), the registered-tier check price + unit buy-back, remaining
/// stock, and — for the requester's own fit — gate cost / fit hours; or the REASON the maker
/// won't fit there.</summary>
[Message(6800)]
public sealed record MakerLine
{
    [Field(1, MaxLength = 64)] public string Module { get; init; } = "";
    [Field(2, MaxLength = 48)] public string Maker { get; init; } = "";
    [Field(3)] public int Tier { get; init; }
    /// <summary>
    /// Price, BuyBack and GateCost are 64-bit longs, so large credit sums do not overflow int.
    /// </summary>
    [Field(4)] public long Price { get; init; }
    [Field(5)] public long BuyBack { get; init; }
    [Field(6)] public int Stock { get; init; }
    [Field(7)] public long GateCost { get; init; }
    [Field(8)] public double Hours { get; init; }
    /// <summary>
    /// Locked and FitGate default to an empty string. An unset reason reads as empty, not null.
    /// </summary>
    [Field(9, MaxLength = 64)] public string Locked { get; init; } = "";
    [Field(10, MaxLength = 64)] public string FitGate { get; init; } = "";
}

/// <summary>An un-picked-up shelf order against a specific maker's module (re-order state).</summary>
[Message(6801)]
public sealed record MakerOrderInfo
{
    [Field(1, MaxLength = 64)] public string Module { get; init; } = "";
    /// <summary>
    /// ReadyUnix is a 64-bit unix time, so it stays valid past the 32-bit seconds limit.
    /// </summary>
    [Field(2)] public long ReadyUnix { get; init; }
    [Field(3)] public double ShortUnits { get; init; }
}
