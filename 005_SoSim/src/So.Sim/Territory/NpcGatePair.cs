using So.Sim.World;

namespace So.Sim.Territory;

/// <summary>One joined pair, and which systems it counts as running through.</summary>
public readonly record struct NpcGatePair(string Faction, uint Near, uint Far, int MapJumps, int VoidJumps, NpcGateAim Aim,
    uint NearGate, uint FarGate)
{
    /// <summary>
    /// Always two ends, Near first then Far, each with its depth in g.
    /// </summary>
    public NpcGateEnd[] Ends(Galaxy g) =>
        [new(Near, NearGate, NpcGates.DepthOf(g, Near)), new(Far, FarGate, NpcGates.DepthOf(g, Far))];
}
