using So.Sim.World;

namespace So.Sim.Territory;

/// <summary>What an NPC gate pair is laid for (no level is named by the code yet).</summary>
public enum NpcGateAim : byte
{
}

/// <summary>The NPC gates' placing rules.</summary>
public static class NpcGates
{
    /// <summary>A gate end's depth: systems from the edge of the protected core, as the forts read it.</summary>
    public static int DepthOf(Galaxy g, uint system) => g.Find(system)?.CoreDepth ?? 0;
}
