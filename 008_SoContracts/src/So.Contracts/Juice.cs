/*
 * Declares immutable message records for scan status, scan record lists and survey data queries
 * and views. Each record carries a message number and each property a field number. Every property
 * has an init-only default, and strings and arrays start empty rather than null. ScanRecords holds
 * ScanRecordInfo entries, and SurveyDataView nests PoolStockInfo entries. SurveyDataQuery and
 * SurveyDataView both carry a CommandId and a SystemId.
 */
using System;

namespace So.Contracts;

[Message(1301)]
public sealed record ScanStatus
{
    [Field(1)] public Guid CommandId { get; init; } = Guid.Empty;
	[Field(2)] public ScanKindCode Kind { get; init; } = ScanKindCode.None;
	[Field(3)] public uint ObjectId { get; init; } = 0;
    [Field(4)] public bool Deep { get; init; } = false;
    [Field(5)] public ScanOutcomeCode Outcome { get; init; } = ScanOutcomeCode.None;
    [Field(6)] public long StartTick { get; init; } = 0;
    [Field(7)] public long EndTick { get; init; } = 0;
}

[Message(1302)]
public sealed record ScanRecordInfo
{
	[Field(1)] public ScanKindCode Kind { get; init; } = ScanKindCode.None;
	[Field(2)] public uint SystemId { get; init; } = 0;
    [Field(3)] public uint ObjectId { get; init; } = 0;
    [Field(4)] public int Depth { get; init; } = 0;
    [Field(5)] public uint AgeSeconds { get; init; } = 0;
    [Field(6)] public bool Remote { get; init; } = false;
    /// <summary>
    /// MaxLength caps this name at 32 characters, and it defaults to an empty string.
    /// </summary>
    [Field(7, MaxLength = 32)] public string FirstChartedBy { get; init; } = "";
}

[Message(1303)]
public sealed record ScanRecords
{
	/// <summary>
	/// MaxLength allows up to 4096 records, and the default is an empty array rather than null.
	/// </summary>
	[Field(1, MaxLength = 4096)] public ScanRecordInfo[] Records { get; init; } = [];
}

[Message(5000)]
public sealed record SurveyDataQuery
{
	[Field(1)] public Guid CommandId { get; init; } = Guid.Empty;
	[Field(2)] public uint SystemId { get; init; } = 0;
	[Field(3)] public int Ore { get; init; } = 0;
}

[Message(5001)]
public sealed record SurveyDataView
{
	[Field(1)] public Guid CommandId { get; init; } = Guid.Empty;
	[Field(2)] public uint SystemId { get; init; } = 0;
	/// <summary>
	/// Each array has its own length cap: 64 pools, 32 giants and 256 belts.
	/// </summary>
	[Field(3, MaxLength = 64)] public PoolStockInfo[] Pools { get; init; } = [];
	[Field(4, MaxLength = 32)] public GiantStockInfo[] Giants { get; init; } = [];
	[Field(5, MaxLength = 256)] public BeltMapInfo[] Belts { get; init; } = [];
	[Field(6)] public uint SuggestSystem { get; init; } = 0;
	/// <summary>
	/// Starts at -1, unlike the other suggestion fields, which start at zero or false.
	/// </summary>
	[Field(7)] public int SuggestBelt { get; init; } = -1;
	[Field(8)] public int SuggestJumps { get; init; } = 0;
	[Field(9)] public double SuggestShare { get; init; } = 0.0;
	[Field(10)] public bool Suggested { get; init; } = false;
}

[Message(5002)]
public sealed record PoolStockInfo
{
	[Field(1)] public int Index { get; init; } = 0;
	[Field(2, MaxLength = 64)] public string Material { get; init; } = "";
	[Field(3)] public double Stock { get; init; } = 0.0;
	[Field(4)] public double Cap { get; init; } = 0.0;
	[Field(5)] public int SiteId { get; init; } = 0;
}
