using System;
using System.Runtime.CompilerServices;

#nullable enable

namespace So.Contracts
{
/// <summary>Orders a tackle on a target; Stop releases it.</summary>
[Message(6661u)]
public sealed record TackleCommand
{
	[Field(1)] public System.Guid CommandId { get; init; }
	[Field(2)] public uint Target { get; init; }
	/// <summary>
	/// Stop defaults to false, so leaving it unset orders a tackle rather than releasing one.
	/// </summary>
	[Field(3)] public bool Stop { get; init; }
}
}
