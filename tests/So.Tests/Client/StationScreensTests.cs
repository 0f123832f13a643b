using So.Client;
using So.ClientCore;
using So.Contracts;
using So.UI;

namespace So.Tests.Client;

/// <summary>
/// The station's screens as <c>RunGame</c> draws them through <see cref="GameScreens"/>, against a
/// client of the game-server stand-in flown to Earth Station and docked there: the market and broker
/// from its row and key, and at the dock the prompt, the port, its bar and
/// the commands each sends, answered with their receipts.
/// </summary>
[Collection(nameof(GameScreensTests))]
public sealed class StationScreensTests(EarthStationPilot pilot) : ScreenRig(pilot)
{
    static readonly int F4 = KeyBindings.Default(GameAction.Broker).Primary;

    [Fact]
    public void TheMarketOpensFromItsRowAndKeyAndTradesAtTheDockedStationsBoard()
    {
        var online = Launch();
        // Away from a dock the key opens the broker, whose query is answered.
        Assert.Contains(Frame(keys: F4), t => t.StartsWith("BROKER", StringComparison.Ordinal));
        Assert.Equal("market", Screens.OpenWindow());
        Click("broker.here");
        AnsweredCommand<BrokerQuery>(q => (q.SystemId, q.BodyId) == (0u, 0u));
        Frame(keys: F4);
        Assert.Null(Screens.OpenWindow());

        FlyIntoReach();
        Interact(() => online.DockedBody != null);
        Frame(keys: KeyBindings.Esc);
        Assert.Contains("EARTH STATION  ·  MARKET", Click("gamemenu.market"));
        Until(() => online.Market != null);
        Assert.Contains(TradePanel.AskLabel(online.Market!.Lines[0]), Frame());
    }

    [Fact]
    public void AtADockThePortShowsTheBarItHasAndTheBarsAsksAreAnswered()
    {
        var online = Launch();
        Assert.Contains($"{KeyBindings.Key(GameAction.Interact)}   Dock at Earth Station", FlyIntoReach());
        Interact(() => online.DockedBody != null);
        Until(() => online.BarHere(online.SystemId, online.DockedBody!.Value.Id) != null);
        var port = Frame();
        Assert.Contains("EARTH STATION", port);
        Assert.Contains("The Sol Bar", port);
        Assert.DoesNotContain("Tasting Hall", port);

        var bar = Click("tile-Bar");
        Assert.Equal("bar", Screens.OpenWindow());
        Assert.Contains("Pull up a stool.", bar);
        Click("bar.tab.broker");
        Click("bar.tip.1");
        AnsweredCommand<BarCommand>(b => (b.Kind, b.Grade) == (BarCommandCode.Tip, 1));

        // Leaving the dock closes the bar with it.
        Interact(() => online.DockedBody == null);
        Frame();
        Assert.Null(Screens.OpenWindow());
    }

    [Fact]
    public void TheBarWithNoViewYetSaysSoInsteadOfThrowing()
    {
        using var online = new GameClient("127.0.0.1", 9, "offline");
        var bar = new BarPanel();
        bar.Show(online);
        Ui.BeginFrame(1280, 800);
        bar.Draw(Ui, Fonts.Item1, Fonts.Item2, Fonts.Item3, online);
        Assert.Contains(Ui.Draw.TextLog!, t => t.Text == "The bar is quiet.");
    }

    [Fact]
    public void TheShelterStashAtItsTopStaysThereWhenTheWheelScrollsUp()
    {
        using var online = new GameClient("127.0.0.1", 9, "offline");
        var shelter = new ShelterPanel();
        shelter.Show(online);
        var sheet = new ShelterView { Name = "Cave", Stash = [new CargoLine { Commodity = "Ore", Tonnes = 5 }] };
        Ui.BeginFrame(1280, 800);
        shelter.Draw(Ui, Fonts.Item1, Fonts.Item2, Fonts.Item3, online, sheet);
        var take = Ui.Controls.Single(c => c.Id == "shelter.take.Ore").Rect;
        Ui.BeginFrame(1280, 800, mouse: new(take.X + take.W / 2, take.Y + take.H / 2), wheel: 1f);
        shelter.Draw(Ui, Fonts.Item1, Fonts.Item2, Fonts.Item3, online, sheet);
        Assert.Contains(Ui.Draw.TextLog!, t => t.Text == "Ore");
    }
}
