using So.ClientCore;
using So.Contracts;
using So.Sim.Economy;
using So.Sim.Logistics;
using So.Sim.World;

namespace So.Tests.ClientCore;

public class MissionTextsTests
{
    [Fact]
    public void AMissionABoardPostsReadsOnTheSlateFromTheBaseline()
    {
        // Seeds 7 and 99 fix the galaxy and the boards, so the same mission and template come out
        // every run.
        var galaxy = GalaxyGenerator.Generate(7);
        var home = galaxy.Systems[0];
        var next = galaxy.Neighbours(home.Id).First();
        var here = new MarketSpec(home.Id, 1, "Here", MarketClass.Port, 100, []);
        var boards = new JobBoards(galaxy, EconomyCatalog.Default, [here, new MarketSpec(next, 1, "There", MarketClass.Port, 100, [])], 99);
        // Up to 48 indexes are tried until an offer is a mission. First throws if none is.
        var offer = Enumerable.Range(0, 48).Select(w => boards.Offer(here, w)).First(o => o?.Kind == JobKind.Mission)!;

        var job = new JobInfo
        {
            Kind = JobKindCode.Mission, Item = offer.Item, Quantity = offer.Quantity,
            TargetSystem = next, TargetName = "Wolf 359",
        };
        Assert.Equal("dead_sites_2", MissionTexts.Template(job)?.Id);
        Assert.Equal(("Wreck Survey", "Salvage Desk"), (MissionTexts.Name(job), MissionTexts.Desk(job)));
        Assert.Equal("find 2 buried wreck fields with your beam; the nearest lies in Wolf 359", MissionTexts.What(job));
        Assert.True(MissionTexts.HasPlace(job));
    }
}
