namespace So.Contracts;

using System.Buffers;

/// <summary>A notice about the outcome of a chart command.</summary>
[Message(6654)]
public sealed record ChartNotice
{
  /// <summary>The outcome.</summary>
  [Field(1)]
  public ChartNoticeCode Code { get; init; }

  /// <summary>A name, where one is relevant.</summary>
  [Field(2, MaxLength = 32)]
  public string Name { get; init; } = "";

  /// <summary>A credit amount, where one is relevant.</summary>
  [Field(3)]
  public long Credits { get; init; }

  /// <summary>A count, where one is relevant.</summary>
  [Field(4)]
  public int Count { get; init; }
}
