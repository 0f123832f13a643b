
namespace So.Contracts;

/// <summary>One kind of movement on the standing ledger.</summary>
[Message(866)]
public sealed record LedgerLine
{
	/// <summary>What kind of movement it was.</summary>
	[Field(1, MaxLength = 32)]
	public string Kind { get; init; } = "";

	/// <summary>Its value.</summary>
	[Field(2)]
	public long Amount { get; init; }

	/// <summary>How many movements it is made of.</summary>
	[Field(3)]
	public int Count { get; init; }
}
