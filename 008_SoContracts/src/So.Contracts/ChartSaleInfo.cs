namespace So.Contracts;

using System.Buffers;

/// <summary>A sales contract for a chart.</summary>
[Message(6652)]
public sealed record ChartSaleInfo
{
  /// <summary>The site of the sales contract.</summary>
  [Field(1)]
  public uint SiteId { get; init; }

  /// <summary>The fee, in credits.</summary>
  [Field(2)]
  public long Fee { get; init; }

  /// <summary>The report fee, in credits.</summary>
  [Field(3)]
  public long ReportFee { get; init; }

  /// <summary>The kind of chart the contract covers.</summary>
  [Field(4)]
  public ChartKindCode Chart { get; init; }

  /// <summary>The system the contract covers.</summary>
  [Field(5)]
  public uint SystemId { get; init; }

  /// <summary>The number of edges.</summary>
  [Field(6)]
  public int Edges { get; init; }

  /// <summary>The other system of the contract.</summary>
  [Field(7)]
  public uint OtherSystemId { get; init; }
}
