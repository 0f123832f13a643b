using System.Diagnostics;
using System.Numerics;
using So.Client;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Economy;
using So.Sim.Flight;
using So.Sim.World;
using So.Stub.Server;
using Program = So.Client.Program;
using So.UI;

namespace So.Tests.Client;

/// <summary>The game-server stand-in and one pilot in it, shared by the station tests so the ship flies
/// out to Earth Station once.</summary>
public sealed class EarthStationPilot : IDisposable
{
    const string DevToken = "dev-token-for-stations";

    public GameServerStub Server { get; } = new(devToken: DevToken);
    public GameClient Client { get; }

    public EarthStationPilot()
    {
        Client = new GameClient("127.0.0.1", Server.Port, DevToken, pilotName: "Trader");
        var clock = Stopwatch.StartNew();
        while (!(Client.InSession && Client.Flying) && clock.Elapsed.TotalSeconds < 10)
        {
            Thread.Sleep(5);
            Client.Update(0.005, ShipInput.None);
        }
    }

    public void Dispose()
    {
        Client.Dispose();
        Server.Dispose();
    }
}

/// <summary>
/// The station's screens as <c>RunGame</c> draws them through <see cref="GameScreens"/>, against a
/// client of the game-server stand-in flown to Earth Station and docked there: the market and broker
/// from its row and key, the store from its row, and at the dock the prompt, the port, its bar and
/// the commands each sends, answered with their receipts.
/// </summary>
[Collection(nameof(GameScreensTests))]
public sealed class StationScreensTests : IDisposable, IClassFixture<EarthStationPilot>
{
    const string Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans";
    static readonly int F4 = KeyBindings.Default(GameAction.Broker).Primary;

    readonly string _root = Path.Combine(Path.GetTempPath(), "so-stations-" + Guid.NewGuid().ToString("N"));
    readonly string _userRoot = UserFolder.Root;
    readonly GameClient _online;
    readonly UiContext _ui = new() { Audit = true };
    readonly GameMenu _menu = new();
    readonly (UiFont, UiFont, UiFont, UiFont) _fonts;
    readonly GameScreens _screens;
    readonly Stopwatch _clock = Stopwatch.StartNew();
    double _last;

    public StationScreensTests(EarthStationPilot pilot)
    {
        _online = pilot.Client;
        UserFolder.UseRoot(_root);
        _ui.Draw.TextLog = new();
        var px = Program.FontPixels(1f);
        var (bold, regular) = (File.ReadAllBytes(Font + "-Bold.ttf"), File.ReadAllBytes(Font + ".ttf"));
        _fonts = (new UiFont(bold, px.Bold), new UiFont(regular, px.Text), new UiFont(regular, px.Small), new UiFont(bold, px.Semibold));
        _screens = new GameScreens(_ui, _fonts, _menu, new Hud(_fonts.Item1, _fonts.Item2, _fonts.Item3, _fonts.Item4),
            AccessibilitySettings.Load(AccessibilitySettings.DefaultPath));
    }

    public void Dispose()
    {
        UserFolder.UseRoot(_userRoot);
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    /// <summary>The shared pilot, launched if a test before left it docked.</summary>
    GameClient Connect()
    {
        _screens.Online = _online;
        Press(_online, () => _online.DockedBody == null);
        return _online;
    }

    /// <summary>Presses the interact key, frame on frame off, until <paramref name="done"/>: a dock or a launch.</summary>
    void Press(GameClient online, Func<bool> done)
    {
        int frame = 0;
        Until(done, input: () => ShipInput.None with { Interact = frame++ % 2 == 0 });
    }

    /// <summary>One frame as RunGame's loop draws it: the flight input, the keys, the screens, the menu.</summary>
    List<string> Frame(Vector2? mouse = null, bool down = false, ShipInput? input = null, params int[] keys)
    {
        double now = _clock.Elapsed.TotalSeconds;
        _screens.Online!.Update(now - _last, input ?? ShipInput.None);
        _last = now;
        _ui.BeginFrame(1280, 800, 1f, mouse, down);
        foreach (int key in keys)
            _screens.Key(key);
        _screens.Draw(now);
        _screens.DrawMenu();
        return _ui.Draw.TextLog!.Select(t => t.Text).ToList();
    }

    List<string> Click(string id)
    {
        var at = _ui.Controls.Single(c => c.Id == id).Rect;
        var centre = new Vector2(at.X + at.W / 2, at.Y + at.H / 2);
        Frame(centre, true);
        Frame(centre);
        return Frame();
    }

    void Until(Func<bool> done, double seconds = 10, Func<ShipInput>? input = null)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < seconds)
        {
            Thread.Sleep(5);
            Frame(input: input?.Invoke());
        }
        Assert.True(done(), "timed out");
    }

    /// <summary>Flies the ship to Earth Station until the dock is in reach; the prompt drawn then.</summary>
    List<string> FlyIntoReach(GameClient online)
    {
        Body Station() => online.Bodies.Single(b => b.Name == "Earth Station");
        bool InReach() => Piloting.DockableBody(online.Predicted, online.Bodies, null, online.Hull.DockSpeed)?.Id == Station().Id;
        Until(InReach, 60, () => FlightAssist.Steer(AssistMode.Approach, online.Predicted, online.Hull, Station().Position, Vec2.Zero, 50));
        return Frame();
    }

    /// <summary>The receipt of the next command this client sends, waited for.</summary>
    CommandReceipt Answered(GameClient online, Action send)
    {
        var before = online.LastReceipt;
        send();
        Until(() => online.LastReceipt != before);
        return online.LastReceipt;
    }

    [Fact]
    public void TheMarketOpensFromItsRowAndKeyAndTradesAtTheDockedStationsBoard()
    {
        var online = Connect();
        // Away from a dock the key opens the broker, whose query is answered.
        Assert.Contains(Frame(keys: F4), t => t.StartsWith("BROKER", StringComparison.Ordinal));
        Assert.Equal("market", _screens.OpenWindow());
        Assert.True(Answered(online, () => Click("broker.here")).Accepted);
        Frame(keys: F4);
        Assert.Null(_screens.OpenWindow());

        FlyIntoReach(online);
        Press(online, () => online.DockedBody != null);
        Frame(keys: KeyBindings.Esc);
        Assert.Contains("EARTH STATION  ·  MARKET", Click("gamemenu.market"));
        Until(() => online.Market != null);
        var spec = MarketBuilder.Cached(online.Galaxy, EconomyCatalog.Default).Single(m => m.SystemId == online.SystemId && m.BodyId == online.DockedBody!.Value.Id);
        var board = new Market(spec);
        Assert.Equal(spec.Lines.Select((_, i) => board.AskOf(i)), online.Market!.Lines.Select(l => l.Ask));
        Assert.Contains(TradePanel.AskLabel(online.Market.Lines[0]), Frame());
        // QA's tab steps open the market on the tab they name.
        Assert.True(_screens.Run(new QaStep("market.tab.alerts", "Market and broker / Alerts tab", QaWhere.Docked, 1)).Showing!());
    }

    [Fact]
    public void TheStoreOpensFromItsRowAndAsksTheServerWhatItOffers()
    {
        var online = Connect();
        Frame(keys: KeyBindings.Esc);
        var texts = Click("gamemenu.store");
        Assert.Equal("store", _screens.OpenWindow());
        Assert.Contains("Loading the store…", texts);
        Assert.Null(online.StoreCatalogue);
    }

    [Fact]
    public void AtADockThePortShowsTheBarItHasAndTheBarsAsksAreAnswered()
    {
        var online = Connect();
        Assert.Contains($"{KeyBindings.Key(GameAction.Interact)}   Dock at Earth Station", FlyIntoReach(online));
        Press(online, () => online.DockedBody != null);
        Until(() => online.BarHere(online.SystemId, online.DockedBody!.Value.Id) != null);
        var port = Frame();
        Assert.Contains("EARTH STATION", port);
        Assert.Contains("The Sol Bar", port);
        Assert.DoesNotContain("Tasting Hall", port);

        var bar = Click("tile-Bar");
        Assert.Equal("bar", _screens.OpenWindow());
        Assert.Contains("Pull up a stool.", bar);
        Click("bar.tab.broker");
        Assert.True(Answered(online, () => Click("bar.tip.1")).Accepted);

        // Leaving the dock closes the bar with it.
        Press(online, () => online.DockedBody == null);
        Frame();
        Assert.Null(_screens.OpenWindow());
    }

    [Fact]
    public void TheBarWithNoViewYetSaysSoInsteadOfThrowing()
    {
        using var online = new GameClient("127.0.0.1", 9, "offline");
        var bar = new BarPanel();
        bar.Show(online);
        _ui.BeginFrame(1280, 800);
        bar.Draw(_ui, _fonts.Item1, _fonts.Item2, _fonts.Item3, online);
        Assert.Contains(_ui.Draw.TextLog!, t => t.Text == "The bar is quiet.");
    }
}
