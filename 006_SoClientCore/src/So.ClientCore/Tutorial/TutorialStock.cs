namespace So.ClientCore.Tutorial;

/// <summary>   A stock definition: <paramref name="Quantity"/> of
/// <paramref name="Item"/> at <paramref name="At"/>.          </summary>
public sealed record StockDef(string Item, double Quantity, string At);

/// <summary>   A fleet definition: its <paramref name="Name"/> and
/// location <paramref name="At"/>.          </summary>
public sealed record FleetDef(string Name, string At);

/// <summary>   A trade: <paramref name="Tonnes"/> of
/// <paramref name="Commodity"/>, bought
/// (<paramref name="Sell"/> <c>false</c>) or sold (<c>true</c>).          </summary>
public readonly record struct TutorialTrade(string Commodity, double Tonnes, bool Sell);
