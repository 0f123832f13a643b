using System.Diagnostics;
using System.Numerics;
using So.Client;
using So.Client.Gfx;
using So.ClientCore;
using So.ClientCore.Bot;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Stub.Server;
using So.UI;
using static SDL.SDL3;
using Program = So.Client.Program;

namespace So.Tests.Client;

/// <summary>
/// The flight frame as <c>RunGame</c> drives it (the flight keys, the camera, the HUD's clicks and the
/// overlays of <see cref="Program.Flight"/>, over a UI context with the DejaVu fonts and the screens),
/// against a client of the game-server stand-in, which answers every command with a receipt.
/// </summary>
[Collection(nameof(GameScreensTests))]
public sealed class FlightActionsTests : IDisposable
{
    const string DevToken = "dev-token-for-flight";
    const string Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans";
    static int Key(GameAction action) => KeyBindings.Default(action).Primary;

    // CI has no sound card: SDL's dummy driver gives the playback device.
    static FlightActionsTests() => SDL_SetHint(SDL_HINT_AUDIO_DRIVER, "dummy");

    readonly string _root = Path.Combine(Path.GetTempPath(), "so-flight-" + Guid.NewGuid().ToString("N"));
    readonly string _userRoot = UserFolder.Root;
    readonly GameServerStub _server = new(devToken: DevToken);
    readonly UiContext _ui = new() { Audit = true };
    readonly (UiFont Bold, UiFont Text, UiFont Small, UiFont Semibold) _fonts;
    readonly Hud _hud;
    readonly GameScreens _screens;
    readonly AutoMine _autoMine = new();
    readonly FlightAssistPilot _assist = new();
    readonly List<GameClient> _clients = [];
    readonly Stopwatch _clock = Stopwatch.StartNew();
    Program.Flight _flight = null!;
    GameClient _online = null!;
    AudioDirector? _audio;
    ShipInput _input;
    double _width = 2000, _last;

    public FlightActionsTests()
    {
        UserFolder.UseRoot(_root);
        _ui.Draw.TextLog = new();
        var px = Program.FontPixels(1f);
        var (bold, regular) = (File.ReadAllBytes(Font + "-Bold.ttf"), File.ReadAllBytes(Font + ".ttf"));
        _fonts = (new UiFont(bold, px.Bold), new UiFont(regular, px.Text), new UiFont(regular, px.Small), new UiFont(bold, px.Semibold));
        _hud = new Hud(_fonts.Bold, _fonts.Text, _fonts.Small, _fonts.Semibold);
        _screens = new GameScreens(_ui, _fonts, new GameMenu(), _hud, AccessibilitySettings.Load(AccessibilitySettings.DefaultPath));
    }

    public void Dispose()
    {
        foreach (var client in _clients) client.Dispose();
        _server.Dispose();
        _audio?.Dispose();
        UserFolder.UseRoot(_userRoot);
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    GameClient Join(string pilot)
    {
        var client = new GameClient("127.0.0.1", _server.Port, DevToken, pilotName: pilot);
        _clients.Add(client);
        return client;
    }

    /// <summary>Into the game as RunGame starts it: the connection, the screens on it, the flight over both.</summary>
    void Fly(BotDriver? bot = null, AudioDirector? audio = null)
    {
        (_online, _audio) = (Join("Test Pilot"), audio);
        _screens.Online = _online;
        _screens.Bot = bot;
        _flight = new Program.Flight(_ui, _online, _screens, _hud, audio, _autoMine, _assist, bot);
        Until(() => _online.InSession);
    }

    /// <summary>One frame as RunGame's loop runs it: the keys, the step, the camera, the HUD and what
    /// it was clicked for, the overlays, the screens. The texts drawn.</summary>
    List<string> Frame(int[]? keys = null, Vector2? mouse = null, bool down = false, bool[]? held = null)
    {
        double now = _clock.Elapsed.TotalSeconds, dt = now - _last;
        _last = now;
        _input = _flight.Keys(keys ?? [], held ?? new bool[512], 0, ShipInput.None, now);
        foreach (var client in _clients)
            client.Update(dt, client == _online ? _input : ShipInput.None);
        _audio?.Update(dt, new AudioFrame(true, false, false, 0, false, false, 0, 1, _online.SectorName));
        var camera = _flight.Camera(_online.Predicted.Position, ref _width, 1280, 800, dt);
        _ui.BeginFrame(1280, 800, 1f, mouse, down);
        _flight.DrawCamera(_ui, _fonts);
        var own = _online.Predicted;
        _flight.Act(_hud.DrawFlight(_ui, new HudFrame
        {
            Sector = _online.SectorName,
            Contacts = _flight.Contacts(now),
            Target = _online.Target,
            Position = own.Position,
            Forward = own.Forward,
            Bodies = _online.Bodies,
            ToScreen = at => camera.ProjectPlane(at.X, at.Y, 0) ?? new Vector2(-1e4f),
            PixelsPerMetre = camera.PixelsPerMetre,
            Boarding = BoardingUi.Card(_online),
            BoardLine = _flight.Boarding.Line(now),
            AbandonPick = _flight.Boarding.Pick,
            Cloak = (_online.Cloaked, _online.CloakLine() ?? ""),
            NowPlaying = _audio?.NowPlaying,
            Zoom = _flight.Zoom,
            Stats = _online.OwnFit.Defenses,
            Own = _online.OwnDefenses,
            Fit = _online.OwnFit,
            Hull = _online.Hull,
        }), now);
        _flight.Draw(_ui, _fonts, camera, now);
        _screens.Draw(now);
        return _ui.Draw.TextLog!.Select(t => t.Text).ToList();
    }

    /// <summary>Presses and lets go over a control the last frame drew; the frame after.</summary>
    List<string> Click(string id)
    {
        var at = _ui.Controls.Single(c => c.Id == id).Rect;
        return Tap(new Vector2(at.X + at.W / 2, at.Y + at.H / 2));
    }

    List<string> Tap(Vector2 at)
    {
        Frame(mouse: at, down: true);
        Frame(mouse: at);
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

    /// <summary>Does something that sends a command, and waits for the server's accepted receipt.</summary>
    void Answered(Action send)
    {
        var before = _online.LastReceipt;
        send();
        Until(() => !ReferenceEquals(_online.LastReceipt, before));
        Assert.True(_online.LastReceipt!.Accepted);
    }

    [Fact]
    public void FlightKeysAndTheHudsOrdersLeaveAsTheCommandsAndModesTheyName()
    {
        Fly();
        // The craft, the escorts and the salvage go to the server; the cloak from its HUD button.
        foreach (var key in new[] { GameAction.LaunchCraft, GameAction.RecallCraft, GameAction.EscortFollow, GameAction.Collect })
            Answered(() => Frame([Key(key)]));
        Answered(() => Click("hud.cloak"));

        // A mode the pilot has not learned refuses; learned, the same key flies it and pressed again stops it.
        Frame([Key(GameAction.RecoveryCircle)]);
        Assert.Equal((AssistMode.None, AssistStop.Locked), (_assist.Mode, _assist.LastStop));
        _online.Skills.Restore("flight.carrier_handling", 1);
        Frame([Key(GameAction.RecoveryCircle)]);
        Assert.Equal(AssistMode.RecoveryCircle, _assist.Mode);
        Frame([Key(GameAction.RecoveryCircle)]);
        Assert.Equal(AssistStop.Cancelled, _assist.LastStop);

        Frame([Key(GameAction.PowerBias)]);
        Assert.Equal(PowerBias.Weapons, _online.PowerBias);
        Frame([Key(GameAction.BiasEngines)]);
        Assert.Equal(PowerBias.Engines, _online.PowerBias);
        Frame([Key(GameAction.RadarZoomIn)]);
        Assert.False(_flight.Zoom.Auto);

        // The afterburner is held, once it is learned.
        var held = new bool[512];
        held[Key(GameAction.Afterburner)] = true;
        Frame(held: held);
        Assert.False(_input.Afterburner);
        _online.Skills.Restore("flight.afterburner", 1);
        Frame(held: held);
        Assert.True(_input.Afterburner);

        // Land holds the dock key three frames.
        _flight.Act(HudAction.Land, 0);
        Frame();
        Assert.True(_input.Interact);
    }

    [Fact]
    public void TheShipCardsOrdersGoToTheTargetAndItsReportOpensOnThatShip()
    {
        Fly();
        var other = Join("Watcher");
        Until(() => other.InSession && _online.Remotes.Any(r => r.Id == other.Welcome!.YourShipId));
        _online.Target = other.Welcome!.YourShipId;
        Frame();
        Assert.Contains("Disengage", Frame());

        Answered(() => _flight.Act(HudAction.BoardCapture, 0));
        Answered(() => _flight.Act(HudAction.BoardCancel, 0));
        Answered(() => _flight.Act(HudAction.ClaimShip, 0));
        Answered(() => _flight.Act(HudAction.HoseFuel, 0));
        Answered(() => _flight.Act(HudAction.ScanShip, 0));
        Answered(() => Frame([Key(GameAction.Tackle)]));

        _flight.Act(HudAction.Report, 0);
        Assert.Equal("report", _screens.OpenWindow());
        _screens.CloseAll();
        Click("card-disengage");
        Assert.Equal(0u, _online.Target);
    }

    [Fact]
    public void TheTrackButtonsReachTheAudioAndABannedSongIsReportedToTheServer()
    {
        // A song in the ambient folder, as a short silent WAV the mixer plays.
        string folder = Path.Combine(_root, "assets", "audio", "ambient", "test");
        Directory.CreateDirectory(folder);
        using (var wav = new BinaryWriter(File.Create(Path.Combine(folder, "quiet_hours.wav"))))
        {
            const int Rate = 8000, Samples = Rate / 4;
            wav.Write("RIFF"u8); wav.Write(36 + Samples * 2); wav.Write("WAVEfmt "u8); wav.Write(16);
            wav.Write((short)1); wav.Write((short)1); wav.Write(Rate); wav.Write(Rate * 2); wav.Write((short)2); wav.Write((short)16);
            wav.Write("data"u8); wav.Write(Samples * 2); wav.Write(new byte[Samples * 2]);
        }
        var audio = AudioDirector.Create(silent: false, repoRoot: _root, _root);
        Assert.NotNull(audio);
        Fly(audio: audio);
        Until(() => audio.NowPlaying != null);
        var title = audio.NowPlaying!.Value.Title;
        Assert.Contains(title, Frame());

        Click("hud.track.keep");
        Assert.True(audio.NowPlayingKept);
        Click("hud.track.ban");
        Assert.Contains("Never play this song again?", Frame());
        Click("hud.track.ban.yes");
        Assert.NotEmpty(audio.Settings.BannedTracks);
        // The verdicts go up as music reports, and each is marked once the server has it.
        Until(() => !audio.Settings.Unreported.Any());
    }

    [Fact]
    public void TheOverlaysDrawInTheFlightFrameAndTheirButtonsDoWhatTheyName()
    {
        var bot = new BotDriver();
        Fly(bot);
        var texts = Frame();
        Assert.Contains(texts, t => t.StartsWith(Loc.T("Galaxy map"), StringComparison.Ordinal));
        Assert.Contains(BotHud.Line(bot.Progress.Status, bot.Active), texts);
        bool active = bot.Active;
        Frame([BotHud.ToggleScancode]);
        Assert.NotEqual(active, bot.Active);
        Assert.Contains(BotHud.Line(bot.Progress.Status, bot.Active), Frame());

        // Free look: its button, its bar and its key back.
        Assert.Contains(Loc.T("FREE LOOK"), Click("cam-free"));
        Assert.True(_flight.Rig.Free);
        Frame([Key(GameAction.FreeLook)]);
        Frame();
        Assert.False(_flight.Rig.Free);

        // A tap on a body opens its menu; Travel to flies the travel assist there.
        _online.Skills.Restore("flight.approach", 1);
        var ship = _online.Predicted.Position;
        _width = 4 * _online.Bodies.Min(b => (b.Position - ship).Length);
        var camera = _flight.Camera(ship, ref _width, 1280, 800, 0);
        var body = _online.Bodies.Select(b => (b, At: camera.ProjectPlane(b.Position.X, b.Position.Y)))
            .First(b => b.At is { X: > 250 and < 1030, Y: > 150 and < 650 });
        Assert.Contains(Loc.T("Travel to"), Tap(body.At!.Value));
        Click("objmenu-TravelTo");
        Assert.Equal((AssistMode.Approach, body.b.Position), (_assist.Mode, _assist.Destination));
    }
}
