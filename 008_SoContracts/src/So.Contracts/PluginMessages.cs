/*
 * Declares three immutable message records for price alerts, each tagged with a Message code and
 * numbered Field attributes. PriceAlertInfo describes one alert, PriceAlertView groups an array of
 * them with Max and Undercut values, and PriceAlertNotice repeats the info fields except AlertId
 * and Triggered, adding Undercut.
 */
using System;

namespace So.Contracts
{

/// <summary>One watched market point and its last comparison.</summary>
[Message(0xB6A)]
public sealed record PriceAlertInfo
{
    [Field(1)] public Guid AlertId { get; init; }
    [Field(2)] public uint SystemId { get; init; }
    [Field(3)] public uint BodyId { get; init; }
    /// <summary>
    /// Station and Commodity default to empty strings, not null, and each declares a MaxLength of
    /// 64.
    /// </summary>
    [Field(4, MaxLength = 64)] public string Station { get; init; } = "";
    [Field(5, MaxLength = 64)] public string Commodity { get; init; } = "";
    [Field(6)] public bool Above { get; init; }
    [Field(7)] public double Price { get; init; }
    [Field(8)] public double Current { get; init; }
    [Field(9)] public bool Triggered { get; init; }
}

/// <summary>Registered alert rules and their limit.</summary>
[Message(0xB69)]
public sealed record PriceAlertView
{
    /// <summary>
    /// Starts as an empty array, so an unset view holds no alerts rather than null; the MaxLength
    /// of 6 is declared separately from the Max value.
    /// </summary>
    [Field(1, MaxLength = 6)] public PriceAlertInfo[] Alerts { get; init; } = Array.Empty<PriceAlertInfo>();
    [Field(2)] public int Max { get; init; }
    [Field(3)] public bool Undercut { get; init; }
}

/// <summary>Alert fired.</summary>
[Message(0xB6B)]
public sealed record PriceAlertNotice
{
    [Field(1)] public uint SystemId { get; init; }
    [Field(2)] public uint BodyId { get; init; }
    [Field(3, MaxLength = 64)] public string Station { get; init; } = "";
    [Field(4, MaxLength = 64)] public string Commodity { get; init; } = "";
    [Field(5)] public bool Above { get; init; }
    [Field(6)] public double Price { get; init; }
    [Field(7)] public double Current { get; init; }
    [Field(8)] public bool Undercut { get; init; }
}
}
