/*
 * One session in a lookup result: start and end times as longs, plus address and name strings
 * capped at 64 and 32.
 */
namespace So.Contracts;



[Message(764)]
public sealed record AdminSessionEntry
{
	[Field(1)]
	public long StartedMs
	{
		get;
		init;
	}

	[Field(2)]
	public long EndedMs
	{
		get;
		init;
	}

	[Field(3, MaxLength = 64)]
	public string Address { get; init; } = "";

	[Field(4, MaxLength = 32)]
	public string Name { get; init; } = "";
}
