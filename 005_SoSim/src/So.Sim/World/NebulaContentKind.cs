namespace So.Sim.World;

/// <summary>What a nebula holds inside it.</summary>
public enum NebulaContentKind : byte
{
    None, Pool, Nest, Wreck, Ambush,
}
