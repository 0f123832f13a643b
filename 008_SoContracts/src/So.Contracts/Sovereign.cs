/*
 * Declares data-only records, each tagged with a message number and each property with a field
 * number. All properties are init-only, so values are set through object initializers. Being
 * records, instances compare by value.
 */
namespace So.Contracts;

/// <summary>
/// Field numbers here run 1 through 21 with no gaps; the shot values pair ShotTick with separate
/// from and to coordinates.
/// </summary>
[Message(6100)]
public sealed record SovereignView
{
    [Field(1)] public uint SystemId { get; init; }
    [Field(2)] public long ServerTick { get; init; }
    [Field(3)] public double SecondsLeft { get; init; }
    [Field(4)] public double Seconds { get; init; }
    [Field(5)] public double Rate { get; init; }
    [Field(6)] public int Stage { get; init; }
    [Field(7)] public uint Target { get; init; }
    [Field(8)] public double StationX { get; init; }
    [Field(9)] public double StationY { get; init; }
    [Field(10)] public double StationRadius { get; init; }
    [Field(11)] public double VaultX { get; init; }
    [Field(12)] public double VaultY { get; init; }
    [Field(13)] public bool VaultOpen { get; init; }
    [Field(14)] public bool Carrying { get; init; }
    [Field(15)] public double GraceLeft { get; init; }
    [Field(16)] public long ShotTick { get; init; }
    [Field(17)] public double ShotFromX { get; init; }
    [Field(18)] public double ShotFromY { get; init; }
    [Field(19)] public double ShotToX { get; init; }
    [Field(20)] public double ShotToY { get; init; }
    [Field(21)] public int Chapter { get; init; }
}

/// <summary>
/// Line is carried as an int, not as text, beside the system identifier.
/// </summary>
[Message(6101)]
public sealed record SovereignHail
{
    [Field(1)] public uint SystemId { get; init; }
    [Field(2)] public int Line { get; init; }
}

/// <summary>A bulletin with its one number attached.</summary>
[Message(6102)]
public sealed record SovereignNotice
{
    [Field(1)] public SovereignNoticeCode Code { get; init; }
    /// <summary>
    /// Pilot defaults to an empty string so an unset record holds no null, and its attribute sets
    /// MaxLength to 64.
    /// </summary>
    [Field(2, MaxLength = 64)] public string Pilot { get; init; } = "";
    [Field(3)] public double Seconds { get; init; }
    [Field(4)] public int Number { get; init; }
}

/// <summary>Marker and two tallies: deaths and escapes.</summary>
[Message(6103)]
public sealed record SovereignChart
{
    [Field(1)] public uint SystemId { get; init; }
    [Field(2)] public bool Warned { get; init; }
    [Field(3)] public int Deaths { get; init; }
    [Field(4)] public int Escapes { get; init; }
}

/// <summary>
/// Message number 6637 stands apart from the 6100 to 6103 run used above.
/// </summary>
[Message(6637)]
public sealed record StarOverlayRow
{
    [Field(1)] public uint SystemId { get; init; }
    /// <summary>
    /// Id likewise defaults to empty, with a MaxLength of 32, half the Pilot limit.
    /// </summary>
    [Field(2, MaxLength = 32)] public string Id { get; init; } = "";
    [Field(3)] public int Pin { get; init; }
    [Field(4)] public uint Hint { get; init; }
}
