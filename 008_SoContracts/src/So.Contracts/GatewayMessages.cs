/*
 * Declares immutable message records for gates. GateView is the largest: it carries a system's
 * gates, its build targets as GateTarget entries, a build cost and build-bill lines as
 * GateLineInfo entries, plus counts and credit totals. GateContributionInfo is not referenced by
 * the other records shown here. Each record is tagged with a message number, and each property
 * with a field position, with MaxLength limits on strings and arrays.
 */
using System;

namespace So.Contracts;

[Message(6635)]
public sealed record GateLineInfo
{
    /// <summary>
    /// Strings default to empty, so a record built without them never holds null there.
    /// </summary>
    [Field(1, MaxLength = 32)]
    public string Name { get; init; } = "";

    [Field(2, MaxLength = 64)]
    public string Item { get; init; } = "";

    [Field(3)]
    public double Needed { get; init; }

    [Field(4)]
    public double Stock { get; init; }
}

[Message(6636)]
public sealed record GateContributionInfo
{
    [Field(1, MaxLength = 64)]
    public string Name { get; init; } = "";

    [Field(2, MaxLength = 64)]
    public string Item { get; init; } = "";

    [Field(3)]
    public double Quantity { get; init; }
}

[Message(808)]
public sealed record GateTarget
{
    [Field(1)]
    public uint SystemId { get; init; }

    [Field(2, MaxLength = 64)]
    public string Name { get; init; } = "";

    [Field(3)]
    public int Jumps { get; init; }

    [Field(4)]
    public bool NoDock { get; init; }

    [Field(5, MaxLength = 24)]
    public string Band { get; init; } = "";

    [Field(6)]
    public int VoidJumps { get; init; }

    [Field(7)]
    public int SurchargePercent { get; init; }
}

[Message(809)]
public sealed record GateView
{
    [Field(1)]
    public uint SystemId { get; init; }

    /// <summary>
    /// Arrays default to Array.Empty, so an unset list reads as zero items rather than null.
    /// </summary>
    [Field(2, MaxLength = 32)]
    public GateInfo[] Gates { get; init; } = Array.Empty<GateInfo>();

    [Field(3, MaxLength = 32)]
    public GateTarget[] BuildTargets { get; init; } = Array.Empty<GateTarget>();

    /// <summary>
    /// Credit figures use long, while item amounts in the line and contribution records use double.
    /// </summary>
    [Field(4)]
    public long BuildCost { get; init; }

    [Field(5)]
    public int YourGateEngineering { get; init; }

    [Field(6, MaxLength = 8)]
    public GateLineInfo[] BuildBill { get; init; } = Array.Empty<GateLineInfo>();

    [Field(7)]
    public int Projects { get; init; }

    [Field(8)]
    public int SideProjects { get; init; }

    [Field(9)]
    public int CoveringPlatforms { get; init; }

    [Field(10)]
    public long EndCredits { get; init; }

    [Field(11)]
    public long SpendableFund { get; init; }
}
