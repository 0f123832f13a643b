using So.Sim.Colonies;
using So.Sim.World;

namespace So.Tests.Sim.Social;

public class ColonyTests
{
    /// <summary>A colony founded and settled on Sol's garden world.</summary>
    private static ColonyState Settled(ColonyRules rules)
    {
        var earth = GalaxyGenerator.Generate(1).Systems[0].Bodies.First(b => b.Name == "Earth");
        var founded = Colony.Found(0, earth, Guid.NewGuid(), 0, rules);
        var (state, refusal) = Colony.Settle(founded, 1_000, rules);
        Assert.Equal(Colony.Refusal.None, refusal);
        Assert.Equal(Colony.Refusal.NoColonists, Colony.Settle(founded, 0, rules).refusal);
        return state;
    }

    [Fact]
    public void AColonyWithItsUpkeepGrowsAndOneWithoutFallsShort()
    {
        var rules = ColonyRules.Design;
        var start = Settled(rules);
        var fed = start;
        foreach (var (item, perDay) in Colony.Upkeep(start, rules, PlanetSkills.None).ToArray())
            fed = Colony.Supply(fed, item, perDay * 1_000);

        var grown = Colony.Advance(fed, 20, rules, _ => 10).Next;
        Assert.True(grown.Population > start.Population);
        Assert.False(grown.UpkeepShort);

        var starved = Colony.Advance(start, 20, rules, _ => 10).Next;   // trade is off: nothing comes in
        Assert.True(starved.UpkeepShort);
        Assert.Equal(start.Population, starved.Population);
    }
}
