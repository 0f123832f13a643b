/*
 * Declares the deposit, claim and rig records, numbered 869 to 871. Each string field caps at 16
 * characters and defaults to empty rather than null.
 */
using System;

namespace So.Contracts;

[Message(869)]
public sealed record DepositInfo
{
    [Field(1)]
    public int Index { get; init; }

    [Field(2, MaxLength = 16)]
    public string Kind { get; init; } = "";

    [Field(3, MaxLength = 16)]
    public string Size { get; init; } = "";

    [Field(4)]
    public bool Deep { get; init; }

    [Field(5, MaxLength = 16)]
    public string Hazard { get; init; } = "";

    [Field(6)]
    public int TierNeeded { get; init; }

    [Field(7)]
    public bool Claimed { get; init; }
}

[Message(870)]
public sealed record ClaimInfo
{
    /// <summary>
    /// Refers to a deposit by a plain int rather than a nested DepositInfo; RigInfo.Claim does the
    /// same for claims.
    /// </summary>
    [Field(1)]
    public int Deposit { get; init; }

    [Field(2)]
    public double ReadyHours { get; init; }

    [Field(3)]
    public bool HasRig { get; init; }
}

[Message(871)]
public sealed record RigInfo
{
    [Field(1)]
    public int Claim { get; init; }

    [Field(2)]
    public int Tier { get; init; }

    [Field(3)]
    public double Structure { get; init; }

    [Field(4, MaxLength = 16)]
    public string Stopped { get; init; } = "";

    [Field(5)]
    public double Stored { get; init; }

    /// <summary>
    /// Stored and StoreCap are independent doubles, and nothing in this record keeps Stored within
    /// StoreCap.
    /// </summary>
    [Field(6)]
    public double StoreCap { get; init; }

    [Field(7)]
    public double PartsPerDay { get; init; }
}
