namespace So.Contracts;

/// <summary>One shelf row: a cosmetic skin offered in the store.</summary>
[Message(1000)]
public sealed record StoreItemInfo
{
    /// <summary>Catalogue key.</summary>
    [Field(1, MaxLength = 64)] public string ItemId { get; init; } = "";

    /// <summary>Skin kind of the item.</summary>
    [Field(2)] public SkinKindCode Kind { get; init; }

    /// <summary>Hull a cosmetic paints, empty when the item takes any hull.</summary>
    [Field(3, MaxLength = 64)] public string HullType { get; init; } = "";

    /// <summary>Player-facing skin name.</summary>
    [Field(4, MaxLength = 64)] public string Name { get; init; } = "";

    /// <summary>Short player-facing description.</summary>
    [Field(5, MaxLength = 256)] public string Description { get; init; } = "";

    /// <summary>List price in cents, shown crossed out beside the current one.</summary>
    [Field(6)] public long ListCents { get; init; }

    /// <summary>What buying it costs right now, in <see cref="Currency"/> cents.</summary>
    [Field(7)] public long PriceCents { get; init; }

    /// <summary>ISO 4217, "USD".</summary>
    [Field(8, MaxLength = 3)] public string Currency { get; init; } = "USD";

    /// <summary>Handout pool size, 0 = an ordinary stock.</summary>
    [Field(9)] public int Stock { get; init; }

    /// <summary>Handouts left of <see cref="Stock"/>.</summary>
    [Field(10)] public int Remaining { get; init; }

    /// <summary>Bundle asset id for stock that ships new art.</summary>
    [Field(11, MaxLength = 64)] public string AssetRef { get; init; } = "";

    /// <summary>You already own it: the shelf shows it owned, not with a buy button.</summary>
    [Field(12)] public bool Owned { get; init; }

    /// <summary>Unix milliseconds this entry stops selling at, 0 = no date.</summary>
    [Field(13)] public long EndsMs { get; init; }

    /// <summary>So.Contracts.StoreSlots word the skin goes in, "paint" by default.</summary>
    [Field(14, MaxLength = 16)] public string Slot { get; init; } = StoreSlots.Paint;

    /// <summary>The other slots the item supplies in one listing (So.Contracts.StoreSlots).</summary>
    [Field(15, MaxLength = 16)] public string[] Parts { get; init; } = [];

    /// <summary>Featured on the shelf.</summary>
    [Field(16)] public bool Featured { get; init; }
}

/// <summary>Ask for the store rows, empty = the generic catalogue.</summary>
[Message(1001)]
public sealed record StoreQuery
{
    /// <summary>
    /// Empty asks for the generic catalogue. The 64-character cap matches StoreItemInfo.HullType.
    /// </summary>
    [Field(1, MaxLength = 64)] public string HullType { get; init; } = "";
}

/// <summary>The returned shelf: the store rows with payment policy and the buyer's balance.</summary>
[Message(1002)]
public sealed record StoreView
{
    /// <summary>
    /// At most 512 rows. Prices are in cents of each row's Currency, so PriceCents 499 with "USD"
    /// reads as 4.99.
    /// </summary>
    [Field(1, MaxLength = 512)] public StoreItemInfo[] Items { get; init; } = [];

    /// <summary>Payment provider on duty.</summary>
    [Field(2, MaxLength = 32)] public string Provider { get; init; } = "";

    /// <summary>Minutes a checkout is held awaiting payment.</summary>
    [Field(3)] public int HoldMinutes { get; init; }

    /// <summary>Server clock for the client's handout timers.</summary>
    [Field(4)] public long ServerTimeMs { get; init; }

    /// <summary>The buyer's purse in cents, -1 when unknown.</summary>
    [Field(5)] public long BalanceCents { get; init; } = -1;

    /// <summary>Where a short buyer is referred to add funds, empty when unset.</summary>
    [Field(6, MaxLength = 128)] public string TopUpUrl { get; init; } = "";
}

/// <summary>Buy a shelf entry; the command id identifies the purchase.</summary>
[Message(1003)]
public sealed record StoreCheckout
{
    /// <summary>
    /// A new CommandId identifies a new purchase, so a resent checkout should keep its original id.
    /// </summary>
    [Field(1)] public Guid CommandId { get; init; }
    /// <summary>
    /// Carries a StoreItemInfo.ItemId. Both have the same 64-character cap.
    /// </summary>
    [Field(2, MaxLength = 64)] public string ItemId { get; init; } = "";
}
