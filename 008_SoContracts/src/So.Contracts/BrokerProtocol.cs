namespace So.Contracts;

/// <summary>What the market terminal shows a player at one body.</summary>
[Message(1401)]
public sealed record BrokerView
{
    [Field(1)] public required uint SystemId { get; init; }

    /// <summary>Where the player is.</summary>
    [Field(2)] public required uint BodyId { get; init; }

    /// <summary>The listings belong to another body: browsing, not selling.</summary>
    [Field(3)] public bool Remote { get; init; }

    /// <summary>Every live listing.</summary>
    [Field(4, MaxLength = 128)]
    public required BrokerListingInfo[] Listings { get; init; } = [];

    /// <summary>Every live buy order.</summary>
    [Field(5, MaxLength = 128)]
    public required BuyOrderInfo[] Orders { get; init; } = [];

    /// <summary>What the depot holds.</summary>
    [Field(6, MaxLength = 128)]
    public required ItemStack[] Storage { get; init; } = [];

    /// <summary>
    /// Free depot room is StorageCapacity − StorageTonnes, so a capacity of 500 with 320 held
    /// leaves 180.
    /// </summary>
    [Field(7)] public required double StorageTonnes { get; init; }
    [Field(8)] public required double StorageCapacity { get; init; }

    /// <summary>Open-order count against the limit, for the panel to show.</summary>
    [Field(9)] public required int OrdersUsed { get; init; }

    /// <summary>
    /// Open-order room is OrdersLimit − OrdersUsed, so a limit of 10 with 7 used leaves 3.
    /// </summary>
    [Field(10)] public required int OrdersLimit { get; init; }

    /// <summary>Live remote listings across the player's bodies, and their
    /// shared cap.</summary>
    [Field(11)] public int RemoteUsed { get; init; }

    /// <summary>
    /// RemoteLimit is required, while RemoteUsed is optional and defaults to 0.
    /// </summary>
    [Field(12)] public required int RemoteLimit { get; init; }

    /// <summary>The market's recent past — the scrolling tape it replays
    /// each turn, so opening the terminal shows the market alive rather
    /// than cold.</summary>
    [Field(13, MaxLength = 64)]
    public MarketLine[] Lines { get; init; } = [];

    /// <summary>The fraction the market takes off a listing as its tax,
    /// applied against the actual result. A value above 1 is the premium
    /// for selling somewhere else: 1.1 is a tenth on top.</summary>
    [Field(14)] public double SaleFee { get; init; }

    /// <summary>The server's clock, unix seconds. Every listing end below
    /// is one of its own stamps, so the panel counts against this rather
    /// than its own clock — the two drift, and a countdown that sets
    /// itself to zero on a listing that is still running reads as the
    /// market being dead.</summary>
    [Field(15)] public long ServerTimeUnix { get; init; }
}

/// <summary>One live listing someone might take.</summary>
[Message(1402)]
public sealed record BrokerListingInfo
{
    [Field(1)] public required Guid Id { get; init; }

    /// <summary>
    /// A required member must still be set in the object initializer. The "" default does not count
    /// as setting it.
    /// </summary>
    [Field(2, MaxLength = 64)] public required string Item { get; init; } = "";

    [Field(3)] public required double Quantity { get; init; }

    /// <summary>For a fixed price listing, the price. For an auction: the
    /// next bid that would be accepted.</summary>
    [Field(4)] public long Price { get; init; }

    /// <summary>
    /// Auction switches how Price reads, as either the fixed price or the next bid that would be
    /// accepted.
    /// </summary>
    [Field(5)] public bool Auction { get; init; }

    /// <summary>Zero when nobody has bid.</summary>
    [Field(6)] public long TopBid { get; init; }

    [Field(7)] public long NextBid { get; init; }

    [Field(8)] public int Bids { get; init; }

    /// <summary>
    /// This is a server stamp, so count it down against BrokerView.ServerTimeUnix rather than the
    /// client clock. An end of 1700 with the server at 1640 leaves 60 seconds.
    /// </summary>
    [Field(9)] public long EndsUnix { get; init; }

    /// <summary>This player's own listing: cancellable, never fillable.</summary>
    [Field(10)] public bool Yours { get; init; }

    /// <summary>This player holds the standing bid.</summary>
    [Field(11)] public bool YouLead { get; init; }

    /// <summary>An auction with a reserve no bid has met.</summary>
    [Field(12)] public bool HasReserve { get; init; }

    [Field(13, MaxLength = 64)] public string Label { get; init; } = "";
}

/// <summary>One live buy order, as the board shows it.</summary>
[Message(1403)]
public sealed record BuyOrderInfo
{
    [Field(1)] public required Guid Id { get; init; }

    [Field(2, MaxLength = 64)] public required string Item { get; init; } = "";

    /// <summary>What is still wanted.</summary>
    [Field(3)] public required double Quantity { get; init; }

    /// <summary>What a seller receives per unit.</summary>
    [Field(4)] public required long Price { get; init; }

    /// <summary>
    /// This is a server stamp like a listing's EndsUnix, so count it against
    /// BrokerView.ServerTimeUnix too.
    /// </summary>
    [Field(5)] public long EndsUnix { get; init; }

    /// <summary>This player's own: the one that can be cancelled.</summary>
    [Field(6)] public bool Yours { get; init; }

    [Field(7, MaxLength = 64)] public string Label { get; init; } = "";
}
