#if SO_SIM_ENCOUNTERS // JobBoards is out of So.Sim's build until Galaxy, MarketSpec and MissionCatalog compile (see README)
using So.Sim.Economy;
using So.Sim.Logistics;
using So.Sim.World;

namespace So.Tests.Sim.Encounters;

public class JobBoardsTests
{
    [Fact]
    public void JobsAreDrawnFromTheBoardsTheSameForEveryReader()
    {
        var galaxy = GalaxyGenerator.Generate(7);
        var home = galaxy.Systems[0];
        var next = galaxy.Neighbours(home.Id).First();
        var here = new MarketSpec(home.Id, 1, "Here", MarketClass.Port, 100, []);
        var there = new MarketSpec(next, 1, "There", MarketClass.Port, 100, []);
        var boards = new JobBoards(galaxy, EconomyCatalog.Default, [here, there], 99);

        var offers = Enumerable.Range(0, 24).Select(w => boards.Offer(here, w)).ToList();
        Assert.All(offers, o => Assert.NotNull(o));
        Assert.Equal(offers, Enumerable.Range(0, 24).Select(w => new JobBoards(galaxy, EconomyCatalog.Default, [here, there], 99).Offer(here, w)));
        Assert.NotEqual(offers, Enumerable.Range(0, 24).Select(w => new JobBoards(galaxy, EconomyCatalog.Default, [here, there], 100).Offer(here, w)));
        foreach (var o in offers)
        {
            Assert.Equal((home.Id, 1u), (o!.IssuerSystem, o.IssuerBody));
            Assert.True(o.Kind == JobKind.Mission || (o.TargetSystem, o.TargetBody) == (next, 1u));   // freight goes a jump out
            Assert.Equal((long)Math.Round(o.PlannerMinutes * JobBoards.PaidRate[o.Tier] * JobRules.KType(o.Kind, 0)), o.Reward);
            Assert.Equal(o.PlannerMinutes * JobBoards.UrgencyS[o.Urgency] + 20, o.DeadlineMinutes, 9);
        }
    }

    [Fact]
    public void BoardWithNowhereToSendWorkPostsNothingAndWindowsTurnHourly()
    {
        var galaxy = GalaxyGenerator.Generate(7);
        var alone = new MarketSpec(galaxy.Systems[0].Id, 1, "Alone", MarketClass.Outpost, 100, []);
        var boards = new JobBoards(galaxy, EconomyCatalog.Default, [alone], 99);
        Assert.All(Enumerable.Range(0, 8), w => Assert.Null(boards.Offer(alone, w)));
        Assert.Equal(5, JobBoards.WindowAt(5 * 3600 + 3599));
        Assert.Equal(So.Sim.Social.Rates.Nph[0] / 60, JobBoards.PaidRate[0], 9);
    }
}
#endif
