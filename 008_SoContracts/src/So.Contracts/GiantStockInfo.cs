using System.Runtime.CompilerServices;

#nullable enable

namespace So.Contracts
{
/// <summary>
/// One belt giant's collectible He-3.
/// </summary>
[Message(5003u)]
public sealed record GiantStockInfo
{
	[Field(1)] public uint BodyId { get; init; }
	[Field(2)] public double Helium3 { get; init; }
}
}
