/*
 * Declares two immutable message records, a gate command and a pocket signal, each tagged with a
 * message number and numbered fields. Every property is init-only, so a value is fixed once an
 * object initializer has set it. GateCommand packs toll, item, tier, percentage and policy values
 * next to its Kind code, CommandId and GateId.
 */
namespace So.Contracts;

/// <summary>Gate command: toll, map-use tier, the fee shares per standing, and the defense policy.</summary>
[Message(810)] public sealed record GateCommand
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public GateCommandCode Kind { get; init; }
    [Field(3)] public uint GateId { get; init; }
    [Field(4)] public uint TargetSystem { get; init; }
    [Field(5)] public long Toll { get; init; }
    /// <summary>
    /// Item defaults to an empty string rather than null, so a command built without an item still
    /// holds a non-null value.
    /// </summary>
    [Field(6, MaxLength = 64)] public string Item { get; init; } = "";
    [Field(7)] public double Quantity { get; init; }
    [Field(8)] public bool FromFund { get; init; }
    [Field(9)] public int Tier { get; init; }
    [Field(10)] public int OfficerPct { get; init; }
    [Field(11)] public int MemberPct { get; init; }
    [Field(12)] public int AllyPct { get; init; }
    [Field(13)] public int StrangerPct { get; init; }
    [Field(14)] public bool HuntersFree { get; init; }
    [Field(15)] public DefensePolicyCode Policy { get; init; }
    [Field(16)] public bool ViaPocket { get; init; }
}

/// <summary>
/// Groups a signal kind with the gate and system it refers to, plus a Seconds value and an integer
/// level.
/// </summary>
[Message(6679)] public sealed record PocketSignal
{
    [Field(1)] public PocketSignalKind Kind { get; init; }
    [Field(2)] public uint GateId { get; init; }
    [Field(3)] public uint SystemId { get; init; }
    [Field(4)] public double Seconds { get; init; }
    [Field(5)] public int Level { get; init; }
}
