using So.Sim.Colonies;
using So.Sim.World;

namespace So.Tests.Sim.Social;

public class ColonyTests
{
    /// <summary>A colony founded and settled on Sol's garden world.</summary>
    private static ColonyState Settled(ColonyRules rules)
    {
        // Seed 1 puts Earth in the first system.
        var earth = GalaxyGenerator.Generate(1).Systems[0].Bodies.First(b => b.Name == "Earth");
        var founded = Colony.Found(0, earth, Guid.NewGuid(), 0, rules);
        var (state, refusal) = Colony.Settle(founded, 1_000, rules);
        Assert.Equal(Colony.Refusal.None, refusal);
        // The founded colony is reused, so Settle must leave its input unchanged. Zero colonists
        // are refused.
        Assert.Equal(Colony.Refusal.NoColonists, Colony.Settle(founded, 0, rules).refusal);
        return state;
    }

    [Fact]
    public void AColonyWithItsUpkeepGrowsAndOneWithoutFallsShort()
    {
        var rules = ColonyRules.Design;
        var start = Settled(rules);
        var fed = start;
        // Each upkeep item is stocked at a thousand times its daily amount, so 20 steps never run
        // short.
        foreach (var (item, perDay) in Colony.Upkeep(start, rules, PlanetSkills.None).ToArray())
            fed = Colony.Supply(fed, item, perDay * 1_000);

        var grown = Colony.Advance(fed, 20, rules, _ => 10).Next;
        Assert.True(grown.Population > start.Population);
        Assert.False(grown.UpkeepShort);

        var starved = Colony.Advance(start, 20, rules, _ => 10).Next;   // trade is off: nothing comes in
        Assert.True(starved.UpkeepShort);
        // Short upkeep holds the population where it was rather than shrinking it.
        Assert.Equal(start.Population, starved.Population);
    }
    [Fact]
    public void TerraformingIsStartedFromItsDeliveriesAndAdvancesStageByStage()
    {
        var rules = ColonyRules.Design;
        var sol = GalaxyGenerator.Generate(1).Systems[0];
        // The first body that can be terraformed and has no natural quality, so it cannot be
        // settled bare.
        var body = sol.Bodies.First(b => Colony.Terraformable(Colony.Found(0, b, Guid.NewGuid(), 0, rules)) && ColonyRules.NaturalQuality(b, null) <= 0);
        var bare = Colony.Found(0, body, Guid.NewGuid(), 0, rules);
        Assert.Equal(TerraformStage.None, bare.Stage);
        Assert.Equal(Colony.Refusal.NotHabitable, Colony.Settle(bare, 100, rules).refusal);
        Assert.Equal(Colony.Refusal.MissingInputs, Colony.StartTerraform(bare, rules).refusal);
        // The Atmosphere stage's water ice is drawn less the share the world gives locally.
        double Ice(ColonyRules r) => Colony.StageInputs(bare, r.StageOf(TerraformStage.Atmosphere), r).Single(i => i.item == ColonyRules.WaterIce).qty;
        Assert.Equal(Ice(rules with { LocalIceShare = 0 }) * (1 - rules.LocalIceShare), Ice(rules), 9);

        var stocked = bare;
        foreach (var stage in new[] { TerraformStage.Seed, TerraformStage.Atmosphere, TerraformStage.Biosphere })
        {
            var spec = rules.StageOf(stage);
            // Upfront amounts once and each stage's running inputs twice, for all three stages, so
            // no stage runs short.
            foreach (var (item, qty) in Colony.Upfront(spec)) stocked = Colony.Supply(stocked, item, qty);
            foreach (var (item, qty) in Colony.StageInputs(stocked, spec, rules)) stocked = Colony.Supply(stocked, item, qty * 2);
        }
        var (started, refusal) = Colony.StartTerraform(stocked, rules);
        Assert.Equal(Colony.Refusal.None, refusal);
        Assert.Equal(TerraformStage.Seed, started.Stage);
        Assert.Equal(Colony.Refusal.AlreadyStarted, Colony.StartTerraform(started, rules).refusal);

        var days = Colony.StageLength(started, rules);
        // Enough steps to pass the stage's end. For example, a 30-day stage with 7-day steps takes
        // ceil(4.29) + 1 = 6 steps.
        var on = Colony.Advance(started, (long)Math.Ceiling(days / rules.StepDays) + 1, rules, _ => 10).Next;
        Assert.True(on.Stage > TerraformStage.Seed);
        Assert.False(on.TerraformShort);

        var garden = Colony.Found(0, sol.Bodies.First(b => b.Name == "Earth"), Guid.NewGuid(), 0, rules);
        // A garden world is refused as not terraformable.
        Assert.Equal(Colony.Refusal.NotTerraformable, Colony.StartTerraform(garden, rules).refusal);
    }
}
