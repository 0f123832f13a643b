
namespace So.Contracts;

/// <summary>
/// A report about one of the fleet's colonies: what kind of report it is, where the colony is, when it was observed and, where it
/// applies, an item and a value.
/// </summary>
[Message(864)]
public sealed record ColonyReport
{
	/// <summary>What kind of report this is.</summary>
	[Field(1)]
	public ColonyReportCode Kind { get; init; }

	/// <summary>The system the colony is in.</summary>
	[Field(2)]
	public uint SystemId { get; init; }

	/// <summary>The body the colony is on.</summary>
	[Field(3)]
	public uint BodyId { get; init; }

	/// <summary>The body's display name.</summary>
	[Field(4, MaxLength = 64)]
	public string BodyName { get; init; } = "";

	/// <summary>When the fact was observed.</summary>
	[Field(5)]
	public long AtUnix { get; init; }

	/// <summary>The item the report is about, when there is one.</summary>
	[Field(6, MaxLength = 64)]
	public string Item { get; init; } = "";

	/// <summary>The value reported for <see cref="Item"/>, in the game's units.</summary>
	[Field(7)]
	public double Value { get; init; }
}
