/*
 * Declares a query naming a piece and the report that answers it, as immutable records tagged with
 * message and field numbers; the report repeats the query's CommandId and Piece fields alongside
 * the wreck details.
 */
using System;

namespace So.Contracts;

/// <summary>
/// Ask about the wreck in the given piece. Answered with <see cref="WreckReport"/>.
/// </summary>
[Message(3203)]
public sealed record WreckQuery
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public uint Piece { get; init; }
}

/// <summary>
/// Answer to <see cref="WreckQuery"/>.
/// </summary>
[Message(3204)]
public sealed record WreckReport
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public uint Piece { get; init; }
    [Field(3)] public uint Wreck { get; init; }
    /// <summary>
    /// Defaults to an empty string, so an unset Hull is never null.
    /// </summary>
    [Field(4, MaxLength = 64)] public string Hull { get; init; } = "";
    [Field(5)] public int Tier { get; init; }
    /// <summary>
    /// MaxLength caps this at 32 entries, and it defaults to an empty array rather than null.
    /// </summary>
    [Field(6, MaxLength = 32)] public double[] Ores { get; init; } = Array.Empty<double>();
    [Field(7)] public long Value { get; init; }
    [Field(8, MaxLength = 32)] public string[] Systems { get; init; } = Array.Empty<string>();
    [Field(9, MaxLength = 32)] public string[] Aboard { get; init; } = Array.Empty<string>();
    [Field(10)] public bool HasHulk { get; init; }
    [Field(11)] public bool UnreadContents { get; init; }
    [Field(12)] public double Fuel { get; init; }
    [Field(13)] public double Amber { get; init; }
    [Field(14)] public double Resin { get; init; }
}
