
namespace So.Contracts;

/// <summary>
/// Asks for the standing ledger; answered with a <see cref="LedgerSummary"/>.
/// </summary>
[Message(867)]
public sealed record LedgerQuery
{
	/// <summary>Identifies this query.</summary>
	[Field(1)]
	public Guid CommandId { get; init; }
}
