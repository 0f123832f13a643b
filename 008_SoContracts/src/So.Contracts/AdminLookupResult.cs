/*
 * Carries the answer to an admin lookup and repeats the request's CommandId so the answer can be
 * paired with it. It holds account, location and ship fields, plus nested session and sanction
 * records in arrays capped at twenty each.
 */
namespace So.Contracts;

using System;
using System.Runtime.InteropServices;


/// <summary>The <see cref="AdminAction.Lookup"/> report.</summary>
[Message(763)]
public sealed record AdminLookupResult
{
	/// <summary>The <see cref="AdminRequest.CommandId"/> this answers.</summary>
	[Field(1)]
	public Guid CommandId
	{
		get;
		init;
	}

	[Field(2)]
	public bool Found
	{
		get;
		init;
	}

	[Field(3)]
	public Guid AccountId
	{
		get;
		init;
	}

	/// <summary>
	/// Strings start as empty rather than null, and MaxLength caps this one at 32.
	/// </summary>
	[Field(4, MaxLength = 32)]
	public string Name { get; init; } = "";

	[Field(5)]
	public AdminRole Role
	{
		get;
		init;
	}

	[Field(6)]
	public bool Online
	{
		get;
		init;
	}

	[Field(7)]
	public uint SystemId
	{
		get;
		init;
	}

	[Field(8, MaxLength = 64)]
	public string SystemName { get; init; } = "";

	/// <summary>
	/// X and Y sit beside SystemId, the same trio AdminRequest carries.
	/// </summary>
	[Field(9)]
	public double X
	{
		get;
		init;
	}

	[Field(10)]
	public double Y
	{
		get;
		init;
	}

	[Field(11, MaxLength = 64)]
	public string DockedAt { get; init; } = "";

	[Field(12, MaxLength = 64)]
	public string HullId { get; init; } = "";

	[Field(13)]
	public long Credits
	{
		get;
		init;
	}

	[Field(14)]
	public uint ShipId
	{
		get;
		init;
	}

	/// <summary>Up to twenty.</summary>
	[Field(15, MaxLength = 20)]
	public AdminSessionEntry[] Sessions { get; init; } = [];

	/// <summary>Up to twenty.</summary>
	[Field(16, MaxLength = 20)]
	public AdminSanctionEntry[] Sanctions { get; init; } = [];
}
