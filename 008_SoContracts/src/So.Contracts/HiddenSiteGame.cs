
namespace So.Contracts;

/// <summary>A site storm: its system, search seed, position, radius and whether it is active.</summary>
[Message(6665)]
public sealed record SiteStorm
{
    /// <summary>
    /// Named-argument form of Field(1); order is the FieldAttribute constructor parameter.
    /// </summary>
    [Field(order: 1)]
    public uint SystemId { get; init; }

    [Field(order: 2)]
    public uint Seed { get; init; }

    [Field(order: 3)]
    public double X { get; init; }

    [Field(order: 4)]
    public double Y { get; init; }

    [Field(order: 5)]
    public double Radius { get; init; }

    [Field(order: 6)]
    public bool Active { get; init; }
}

/// <summary>A list of hidden sites, bounded to 1024 entries on the wire.</summary>
[Message(6631)]
public sealed record HiddenSiteList
{
    [Field(order: 1, MaxLength = 1024)]
    public HiddenSiteInfo[] Sites { get; init; } = [];

    [Field(order: 2)]
    public bool Fresh { get; init; }
}

/// <summary>One pinned watch channel and its matched value.</summary>
[Message(6632)]
public sealed record WatchEntry
{
    [Field(order: 1)]
    public int Channel { get; init; }

    [Field(order: 2)]
    public int Value { get; init; }
}

/// <summary>The player's whole watch set, bounded to 16 entries on the wire.</summary>
[Message(6633)]
public sealed record SetWatchList
{
    /// <summary>
    /// At most 16 entries on the wire, so the whole watch set is capped at 16.
    /// </summary>
    [Field(order: 1, MaxLength = 16)]
    public WatchEntry[] Entries { get; init; } = [];
}

/// <summary>A watch matched: the entry, where the match came from and where it was found.</summary>
[Message(6634)]
public sealed record WatchAlert
{
    /// <summary>
    /// Starts as a new WatchEntry, never null even when unset.
    /// </summary>
    [Field(order: 1)]
    public WatchEntry Entry { get; init; } = new();

    [Field(order: 2)]
    public WatchSourceCode Source { get; init; }

    [Field(order: 3)]
    public uint SystemId { get; init; }

    [Field(order: 4)]
    public double X { get; init; }

    [Field(order: 5)]
    public double Y { get; init; }

    [Field(order: 6)]
    public bool Ping { get; init; }

    /// <summary>
    /// Capped at 96 characters.
    /// </summary>
    [Field(order: 7, MaxLength = 96)]
    public string Text { get; init; } = "";
}
