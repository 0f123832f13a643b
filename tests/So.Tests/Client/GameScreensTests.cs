using System.Diagnostics;
using System.Numerics;
using So.Client;
using So.Client.Gfx;
using So.ClientCore;
using So.ClientCore.Bot;
using So.Sim.Flight;
using So.Stub.Server;
using Program = So.Client.Program;
using So.UI;

namespace So.Tests.Client;

/// <summary>The settings, the key bindings and the user folder are the process's own: these tests run alone.</summary>
[CollectionDefinition(nameof(GameScreensTests), DisableParallelization = true)]
public sealed class GameScreensCollection;

/// <summary>
/// The game's screens as <c>RunGame</c> builds and drives them (one <see cref="GameScreens"/> over a UI
/// context, the DejaVu fonts, the HUD and the menu), against a client of the game-server stand-in:
/// each opens from its menu row and its key and draws, the report and the start over reach the
/// server, and saved settings come back through the start's own load.
/// </summary>
[Collection(nameof(GameScreensTests))]
public sealed class GameScreensTests : IDisposable
{
    const string DevToken = "dev-token-for-screens";
    const string Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans";
    static readonly int F8 = KeyBindings.Default(GameAction.BugReport).Primary, F10 = KeyBindings.Default(GameAction.Settings).Primary,
        F11 = KeyBindings.Default(GameAction.Admin).Primary;

    readonly string _root = Path.Combine(Path.GetTempPath(), "so-screens-" + Guid.NewGuid().ToString("N"));
    readonly string _userRoot = UserFolder.Root;
    readonly GameServerStub _server = new(devToken: DevToken, staff: ["Staff"]);
    readonly UiContext _ui = new() { Audit = true };
    readonly GameMenu _menu = new();
    readonly Hud _hud;
    readonly GameScreens _screens;
    readonly Stopwatch _clock = Stopwatch.StartNew();
    double _last;

    public GameScreensTests()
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
        new AccessibilitySettings().Apply();
        FrameCap.Current = 0;
        UserFolder.UseRoot(_userRoot);
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    GameClient Connect(string pilot = "Test Pilot")
    {
        _screens.Online = new GameClient("127.0.0.1", _server.Port, DevToken, pilotName: pilot);
        _screens.Server = "127.0.0.1:" + _server.Port;
        Until(() => _screens.Online.InSession);
        return _screens.Online;
    }

    /// <summary>One frame as RunGame's loop draws it: the keys pressed, the HUD, the screens, the menu.
    /// The texts drawn.</summary>
    List<string> Frame(Vector2? mouse = null, bool down = false, string typed = "", bool enter = false, params int[] keys)
    {
        double now = _clock.Elapsed.TotalSeconds;
        _screens.Online?.Update(now - _last, ShipInput.None);
        _last = now;
        _ui.BeginFrame(1280, 800, 1f, mouse, down);
        _ui.Keyboard(typed, 0, enter);
        foreach (int key in keys)
            _screens.Key(key);
        if (_screens.Online is null)
        {
            // The front end: its menu, the screens over it.
            Picked = _screens.DrawMenu();
            _screens.Draw(now);
        }
        else
        {
            if (_screens.Online.Flying)
                _hud.DrawFlight(_ui, new HudFrame());
            _screens.Draw(now);
            Picked = _screens.DrawMenu();
        }
        return _ui.Draw.TextLog!.Select(t => t.Text).ToList();
    }

    List<string> Press(params int[] keys) => Frame(keys: keys);

    GameMenuAction Picked { get; set; }

    /// <summary>Presses and lets go over a control the last frame drew; the frame after.</summary>
    List<string> Click(string id)
    {
        var at = _ui.Controls.Single(c => c.Id == id).Rect;
        var centre = new Vector2(at.X + at.W / 2, at.Y + at.H / 2);
        Frame(centre, true);
        Frame(centre);
        return Frame();
    }

    void Until(Func<bool> done, double seconds = 10)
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
    public void EachScreenOpensFromItsMenuRowAndItsKeyAndDraws()
    {
        Connect("Staff");
        _screens.Bot = new BotDriver();
        foreach (var (row, key, title) in new[] { ("settings", F10, "Settings"), ("report", F8, "Report"), ("startover", 0, "Start over"), ("bot", 0, "Automation") })
        {
            Press(KeyBindings.Esc);
            Assert.Contains(title, Click("gamemenu." + row));
            Assert.Equal((row, false), (_screens.OpenWindow(), _menu.Open));
            Press(KeyBindings.Esc);
            Assert.Equal("menu", _screens.OpenWindow());
            Press(KeyBindings.Esc);
            if (key == 0)
                continue;
            Assert.Contains(title, Press(key));
            Press(KeyBindings.Esc);
            Assert.Null(_screens.OpenWindow());
        }
        // A key opens its screen and, pressed again, closes it; the staff window has its key alone.
        Assert.Contains("Settings", Press(F10));
        Assert.DoesNotContain("Settings", Press(F10));
        Until(() => _screens.Online!.Admin != null);
        Assert.Contains("Admin tools: Admin", Press(F11));
        Frame();
        Assert.DoesNotContain("Admin tools: Admin", Press(F11));
        Assert.Null(_screens.OpenPanel("notices"));
        Assert.Contains("Notices (N to close)", Frame());
        Assert.True(_screens.OpenForAssistant("panel:settings"));
        Assert.Contains("Settings", Frame());
    }

    [Fact]
    public void EscClosesTheTopScreenThenTheMenuItCameFromAndARebindTakesEscFirst()
    {
        Connect();
        Press(KeyBindings.Esc);
        Click("gamemenu.settings");
        Click("settings.tab.Controls");
        Click("access.key.Fire.1");
        Assert.Contains(Press(KeyBindings.Esc), t => t.StartsWith("Click an input", StringComparison.Ordinal));
        Assert.Equal("settings", _screens.OpenWindow());

        Press(KeyBindings.Esc);
        Frame();
        Assert.Equal("menu", _screens.OpenWindow());
        Press(KeyBindings.Esc);
        Assert.Null(_screens.OpenWindow());
        Assert.False(_screens.Covered);
    }

    [Fact]
    public void TheBugReportIsSentAndItsReceiptComesBack()
    {
        Connect();
        Press(F8);
        // Typing goes to the form: a bound key in the text is text, not a screen.
        Frame(typed: "the menu hides my ship", keys: [F10]);
        Assert.Equal("report", _screens.OpenWindow());
        Frame(enter: true);
        Assert.Null(_screens.OpenWindow());
        Until(() => Frame().Contains("Bug report sent. Thank you."));
    }

    [Fact]
    public void StartOverSendsItsConfirmWithTheManifestsStampAndThePilotIsWiped()
    {
        var online = Connect();
        Press(KeyBindings.Esc);
        Click("gamemenu.startover");
        Until(() => online.StartOver != null);
        for (int step = 1; step < StartOverPanel.StepCount; step++)
            Click("startover.next");
        long first = online.StartOver!.Stamp;
        Until(() => online.StartOver.Stamp != first && _ui.Controls.Any(c => c.Id == "startover.phrase"));
        Click("startover.phrase");
        Frame(typed: StartOverPanel.Phrase);
        Click("startover.confirm");
        Until(() => online.DisconnectReason != null);
        Assert.Contains(Program.PilotResetReason, online.DisconnectReason);
    }

    [Fact]
    public void SavedAccessibilityAndGameplaySettingsAreInForceAtTheNextStart()
    {
        Press(F10);
        Click("settings.frame_cap.2");
        Click("settings.render_scale.1");
        Click("settings.fullscreen");
        Click("settings.tab.Controls");
        Click("access.key.NextTarget.0");
        Press(F11 + 1);
        Click("settings.tab.Accessibility");
        Click("access.colour_blind");

        new AccessibilitySettings().Apply();
        using var renderer = new Renderer(0, 1280, 800);
        var (access, gameplay) = Program.SavedSettings(renderer);
        Assert.Equal(F11 + 1, KeyBindings.Current.Primary(GameAction.NextTarget));
        Assert.Same(access.Keys, KeyBindings.Current);
        Assert.True(Theme.ColourBlind);
        Assert.Equal((30, true), (gameplay.FrameCapFps, gameplay.Fullscreen));
        Assert.Equal((30, 0.75f), (FrameCap.Current, renderer.RenderScale));
    }

    [Fact]
    public void AMissingOrUnreadableSettingsFileStartsOnTheDefaults()
    {
        string path = Path.Combine(_root, "accessibility.json");
        Assert.Equal(KeyBindings.Default(GameAction.Fire).Primary, AccessibilitySettings.Load(path).Keys.Primary(GameAction.Fire));
        Directory.CreateDirectory(_root);
        File.WriteAllText(path, "{ \"keys\": { \"fire\": [41, 9] }, \"uiScale\": ");
        Assert.Equal(1f, AccessibilitySettings.Load(path).UiScale);
        // A key that may not be bound (Esc) keeps its default; the other slot is read.
        File.WriteAllText(path, "{ \"keys\": { \"fire\": [41, 9] }, \"text\": \"Large\" }");
        var read = AccessibilitySettings.Load(path);
        Assert.Equal((KeyBindings.Default(GameAction.Fire).Primary, 9, TextSize.Large),
            (read.Keys.Primary(GameAction.Fire), read.Keys.Secondary(GameAction.Fire), read.Text));
    }

    [Fact]
    public void TheFrontEndOpensSettingsAndABugReportThatIsKeptOfflineWithNoServer()
    {
        _menu.Show();
        Frame();
        Assert.Contains("Settings", Click("gamemenu.settings"));
        Assert.True(_menu.Open);
        Press(KeyBindings.Esc);
        Press(F8);
        Frame(typed: "no server yet", enter: true);
        Assert.Single(Directory.GetFiles(ReportDialog.OfflineFolder, "*.json"));
    }

    [Fact]
    public void QaAndTheAgentOpenTheScreensTheirPlanNamesAndSkipThoseNotInTheGame()
    {
        var online = Connect();
        var steps = QaPlan.Steps(_screens.MenuItems(), docked: false);
        var settingsTab = steps.Single(s => s.Id == "settings.tab.sound");
        var go = _screens.Run(settingsTab);
        Assert.Null(go.Skip);
        Frame();
        Assert.True(go.Showing!());

        _screens.CloseAll();
        Assert.False(_screens.AnyOpen);
        Assert.NotNull(_screens.Run(steps.Single(s => s.Id == "journal.view.boards")).Skip);
        Assert.Null(_screens.OpenPanel("menu"));
        Assert.Equal("menu", _screens.OpenWindow());
        Assert.NotNull(_screens.OpenPanel("bot"));   // no bot in this start: no Bot row
    }
}
