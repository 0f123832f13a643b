namespace So.Contracts;

/// <summary>
/// Client asks the server to read the trade desk for an op or route.
/// </summary>
[Message(4900)]
public sealed record TradeDeskQuery
{
    /// <summary>The client's command ID, returned on the view.</summary>
    [Field(1)] public Guid CommandId { get; init; }

    /// <summary>
    /// This decides which other fields apply: OneStop leaves ToSystem and Quantity at 0, and
    /// CheckCargo leaves Item empty.
    /// </summary>
    [Field(2)] public TradeDeskKind Kind { get; init; }

    /// <summary>Destination system; 0 for OneStop.</summary>
    [Field(3)] public uint ToSystem { get; init; }

    [Field(4)] public uint ToBody { get; init; }

    /// <summary>Item code; "" for CheckCargo.</summary>
    [Field(5, MaxLength = 64)] public string Item { get; init; } = "";

    /// <summary>Cargo mass; 0 for OneStop.</summary>
    [Field(6)] public double Quantity { get; init; }
}

/// <summary>
/// The read: the verdicts under economics as they stand, protection
/// and fuel priced from the node's own estimates.
/// </summary>
[Message(4901)]
public sealed record TradeDeskView
{
    /// <summary>
    /// This echoes the query's CommandId so the client can pair the view with its request.
    /// </summary>
    [Field(1)] public Guid CommandId { get; init; }
    /// <summary>
    /// This picks which fields carry the answer: Legs for OneStop, the Carry fields for CheckCargo.
    /// </summary>
    [Field(2)] public TradeDeskKind Kind { get; init; }

    /// <summary>OneStop: the best leg first, then alternates or a hold leg.</summary>
    [Field(3, MaxLength = 3)] public TradeLegInfo[] Legs { get; init; } = [];

    /// <summary>The fast route, path order; empty if unroutable.</summary>
    [Field(4, MaxLength = 64)] public RouteSystemInfo[] Route { get; init; } = [];

    /// <summary>The cheapest-safe sibling route; empty means the fast one.</summary>
    [Field(5, MaxLength = 64)] public uint[] SafeRoute { get; init; } = [];
    /// <summary>
    /// Read with SafeRoute; when SafeRoute is empty, the fast route is also the safe one.
    /// </summary>
    [Field(6)] public int SafeExtraJumps { get; init; }
    [Field(7)] public double SafeExtraFuel { get; init; }

    /// <summary>The escort hired for the fast route; 0 not paid, -1 no quote.</summary>
    [Field(8)] public long ProtectedFee { get; init; }
    [Field(9)] public double ProtectedSeconds { get; init; }

    /// <summary>CheckCargo: the fuel answer — sell few, fly, or sell here.</summary>
    [Field(10)] public double CarryFuel { get; init; }
    [Field(11)] public long CarryFuelCost { get; init; }
    [Field(12)] public double CarrySeconds { get; init; }

    /// <summary>0 safeish, 1 dangerous, 2 deadly.</summary>
    [Field(13)] public int CarryDanger { get; init; }

    [Field(14)] public int Jumps { get; init; }

    [Field(15, MaxLength = 32)] public HeadlineGoodsInfo[] Headlines { get; init; } = [];
    [Field(16, MaxLength = 64)] public FrontDemandInfo[] Fronts { get; init; } = [];

    /// <summary>Per item, the purchase this trip was computed from.</summary>
    [Field(17, MaxLength = 128)] public TrendInfo[] Trends { get; init; } = [];
}

[Message(4902)]
public sealed record TradeLegInfo
{
    /// <summary>Item code; "" on a hold leg.</summary>
    [Field(1, MaxLength = 64)] public string Item { get; init; } = "";
    [Field(2)] public uint FromSystem { get; init; }
    [Field(3)] public uint FromBody { get; init; }
    [Field(4)] public uint ToSystem { get; init; }
    [Field(5)] public uint ToBody { get; init; }

    /// <summary>Cr/tonne; Sell = -1 on a hold leg.</summary>
    [Field(6)] public double Buy { get; init; }
    [Field(7)] public double Sell { get; init; }
    /// <summary>
    /// A hold leg has Sell = -1 and an empty Item, so check for those before treating this as a
    /// margin.
    /// </summary>
    [Field(8)] public double ProfitPerTonne { get; init; }
    [Field(9)] public int Jumps { get; init; }

    /// <summary>The reports behind Buy/Sell, for honesty about age.</summary>
    [Field(10)] public long BuySeenUnix { get; init; }
    [Field(11)] public long SellSeenUnix { get; init; }
}

[Message(4903)]
public sealed record RouteSystemInfo
{
    /// <summary>
    /// Route lists these in path order, so the array index is the position along the path.
    /// </summary>
    [Field(1)] public uint SystemId { get; init; }
    [Field(2)] public int RaidsLastHour { get; init; }

    /// <summary>SOS or skirmish within the lookback.</summary>
    [Field(3)] public bool Picket { get; init; }

    /// <summary>Protection fee in credits; -1 = nobody selling here.</summary>
    [Field(4)] public long ProtectionQuote { get; init; }
}
