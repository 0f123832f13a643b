#if SO_SIM_TRAFFIC // the fight harness is out of So.Sim's build until the sector world, fits and hulls compile (see README)
using So.Sim.Balance;

namespace So.Tests.Sim.Traffic;

public class FightHarnessTests
{
    [Fact]
    public void AShipThatNeverFightsLosesAndTheRunRepeats()
    {
        // a line cruiser flown to hold its guns on target against the same hull whose pilot sits idle
        var spec = new FightSpec(FightKind.Duel, "cruiser", "cruiser", FightBook.Sol, FightBook.Sol,
            Archetype.Line, Archetype.Line, SkillLevel.Max, SkillLevel.Max, PilotKind.Hold, PilotKind.Idle, 1);

        var result = FightBook.Run(spec);

        Assert.Equal(0, result.Winner);
        Assert.Equal(result.Hash, FightBook.Run(spec).Hash);
    }
}
#endif
