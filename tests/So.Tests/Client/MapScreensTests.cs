using System.Diagnostics;
using System.Numerics;
using So.Client;
using So.ClientCore;
using So.Sim;
using So.Sim.Flight;
using So.Stub.Server;
using Program = So.Client.Program;
using So.UI;

namespace So.Tests.Client;

/// <summary>
/// The Fly and Own rows' screens as <c>RunGame</c> builds and drives them, against a client of the
/// game-server stand-in: the galaxy map with its route and jump, the sector map risen by the flight
/// camera, skills, You, holdings and the journal, each from its row and its key.
/// </summary>
[Collection(nameof(GameScreensTests))]
public sealed class MapScreensTests : IDisposable
{
    const string DevToken = "dev-token-for-maps";
    const string Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans";
    static int KeyOf(GameAction a) => KeyBindings.Default(a).Primary;

    readonly string _root = Path.Combine(Path.GetTempPath(), "so-maps-" + Guid.NewGuid().ToString("N"));
    readonly string _userRoot = UserFolder.Root;
    readonly GameServerStub _server = new(devToken: DevToken);
    readonly UiContext _ui = new() { Audit = true };
    readonly GameMenu _menu = new();
    readonly Hud _hud;
    readonly GameScreens _screens;
    readonly Stopwatch _clock = Stopwatch.StartNew();
    double _last, _viewWidth = 2000;

    public MapScreensTests()
    {
        UserFolder.UseRoot(_root);
        _ui.Draw.TextLog = new();
        var px = Program.FontPixels(1f);
        var (bold, regular) = (File.ReadAllBytes(Font + "-Bold.ttf"), File.ReadAllBytes(Font + ".ttf"));
        var fonts = (new UiFont(bold, px.Bold), new UiFont(regular, px.Text), new UiFont(regular, px.Small), new UiFont(bold, px.Semibold));
        _hud = new Hud(fonts.Item1, fonts.Item2, fonts.Item3, fonts.Item4);
        _screens = new GameScreens(_ui, fonts, _menu, _hud, AccessibilitySettings.Load(AccessibilitySettings.DefaultPath));
    }

    public void Dispose()
    {
        _screens.Online?.Dispose();
        _server.Dispose();
        UserFolder.UseRoot(_userRoot);
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    GameClient Connect()
    {
        _screens.Online = new GameClient("127.0.0.1", _server.Port, DevToken, pilotName: "Map Pilot");
        _screens.Server = "127.0.0.1:" + _server.Port;
        Until(() => _screens.Online.InSession && _screens.Online.Flying);
        return _screens.Online;
    }

    /// <summary>One frame as RunGame's loop runs it: the input (with the map's dock key), the update, the
    /// camera through the sector map's glide, the keys, the HUD, the screens, the menu. The texts drawn.</summary>
    List<string> Frame(Vector2? mouse = null, bool down = false, params int[] keys)
    {
        double now = _clock.Elapsed.TotalSeconds;
        var online = _screens.Online!;
        online.Update(now - _last, _screens.MapDocking ? new ShipInput(false, 0, false, false, true, false) : ShipInput.None);
        _screens.MapCamera(online.Predicted.Position, ref _viewWidth, now - _last);
        _last = now;
        _ui.BeginFrame(1280, 800, 1f, mouse, down);
        foreach (int key in keys)
            _screens.Key(key);
        if (online.Flying)
            _hud.DrawFlight(_ui, new HudFrame());
        _screens.Draw(now);
        _screens.DrawMenu();
        return _ui.Draw.TextLog!.Select(t => t.Text).ToList();
    }

    List<string> Press(params int[] keys) => Frame(keys: keys);

    List<string> Click(string id)
    {
        var at = _ui.Controls.Single(c => c.Id == id).Rect;
        var centre = new Vector2(at.X + at.W / 2, at.Y + at.H / 2);
        Frame(centre, true);
        Frame(centre);
        return Frame();
    }

    void Until(Func<bool> done, double seconds = 15)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed.TotalSeconds < seconds)
        {
            Thread.Sleep(5);
            Frame();
        }
        Assert.True(done(), "timed out");
    }

    [Fact]
    public void EachScreenOpensFromItsMenuRowAndItsKeyAndDrawsWhatTheClientHolds()
    {
        var online = Connect();
        string here = online.PlaceName(online.SystemId).ToUpperInvariant();
        foreach (var (row, key, shown) in new[]
        {
            ("galaxy", GameAction.GalaxyMap, "YOU ARE IN " + here),
            ("skills", GameAction.Skills, "Skills"),
            ("you", GameAction.You, "Ships and fleet"),
            ("holdings", GameAction.Territory, "Holdings"),
            ("journal", GameAction.Missions, "My work"),
        })
        {
            Press(KeyBindings.Esc);
            Assert.Contains(Click("gamemenu." + row), t => t.Contains(shown, StringComparison.Ordinal));
            Assert.Equal(row, _screens.OpenWindow());
            Press(KeyBindings.Esc);
            Press(KeyBindings.Esc);
            Assert.Null(_screens.OpenWindow());
            Assert.Contains(Press(KeyOf(key)), t => t.Contains(shown, StringComparison.Ordinal));
            Assert.DoesNotContain(Press(KeyOf(key)), t => t.Contains(shown, StringComparison.Ordinal));
        }
    }

    [Fact]
    public void ARoutePlottedOnTheGalaxyMapIsFlownByTheJumpTheServerAnswers()
    {
        var online = Connect();
        uint start = online.SystemId;
        Press(KeyOf(GameAction.GalaxyMap));
        uint next = online.Galaxy.JumpNeighbours(start).First();
        Assert.Contains(Click("galaxy-sys-" + next), t => t.StartsWith("Route: 1 jump", StringComparison.Ordinal));
        Assert.Equal([next], online.Route);
        Click("galaxy-jump");
        Until(() => online.SystemId == next && online.Flying, 20);
        Assert.Contains(Frame(), t => t.Contains("YOU ARE IN " + online.PlaceName(next).ToUpperInvariant(), StringComparison.Ordinal));
    }

    [Fact]
    public void TheSectorMapRisesOverTheFlightViewFromItsKeyAndFallsBackOnEsc()
    {
        var online = Connect();
        string name = online.PlaceName(online.SystemId).ToUpperInvariant();
        Press(KeyOf(GameAction.SectorMap));
        Assert.Equal("sector", _screens.OpenWindow());
        Until(() => _viewWidth > 20000 && Frame().Any(t => t.StartsWith(name + "   ·", StringComparison.Ordinal)));
        Press(KeyBindings.Esc);
        Until(() => _viewWidth < 3000);
        Assert.DoesNotContain(Frame(), t => t.StartsWith(name + "   ·", StringComparison.Ordinal));
    }

    [Fact]
    public void ASkillPickedOnTheSkillsScreenIsSentForTraining()
    {
        var online = Connect();
        Press(KeyOf(GameAction.Skills));
        Click("skills.explainer.close");
        // Each skill with its rank as the client's sheet holds it.
        Assert.Contains($"Rank {online.Skills.Rank("flight.light_hulls")} of 5", Frame());
        Click("skills.cell.flight.hull_qualification");
        var before = online.LastReceipt;
        Click("skills.train.flight.hull_qualification");
        Until(() => online.LastReceipt is { Accepted: true } r && !ReferenceEquals(r, before));
    }
}
