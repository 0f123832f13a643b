
namespace So.Contracts;

/// <summary>The reply to <see cref="LedgerQuery"/>.</summary>
[Message(868)]
public sealed record LedgerSummary
{
	/// <summary>The current balance.</summary>
	[Field(1)]
	public long Balance { get; init; }

	/// <summary>The last week, by kind.</summary>
	[Field(2, MaxLength = 32)]
	public LedgerLine[] Week { get; init; } = [];

	/// <summary>The most recent individual entries.</summary>
	[Field(3, MaxLength = 16)]
	public LedgerLine[] Recent { get; init; } = [];

	/// <summary>Whether a ledger has been recorded at all.</summary>
	[Field(4)]
	public bool Saved { get; init; }
}
