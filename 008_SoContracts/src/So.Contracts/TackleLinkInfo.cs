using System.Runtime.CompilerServices;

#nullable enable

namespace So.Contracts
{
/// <summary>
/// One tackle link held by one ship on a target, of a
/// <see cref="TackleLinkKind"/>.
/// </summary>
[Message(6662u)]
public sealed record TackleLinkInfo
{
	[Field(1)] public uint By { get; init; }
	[Field(2)] public uint Target { get; init; }
	/// <summary>
	/// Left unset, Kind takes the enum's zero value.
	/// </summary>
	[Field(3)] public TackleLinkKind Kind { get; init; }
}
}
