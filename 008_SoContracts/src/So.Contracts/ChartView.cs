namespace So.Contracts;

using System;
using System.Buffers;

/// <summary>The charts view: charts on offer, sales contracts, library, and held charts.</summary>
[Message(6653)]
public sealed record ChartView
{
  /// <summary>The fee for a copy, in credits.</summary>
  [Field(1)]
  public long CopyFee { get; init; }

  /// <summary>The network the view belongs to.</summary>
  [Field(2, MaxLength = 24)]
  public string Network { get; init; } = "";

  /// <summary>The charts on offer.</summary>
  [Field(3, MaxLength = 64)]
  public ChartEntryInfo[] Offers { get; init; } = Array.Empty<ChartEntryInfo>();

  /// <summary>The sales contracts.</summary>
  [Field(4, MaxLength = 1024)]
  public ChartSaleInfo[] Sales { get; init; } = Array.Empty<ChartSaleInfo>();

  /// <summary>The site's library.</summary>
  [Field(5, MaxLength = 64)]
  public ChartEntryInfo[] Library { get; init; } = Array.Empty<ChartEntryInfo>();

  /// <summary>A value indicating whether the player is in a party.</summary>
  [Field(6)]
  public bool InParty { get; init; }

  /// <summary>A value indicating whether the player is in an alliance.</summary>
  [Field(7)]
  public bool InAlliance { get; init; }

  /// <summary>A value indicating whether the police flag is set.</summary>
  [Field(8)]
  public bool Police { get; init; }

  /// <summary>The remaining number of sales.</summary>
  [Field(9)]
  public int SalesLeft { get; init; }

  /// <summary>The player's held charts.</summary>
  [Field(10, MaxLength = 64)]
  public ChartEntryInfo[] Held { get; init; } = Array.Empty<ChartEntryInfo>();

  /// <summary>The player's readings.</summary>
  [Field(11, MaxLength = 16)]
  public ChartEntryInfo[] Readings { get; init; } = Array.Empty<ChartEntryInfo>();

  /// <summary>The number of probes held.</summary>
  [Field(12)]
  public int Probes { get; init; }

  /// <summary>A value indicating whether a wormhole mouth is in reach.</summary>
  [Field(13)]
  public bool MouthInReach { get; init; }
}
