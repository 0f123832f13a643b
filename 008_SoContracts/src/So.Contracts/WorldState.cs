using System;

namespace So.Contracts;

/// <summary>A player's standing report on a character. The server enforces the at-the-desk proximity and
///       validates the category; the sim appends the report to the admin queue's character log.</summary>
[Message(2900)]
public sealed record PlayerReport
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public ReportKindCode Kind { get; init; }
    [Field(3, MaxLength = 64)] public string Target { get; init; } = "";
    [Field(4)] public long LineId { get; init; }
    [Field(5)] public ReportCategoryCode Category { get; init; }
    [Field(6, MaxLength = 300)] public string Note { get; init; } = "";
}

// --- Hangar berths (the fleet hangar) -------------------------------------

/// <summary>Query the player's hangar berths.</summary>
[Message(2910)]
public sealed record HangarQuery
{
    [Field(1)] public Guid CommandId { get; init; }
}

/// <summary>One owned hangar berth: where it is, how good it is, and which ship it holds.</summary>
[Message(2912)]
public sealed record HangarBerthInfo
{
    [Field(1)] public uint SystemId { get; init; }
    [Field(2)] public uint BodyId { get; init; }
    [Field(3, MaxLength = 64)] public string Station { get; init; } = "";
    [Field(4)] public int Step { get; init; }
    [Field(5)] public int MaxTier { get; init; }
    [Field(6)] public bool Starter { get; init; }
}

/// <summary>The hangar: every berth the player owns, the port they are standing at (with the ship
///       steps there), and whether they own a berth there.</summary>
[Message(2911)]
public sealed record HangarView
{
    [Field(1, MaxLength = 200)] public HangarBerthInfo[] Berths { get; init; } = Array.Empty<HangarBerthInfo>();
    /// <summary>
    /// The Here fields describe the player's current port, which need not be among Berths;
    /// HereOwned says whether a berth exists there.
    /// </summary>
    [Field(2)] public uint HereSystem { get; init; }
    [Field(3)] public uint HereBody { get; init; }
    [Field(4)] public int HereStep { get; init; }
    [Field(5)] public int HereMaxStep { get; init; }
    /// <summary>
    /// The ship step prices at this port, held to at most six entries on the wire.
    /// </summary>
    [Field(6, MaxLength = 6)] public long[] HerePrices { get; init; } = Array.Empty<long>();
    [Field(7)] public bool HereOwned { get; init; }
}

/// <summary>Upgrade the berth at the current port to <see cref="Step"/>.</summary>
[Message(2913)]
public sealed record HangarCommand
{
    [Field(1)] public Guid CommandId { get; init; }
    /// <summary>
    /// No port is named here; the berth upgraded is the one at the port the player currently stands
    /// at.
    /// </summary>
    [Field(2)] public int Step { get; init; }
}

/// <summary>The <c>commerce.market_watch</c> rules: how many standing alerts each rank runs, and which ranks
///       are let at the desk's undercut.</summary>
public static class MarketWatchRules
{
    /// <summary>The skill id as the world seed writes it.</summary>
    public const string Skill = "commerce.market_watch";

    /// <summary>The number of standing alerts the rank runs — Unranked none, the first rank three, every
    ///       higher rank six.</summary>
    public static int MaxAlerts(int rank) => rank switch { >= 2 => 6, 1 => 3, _ => 0 };

    /// <summary>Whether this rank is let at the desk's undercut — a credit cheaper on the next lawful sale.</summary>
    public static bool Undercut(int rank) => rank >= 3;
}

// --- Standing price alerts ------------------------------------------------

/// <summary>Ask for the desk's standing price alerts.</summary>
[Message(2924)]
public sealed record PriceAlertQuery
{
    [Field(1)] public Guid CommandId { get; init; }
}

/// <summary>Commission one standing alert (<see cref="Remove"/> false): watch <see cref="Commodity"/> at the port
///       until its bid reaches <see cref="Price"/> — at or above (<see cref="Above"/>) or at or below. Or remove
///       one (<see cref="Remove"/> true), naming it by <see cref="AlertId"/>.</summary>
[Message(2920)]
public sealed record PriceAlertCommand
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public bool Remove { get; init; }
    /// <summary>
    /// Names the alert to drop when Remove is true; when it is false, the fields below describe a
    /// new alert instead.
    /// </summary>
    [Field(3)] public Guid AlertId { get; init; }
    [Field(4)] public uint SystemId { get; init; }
    [Field(5)] public uint BodyId { get; init; }
    /// <summary>
    /// With SystemId and BodyId, this picks the one port market whose bid is watched.
    /// </summary>
    [Field(6, MaxLength = 64)] public string Commodity { get; init; } = "";
    /// <summary>
    /// True waits for the bid to rise to Price, false for it to fall to it.
    /// </summary>
    [Field(7)] public bool Above { get; init; }
    /// <summary>
    /// Compared inclusively: a bid exactly equal to Price meets the alert whichever way Above
    /// points.
    /// </summary>
    [Field(8)] public double Price { get; init; }
}
