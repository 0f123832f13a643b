/*
 * Declares wire message records for a ship lock request and its status, and for an intrusion
 * command, its result and a notice. Each record has a numeric message code and each property an
 * ordinal field number. Lock codes are 3120–3121 and intrusion codes 3130–3132. The request and
 * reply records of each group share a CommandId field.
 */
using System;

namespace So.Contracts;

[Message(3120u)]
public sealed record LockTargets : IEquatable<LockTargets>
{
    [Field(1)] public Guid CommandId { get; init; }
    /// <summary>
    /// Defaults to an empty array, not null, so a record built without Ships still holds a usable
    /// value.
    /// </summary>
    [Field(2, MaxLength = 3)] public uint[] Ships { get; init; } = Array.Empty<uint>();
}

[Message(3121u)]
public sealed record LockStatus : IEquatable<LockStatus>
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2, MaxLength = 3)] public uint[] Ships { get; init; } = Array.Empty<uint>();
    /// <summary>
    /// ReadyTicks has the same length limit as Ships, but nothing here ties the two arrays to equal
    /// lengths.
    /// </summary>
    [Field(3, MaxLength = 3)] public long[] ReadyTicks { get; init; } = Array.Empty<long>();
    [Field(4)] public int Allowed { get; init; }
}

[Message(3130u)]
public sealed record IntrudeCommand : IEquatable<IntrudeCommand>
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public uint ShipId { get; init; }
    [Field(3)] public HackKindCode Kind { get; init; }
    [Field(4)] public HackSystemCode System { get; init; }
    [Field(5)] public uint Body { get; init; }
    [Field(6)] public uint Site { get; init; }
    /// <summary>
    /// String fields default to an empty string rather than null.
    /// </summary>
    [Field(7, MaxLength = 64)] public string Module { get; init; } = "";
    [Field(8)] public int Chip { get; init; }
    [Field(9, MaxLength = 64)] public string Power { get; init; } = "";
}

[Message(3131u)]
public sealed record IntrusionResult : IEquatable<IntrusionResult>
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public IntrusionOutcomeCode Outcome { get; init; }
    [Field(3)] public uint ShipId { get; init; }
    [Field(4)] public long DisruptedUntilTick { get; init; }
    [Field(5)] public ShipScanReport Report { get; init; }
    [Field(6)] public HackSystemCode System { get; init; }
    [Field(7)] public double Chance { get; init; }
    /// <summary>
    /// Lines allows up to 24 entries and starts empty.
    /// </summary>
    [Field(8, MaxLength = 24)] public string[] Lines { get; init; } = Array.Empty<string>();
    [Field(9)] public HackKindCode Kind { get; init; }
}

[Message(3132u)]
public sealed record IntrusionNotice : IEquatable<IntrusionNotice>
{
    /// <summary>
    /// Unlike IntrusionResult, this record carries no CommandId or ShipId.
    /// </summary>
    [Field(1)] public long DisruptedUntilTick { get; init; }
    [Field(2)] public bool Identified { get; init; }
    [Field(3, MaxLength = 64)] public string Name { get; init; } = "";
    [Field(4)] public double X { get; init; }
    [Field(5)] public double Y { get; init; }
    [Field(6)] public HackSystemCode System { get; init; }
    [Field(7)] public bool Failed { get; init; }
}
