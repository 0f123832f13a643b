/*
 * One sanction in a lookup result: its kind, issue and end times as long values, the reason, the
 * issuer, and whether it was lifted.
 */
namespace So.Contracts;



[Message(765)]
public sealed record AdminSanctionEntry
{
	[Field(1)]
	public SanctionKind Kind
	{
		get;
		init;
	}

	[Field(2)]
	public long IssuedMs
	{
		get;
		init;
	}

	[Field(3)]
	public long UntilMs
	{
		get;
		init;
	}

	[Field(4, MaxLength = 200)]
	public string Reason { get; init; } = "";

	[Field(5, MaxLength = 64)]
	public string IssuedBy { get; init; } = "";

	[Field(6)]
	public bool Lifted
	{
		get;
		init;
	}
}
