using System.Runtime.CompilerServices;

#nullable enable

namespace So.Contracts
{
/// <summary>
/// One belt's tonnage and cap in a system.
/// </summary>
[Message(5004u)]
public sealed record BeltMapInfo
{
	[Field(1)] public uint SystemId { get; init; }
	[Field(2)] public int Belt { get; init; }
	/// <summary>
	/// Tonnes and Cap are doubles, so a fullness check against Cap needs a tolerance, not ==.
	/// </summary>
	[Field(3)] public double Tonnes { get; init; }
	[Field(4)] public double Cap { get; init; }
	[Field(5)] public long HalfSeconds { get; init; }
}
}
