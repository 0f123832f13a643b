/*
 * Declares three immutable message records, each tagged with its own message number and with field
 * numbers on every property. Every string property starts as an empty string, so an unset one
 * holds "" rather than null.
 */
using System;

namespace So.Contracts;

/// <summary>
/// A player's request to operate one science asset aboard their own ship.
/// </summary>
[Message(6602)]
public sealed record ScienceCommand
{
    /// <summary>
    /// Field numbers start again at 1 in each record, so a field number only has meaning within its
    /// own message.
    /// </summary>
    [Field(1)]
    public Guid CommandId { get; init; }

    [Field(2)]
    public ScienceCommandCode Kind { get; init; }

    /// <summary>64 bytes.</summary>
    [Field(3, MaxLength = 64)]
    public string Item { get; init; } = "";

    /// <summary>
    /// As a signed int, the record itself allows zero or negative counts.
    /// </summary>
    [Field(4)]
    public int Count { get; init; }

    /// <summary>8 bytes.</summary>
    [Field(5, MaxLength = 8)]
    public string Slot { get; init; } = "";

    [Field(6)]
    public bool ToHold { get; init; }

    [Field(7)]
    public bool Aboard { get; init; }

    [Field(8)]
    public uint Body { get; init; }
}

/// <summary>
/// Carries a job's slot, item, count and output along with its timing, fee and location values.
/// </summary>
[Message(6603)]
public sealed record BenchJobInfo
{
    /// <summary>8 bytes.</summary>
    [Field(1, MaxLength = 8)]
    public string Slot { get; init; } = "";

    /// <summary>64 bytes.</summary>
    [Field(2, MaxLength = 64)]
    public string Item { get; init; } = "";

    [Field(3)]
    public int Count { get; init; }

    /// <summary>
    /// The same 64 MaxLength as Item applies here, set only on the attribute.
    /// </summary>
    [Field(4, MaxLength = 64)]
    public string Output { get; init; } = "";

    [Field(5)]
    public double Units { get; init; }

    [Field(6)]
    public long StartedAtMs { get; init; }

    /// <summary>
    /// Both times are longs, so their difference gives a span; for example, 1000 and 61000 give
    /// 60000.
    /// </summary>
    [Field(7)]
    public long FinishesAtMs { get; init; }

    [Field(8)]
    public long Fee { get; init; }

    [Field(9)]
    public uint SystemId { get; init; }

    /// <summary>
    /// Same type as Body in ScienceCommand, but stored under a different name.
    /// </summary>
    [Field(10)]
    public uint BodyId { get; init; }

    [Field(11)]
    public bool Aboard { get; init; }
}

/// <summary>
/// One armed sample lot, as the client wants to draw it.
/// </summary>
[Message(6604)]
public sealed record SampleLotInfo
{
    /// <summary>
    /// Fields start again at 1 here, separate from the other two records.
    /// </summary>
    [Field(1, MaxLength = 64)]
    public string Item { get; init; } = "";

    [Field(2)]
    public double Units { get; init; }

    [Field(3)]
    public double Kept { get; init; }

    [Field(4)]
    public double Cold { get; init; }

    [Field(5)]
    public double HoursToNextGrade { get; init; }
}
