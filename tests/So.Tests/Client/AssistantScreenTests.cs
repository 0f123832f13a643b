using System.Diagnostics;
using System.Numerics;
using So.Assistant;
using So.Client;
using So.ClientCore;
using So.Contracts;
using So.Sim.Flight;
using So.Sim.Traffic;
using So.Stub.Server;
using Program = So.Client.Program;
using So.UI;

namespace So.Tests.Client;

/// <summary>
/// The assistant in the game, as <c>RunGame</c> builds and drives it (one <see cref="GameScreens"/> over a UI
/// context, the DejaVu fonts, the HUD and the menu), against a client of the game-server stand-in: a question
/// typed in its box goes out through the connection, its answer is drawn, a confirmed plan leaves as its
/// command, and an action the game does itself is done.
/// </summary>
[Collection(nameof(GameScreensTests))]
public sealed class AssistantScreenTests : IDisposable
{
    const string DevToken = "dev-token-for-the-assistant";
    const string Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans";
    static readonly int Slash = KeyBindings.Default(GameAction.Assistant).Primary;

    readonly string _root = Path.Combine(Path.GetTempPath(), "so-assistant-" + Guid.NewGuid().ToString("N"));
    readonly string _userRoot = UserFolder.Root;
    readonly GameServerStub _server = new(devToken: DevToken);
    readonly UiContext _ui = new() { Audit = true };
    readonly GameMenu _menu = new();
    readonly Hud _hud;
    readonly GameScreens _screens;
    readonly Stopwatch _clock = Stopwatch.StartNew();
    double _last;
    ShipInput _input = ShipInput.None;

    public AssistantScreenTests()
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

    /// <summary>One frame as RunGame's loop draws it: the keys pressed, the screens, the menu. The texts drawn.</summary>
    List<string> Frame(Vector2? mouse = null, bool down = false, string typed = "", bool enter = false, params int[] keys)
    {
        double now = _clock.Elapsed.TotalSeconds;
        _screens.Online!.Update(now - _last, _input);
        _last = now;
        _ui.BeginFrame(1280, 800, 1f, mouse, down);
        _ui.Keyboard(typed, 0, enter);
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

    /// <summary>Flies the ship to Earth Station's pad and docks, as a pilot at the keys would.</summary>
    void DockAtEarthStation(GameClient online)
    {
        Until(() => online.Flying && online.Bodies.Any(b => b.Name == "Earth Station"));
        bool near = false;
        Until(() =>
        {
            var station = online.Bodies.First(b => b.Name == "Earth Station");
            var own = online.Predicted;
            near = (station.Position - own.Position).Length < station.Radius * 0.5;
            _input = near && own.Speed < 20 ? ShipInput.None with { Interact = !_input.Interact }
                : NpcSteering.Steer(own, online.Hull, station.Position, 250);
            return online.DockedBody.HasValue;
        }, 60);
        _input = ShipInput.None;
    }

    [Fact]
    public void AQuestionTypedInTheBoxComesBackAsTheEnginesAnswerAndAConfirmedBuyLeavesAsItsCommand()
    {
        var online = _screens.Online = new GameClient("127.0.0.1", _server.Port, DevToken, pilotName: "Test Pilot");
        DockAtEarthStation(online);

        // The key opens the box with its input focused; typed text is the question, Enter asks it.
        Assert.Contains("Ask the assistant · Enter asks · Esc closes", Frame(keys: [Slash]));
        Assert.Equal("assistant", _screens.OpenWindow());
        Frame(typed: "buy 10 water ice", enter: true);
        Guid asked = online.AssistantPending;
        Assert.NotEqual(Guid.Empty, asked);
        Assert.Contains("Working it out...", Frame());

        // From here on the stand-in's answers (issue 33's first half): the engine's buy preview comes
        // back and is drawn, and its confirm leaves as the buy the receipt names.
        Until(() => online.AssistantPending == default);
        var reply = online.Assistant!;
        Assert.Equal((asked, AssistantReplyKind.Preview, "title.buy"), (reply.RequestId, reply.Kind, reply.Title.Key));
        Assert.Contains(Strings.Render(reply.Title, Loc.Translator), Frame());
        Click("assistant.confirm");
        Until(() => online.AssistantReceipt != null);
        Assert.Equal((reply.CommandId, true), (online.AssistantReceipt!.CommandId, online.AssistantReceipt.Accepted));
        Assert.Contains("Done.", Frame());

        // An action the game does itself: the escape, played again by the shell.
        Click(AssistantPanel.InputId);
        Frame(typed: "play the tutorial again", enter: true);
        Until(() => online.AssistantPending == default);
        Assert.Contains("Play the escape again", Frame());
        Click("assistant.open");
        Assert.True(_screens.OpenTutorial);
        Assert.Null(_screens.OpenWindow());
    }
}
