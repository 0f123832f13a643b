/*
 * One request shape serves every admin action: Action selects the operation, and the other fields
 * are its parameters. Unset fields keep their defaults: empty strings, zero or false.
 */
namespace So.Contracts;

using System;
using System.Runtime.InteropServices;


[Message(762)]
public sealed record AdminRequest
{
	/// <summary>
	/// Echoed back in AdminLookupResult.CommandId.
	/// </summary>
	[Field(1)]
	public Guid CommandId
	{
		get;
		init;
	}

	[Field(2)]
	public AdminAction Action
	{
		get;
		init;
	}

	[Field(3, MaxLength = 64)]
	public string Target { get; init; } = "";

	[Field(4, MaxLength = 200)]
	public string Reason { get; init; } = "";

	[Field(5)]
	public long Minutes { get; init; }

	[Field(6)]
	public uint SystemId { get; init; }

	[Field(7)]
	public double X { get; init; }

	[Field(8)]
	public double Y { get; init; }

	[Field(9, MaxLength = 64)]
	public string Item { get; init; } = "";

	[Field(10)]
	public double Quantity { get; init; }

	[Field(11)]
	public bool On { get; init; }

	/// <summary>
	/// At 400, Command allows the longest text of any field here.
	/// </summary>
	[Field(12, MaxLength = 400)]
	public string Command { get; init; } = "";

	[Field(13)]
	public long Amount { get; init; }
}
