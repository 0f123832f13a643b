/*
 * Declares two immutable message records, a lexicon command and a lexicon item's details. Each
 * record is tagged with a message number and each property with a field number, and string
 * properties also carry a maximum length.
 */
using System;
using System.Buffers;

namespace So.Contracts;

[Message(2100)]
public sealed record LexiconCommand
{
  [Field(1)] public Guid CommandId { get; init; }
  [Field(2)] public LexiconCommandCode Code { get; init; }
  [Field(3)] public Guid Item { get; init; }
  [Field(4)] public uint Language { get; init; }
  /// <summary>
  /// Target defaults to an empty string rather than null, as do the strings in LexiconInfo, so an
  /// unset instance holds no null strings.
  /// </summary>
  [Field(5, MaxLength = 32)] public string Target { get; init; } = "";
  [Field(6)] public uint Index { get; init; }
}

[Message(2101)]
public sealed record LexiconInfo
{
  [Field(1)] public Guid ItemId { get; init; }
  [Field(2, MaxLength = 64)] public string Label { get; init; } = "";
  [Field(3)] public uint Language { get; init; }
  [Field(4)] public bool Readable { get; init; }
  [Field(5)] public int Entries { get; init; }
  /// <summary>
  /// These records enforce no range on TopQuality, CoverageAfter or CoverageNow.
  /// </summary>
  [Field(6)] public double TopQuality { get; init; }
  [Field(7, MaxLength = 64)] public string Region { get; init; } = "";
  [Field(8)] public int NewEntries { get; init; }
  [Field(9)] public double CoverageAfter { get; init; }
  [Field(10)] public double CoverageNow { get; init; }
  [Field(11)] public long OfficeOffer { get; init; }
  [Field(12, MaxLength = 96)] public string OfficeNew { get; init; } = "";
}
