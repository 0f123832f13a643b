namespace So.Sim.Economy;

/// <summary>One entity of the Exchange table: who opened it, where, and when.</summary>
public abstract record ExchangeEntry
{
    public Guid Id { get; init; }
    public Guid Owner { get; init; }
    public uint System { get; init; }
    public uint Body { get; init; }
    public long Opened { get; init; }
}

/// <summary>Goods up for sale, at a fixed price or by auction; the goods sit in the listing's pocket.</summary>
public sealed record Listing : ExchangeEntry
{
    public string Item { get; init; } = "";
    public double Quantity { get; init; }
    /// <summary>The asking price per unit; an auction's opening bid.</summary>
    public long Price { get; init; }
    public bool Auction { get; init; }
    public long Reserve { get; init; }
    public long Ends { get; init; }
    public bool Remote { get; init; }
    public long TopBid { get; init; }
    public Guid? TopBidder { get; init; }
    public int Bids { get; init; }
}

/// <summary>A standing buy order; its escrow (price×quantity) sits in the order's pocket.</summary>
public sealed record BuyOrder : ExchangeEntry
{
    public string Item { get; init; } = "";
    public double Quantity { get; init; }
    public long Price { get; init; }
    public long Escrow { get; init; }
    public long Ends { get; init; }
    public bool Remote { get; init; }
}

/// <summary>Goods and money mailed to another account, paid or cash on delivery.</summary>
public sealed record Parcel : ExchangeEntry
{
    public Guid To { get; init; }
    public uint ToSystem { get; init; }
    public uint ToBody { get; init; }
    public string Item { get; init; } = "";
    public double Quantity { get; init; }
    public long Money { get; init; }
    public long Cod { get; init; }
    public long Shipping { get; init; }
    public long Arrives { get; init; }
    public long ArrivedAt { get; init; }
    public ParcelState State { get; init; }
}

/// <summary>One item line of a custody lot.</summary>
public readonly record struct LotLine(string Item, double Quantity);

/// <summary>Goods held in custody for their owner until a deadline, then auctioned.</summary>
public sealed record CustodyLot : ExchangeEntry
{
    public IReadOnlyList<LotLine> Items { get; init; } = [];
    public CustodySource Source { get; init; }
    public long Deadline { get; init; }
}

/// <summary>The Exchange's fee and limit rules.</summary>
public static class MarketRules
{
    /// <summary>The listing fee per day listed, of the listed value.</summary>
    public const double ListingRatePerDay = 0.001;
    public const long MinListingFee = 10;
    /// <summary>An auction's least raise over the top bid, of the top bid.</summary>
    public const double BidStep = 0.05;
    /// <summary>Custody storage per tonne and started day.</summary>
    public const long CustodyPerTonneDay = 2;
    /// <summary>A carrier's deposit on a delivery contract, of its reward.</summary>
    public const double DepositShare = 1.0;
    public const int BaseContracts = 5;
    public const int ContractsPerDeskRank = 2;

    /// <summary>The broker's fee on a sale: the rate of the gross, rounded up.</summary>
    public static long SaleFee(long gross, double rate) =>
        gross <= 0 || rate <= 0 ? 0 : (long)Math.Ceiling(gross * rate - 1e-9);

    /// <summary>The fee for listing a value for some days.</summary>
    public static long ListingFee(double value, int days) =>
        Math.Max(MinListingFee, (long)Math.Ceiling(value * ListingRatePerDay * Math.Max(1, days) - 1e-9));

    /// <summary>The least an auction accepts next: the opening price, then the top bid and a step.</summary>
    public static long NextBid(Listing l) =>
        l.Bids == 0 || l.TopBid <= 0
            ? Math.Max(1, l.Price)
            : l.TopBid + Math.Max(1, (long)Math.Ceiling(l.TopBid * BidStep - 1e-9));

    /// <summary>Storage for goods held in custody: per tonne and started day.</summary>
    public static long CustodyFee(double tonnes, long seconds)
    {
        if (tonnes <= 0 || seconds <= 0) return 0;
        long days = (seconds + 86400 - 1) / 86400;
        return (long)Math.Ceiling(tonnes * days * CustodyPerTonneDay - 1e-9);
    }

    /// <summary>The carrier's deposit on a contract worth this reward.</summary>
    public static long ContractDeposit(long reward) =>
        reward <= 0 ? 0 : (long)Math.Ceiling(reward * DepositShare - 1e-9);

    /// <summary>Whether an open contract of one kind counts against the limit of another.</summary>
    public static bool SameLimit(ContractKind open, ContractKind kind) => open == kind;

    /// <summary>How many open contracts of a kind a poster may hold at a desk rank.</summary>
    public static int ContractLimit(ContractKind kind, int deskRank) =>
        BaseContracts + ContractsPerDeskRank * Math.Max(0, deskRank);
}
