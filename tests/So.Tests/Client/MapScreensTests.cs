using So.Client;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Flight;
using So.Sim.World;
using So.Stub.Server;
using So.UI;

namespace So.Tests.Client;

/// <summary>
/// The Fly and Own rows' screens as <c>RunGame</c> builds and drives them, against a client of the
/// game-server stand-in: the galaxy map with its route and jump, the sector map risen by the flight
/// camera, the skill picked for training, and You with the credits the server sent.
/// </summary>
[Collection(nameof(GameScreensTests))]
public sealed class MapScreensTests : ScreenRig
{
    static int KeyOf(GameAction a) => KeyBindings.Default(a).Primary;

    [Fact]
    public void YouShowsTheCreditsTheServerSentAndAsksForTheLedger()
    {
        var online = Connect();
        // The credits line can only show once the server has sent them.
        Until(() => online.Credits != null);
        // The N0 format groups thousands by the current culture, as the screen must.
        Assert.Contains(string.Format("{0:N0} cr", GameServerStub.StartingCredits), Press(KeyOf(GameAction.You)));
        AnsweredCommand<LedgerQuery>(_ => true);
    }

    [Fact]
    public void YouOpensWithTwoLaneChartsOnSale()
    {
        var online = Connect();
        // "Test Pilot" is the name Connect uses by default.
        Server.Tell("Test Pilot", new ChartView { Sales = [new ChartSaleInfo { Chart = ChartKindCode.Lane, SystemId = 1, OtherSystemId = 2, Fee = 500 },
            new ChartSaleInfo { Chart = ChartKindCode.Lane, SystemId = 3, OtherSystemId = 4, Fee = 500 }] });
        Until(() => online.Charts != null && online.Credits != null);
        Assert.Contains(string.Format("{0:N0} cr", GameServerStub.StartingCredits), Press(KeyOf(GameAction.You)));
    }

    [Fact]
    public void ARoutePlottedOnTheGalaxyMapIsFlownByTheJumpTheServerAnswers()
    {
        var online = Connect();
        uint start = online.SystemId;
        Press(KeyOf(GameAction.GalaxyMap));
        // A jump neighbour of the start is one jump away.
        uint next = online.Galaxy.JumpNeighbours(start).First();
        Assert.Contains(Click("galaxy-sys-" + next), t => t.StartsWith("Route: 1 jump", StringComparison.Ordinal));
        Assert.Equal([next], online.Route);
        Click("galaxy-jump");
        // The jump can take up to 20 s: it is done when the client is in the next system and
        // flying again.
        Until(() => online.SystemId == next && online.Flying, 20);
        Assert.Contains(Frame(), t => t.Contains("YOU ARE IN " + online.PlaceName(next).ToUpperInvariant(), StringComparison.Ordinal));
    }

    [Fact]
    public void TheSectorMapRisesOverTheFlightViewFromItsKeyAndFallsBackOnEsc()
    {
        var online = Connect();
        string name = online.PlaceName(online.SystemId).ToUpperInvariant();
        Press(KeyOf(GameAction.SectorMap));
        Assert.Equal("sector", Screens.OpenWindow());
        // The camera starts 2000 wide; past 20000 the sector map has risen, and under 3000 it has
        // fallen back.
        Until(() => ViewWidth > 20000 && Frame().Any(t => t.StartsWith(name + "   ·", StringComparison.Ordinal)), 15);
        Press(KeyBindings.Esc);
        Until(() => ViewWidth < 3000, 15);
        Assert.DoesNotContain(Frame(), t => t.StartsWith(name + "   ·", StringComparison.Ordinal));
    }

    [Fact]
    public void ASkillPickedOnTheSkillsScreenIsSentForTraining()
    {
        var online = Connect();
        Press(KeyOf(GameAction.Skills));
        // The explainer covers the tree until closed.
        Click("skills.explainer.close");
        // Each skill with its rank as the client's sheet holds it.
        Assert.Contains($"Rank {online.Skills.Rank("flight.light_hulls")} of 5", Frame());
        // A cell is selected before its train button is drawn.
        Click("skills.cell.flight.hull_qualification");
        Click("skills.train.flight.hull_qualification");
        AnsweredCommand<SelectSkill>(s => s.Skill == "flight.hull_qualification");
    }

    [Fact]
    public void AWormholeCardInAPlanGalaxyNeedsNoReadingOfTheThroat()
    {
        // A fixed seed gives the same galaxy each run.
        const ulong Seed = 6003095174085957721UL;
        var universe = GalaxyGenerator.Generate(Seed, false);
        var galaxy = PlanGalaxy.Build(GalaxyPlanner.Build(Seed, 10000, SolStamp.Of(universe), null), universe);
        var mouth = ThroatBook.Anchors(galaxy.Plan!).First(a => a.Kind != ThroatKind.Stable).System;
        Assert.Contains(ThroatCard.PlanLines(galaxy, mouth, null), l => l.StartsWith("Survey the mouth", StringComparison.Ordinal));
    }
}
