using So.Sim.World;

namespace So.Sim.Traffic;

public sealed partial class TrafficSim
{
    /// <summary>A spawning pass's running budget: the population cap, the next free id and the tick it spawns at.</summary>
    private struct SpawnBudget
    {
        public int budget;
        public uint next;
        public long tick;
    }

    /// <summary>The system a spawning pass is filling.</summary>
    private struct SpawnSite
    {
        public StarSystem sys;
    }
}
