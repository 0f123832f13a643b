using So.Catalog;
using So.Sim.World;

namespace So.Sim.Territory;

/// <summary>One stronghold, wherever it stands.</summary>
/// <param name="Size">What the zone can hold.</param>
/// <param name="Look">What every body reads for what it is sitting in.</param>
/// <param name="Protected">Sits in the starting protection ring.</param>
/// <param name="Gate">The gate the stronghold stands beside, or zero for a system dominion.</param>
public sealed record NpcFortSite(
	uint System,
	uint Body,
	NpcFortRule Rule,
	FortSize Size,
	FortLook Look,
	bool Protected,
	string Power,
	uint Gate = 0)
{
	/// <summary>A stable id: eight slots per system, the first for a system dominion, the rest for gate strongholds.</summary>
	public uint Id => 1073741824u + this.System * 8u + (Gate == 0u ? 0u : 1u + Gate % 7u);
}

/// <summary>A gate end of a route, where a stronghold sits beside the doorway.</summary>
/// <param name="System">The core system the gate leaves from.</param>
/// <param name="Gate">The gate body in that system.</param>
/// <param name="Depth">Systems from the edge, so protection and the pirate webs read on it.</param>
public readonly record struct NpcGateEnd(uint System, uint Gate, int Depth);

/// <summary>A pirate capital seat, a player home among them.</summary>
/// <param name="Web">The web the seat caps, the wealth the NPCs choose between.</param>
public sealed record PirateSeat(int Web, string Power, uint Capital, uint Body);

/// <summary>Everything the stronghold pass reads, built once off the core picture.</summary>
public sealed record NpcFortWorld(
	ulong Seed,
	IEnumerable<StarSystem> Core,
	IReadOnlyList<(uint System, int Depth)> Homes,
	IReadOnlyList<PirateSeat> Seats,
	IReadOnlyList<(uint System, string Power)> MinorPowers,
	IReadOnlyList<NpcGateEnd> GateEnds,
	Func<uint, StarSystem> Find,
	Func<uint, IReadOnlyList<uint>> Neighbours,
	Func<uint, bool> IsProtected,
	Func<int, FortLook> LookOfWeb,
	Func<uint, int> WebOf,
	Func<int, uint, bool> StrongholdFits);
