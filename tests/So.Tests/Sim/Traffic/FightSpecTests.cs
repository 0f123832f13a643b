using So.Sim.Balance;

namespace So.Tests.Sim.Traffic;

public class FightSpecTests
{
    [Fact]
    public void KeyRebuildsTheExactSpec()
    {
        // Every optional field is set away from its default, so Key has to carry each one.
        var spec = new FightSpec(FightKind.Chase, "cruiser", "battleship", "sol", "ai",
            Archetype.Standoff, Archetype.Screen, SkillLevel.Low, SkillLevel.Max,
            PilotKind.Kite, PilotKind.Chase, 7, RangeKm: 7.25, Mode: EscapeMode.Run, Party: PartyKind.Pinner,
            SizeA: 2, SizeB: 5, PlantA: 0.8, Green: true);

        var back = FightSpec.Parse(spec.Key);

        Assert.Equal(spec, back);
        // The key itself is stable across a round trip.
        Assert.Equal(spec.Key, back.Key);
        var plain = new FightSpec(FightKind.Duel, "gunship", "gunship", "sol", "sol",
            Archetype.Factory, Archetype.Line, SkillLevel.Max, SkillLevel.Max, PilotKind.Hold, PilotKind.Hold, 0);
        Assert.Equal(plain, FightSpec.Parse(plain.Key));   // the defaults, None mode and party included
    }
}
