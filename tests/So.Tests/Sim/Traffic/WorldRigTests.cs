#if SO_SIM_TRAFFIC // WorldRig is out of So.Sim's build until the galaxy, history, fleet, territory and sector types compile (see README)
using So.Sim.Balance;
using So.Sim.World;

namespace So.Tests.Sim.Traffic;

public class WorldRigTests
{
    /// <summary>A rig over a generated galaxy, traffic attached, run for two strategic periods; the fold of its
    /// strategic state, traffic and roster.</summary>
    private static (ulong Hash, long Tick, int Npcs) Run(ulong seed)
    {
        var rig = new WorldRig(GalaxyGenerator.Generate(seed));
        rig.AttachTraffic();
        rig.StepStrategic();
        rig.StepStrategic();
        int npcs = rig.Galaxy.Systems.Sum(s => rig.Traffic!.NpcsIn(s.Id).Count);
        return (rig.Strategy.Hash() ^ rig.Traffic!.Hash() ^ rig.RosterHash(), rig.Strategy.Tick, npcs);
    }

    [Fact]
    public void AdvancesPopulatesAndRepeatsFromTheSameSeed()
    {
        var first = Run(11);
        Assert.True(first.Tick > 0);
        Assert.True(first.Npcs > 0);
        Assert.Equal(first, Run(11));
        Assert.NotEqual(first.Hash, Run(12).Hash);
    }
}
#endif
