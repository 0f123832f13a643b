using System.Collections.Concurrent;
using System.Numerics;
using So.Client;
using So.Client.Gfx;
using So.ClientCore;
using So.ClientCore.Bot;
using So.Contracts;
using So.Sim.Fitting;
using So.Sim.Flight;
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
public sealed class FlightActionsTests : ScreenRig
{
    static int Key(GameAction action) => KeyBindings.Default(action).Primary;

    // CI has no sound card: SDL's dummy driver gives the playback device.
    static FlightActionsTests() => SDL_SetHint(SDL_HINT_AUDIO_DRIVER, "dummy");

    readonly AutoMine _autoMine = new();
    readonly FlightAssistPilot _assist = new();
    Program.Flight _flight = null!;
    AudioDirector? _audio;
    ShipInput _input;
    /// <summary>Every command the server answered with its receipt.</summary>
    readonly ConcurrentQueue<object> _answered = new();

    public override void Dispose()
    {
        _audio?.Dispose();
        base.Dispose();
    }

    /// <summary>Into the game as RunGame starts it: the connection, the screens on it, the flight over both.</summary>
    void Fly(BotDriver? bot = null, AudioDirector? audio = null)
    {
        _audio = audio;
        Server.Answered += _answered.Enqueue;
        Screens.Online = Join("Test Pilot");
        Screens.Bot = bot;
        _flight = new Program.Flight(Ui, Online, Screens, Hud, audio, _autoMine, _assist, bot);
        Until(() => Online.InSession);
    }

    /// <summary>One frame as RunGame's loop runs it: the keys, the step, the camera, the HUD and what
    /// it was clicked for, the overlays, the screens. The texts drawn.</summary>
    List<string> Frame(int[]? keys = null, Vector2? mouse = null, bool down = false, bool[]? held = null)
    {
        var (now, dt) = Clock();
        _input = _flight.Keys(keys ?? [], held ?? new bool[512], 0, ShipInput.None, now);
        Update(dt, _input);
        _audio?.Update(dt, new AudioFrame(true, false, false, 0, false, false, 0, 1, Online.SectorName));
        var camera = _flight.Camera(Online.Predicted.Position, ref ViewWidth, 1280, 800, dt);
        Ui.BeginFrame(1280, 800, 1f, mouse, down);
        _flight.DrawCamera(Ui, Fonts);
        var own = Online.Predicted;
        _flight.Act(Hud.DrawFlight(Ui, new HudFrame
        {
            Sector = Online.SectorName,
            Contacts = _flight.Contacts(now),
            Target = Online.Target,
            Position = own.Position,
            Forward = own.Forward,
            Bodies = Online.Bodies,
            ToScreen = at => camera.ProjectPlane(at.X, at.Y, 0) ?? new Vector2(-1e4f),
            PixelsPerMetre = camera.PixelsPerMetre,
            Boarding = BoardingUi.Card(Online),
            BoardLine = _flight.Boarding.Line(now),
            AbandonPick = _flight.Boarding.Pick,
            Cloak = (Online.Cloaked, Online.CloakLine() ?? ""),
            NowPlaying = _audio?.NowPlaying,
            Zoom = _flight.Zoom,
            Stats = Online.OwnFit.Defenses,
            Own = Online.OwnDefenses,
            Fit = Online.OwnFit,
            Hull = Online.Hull,
        }), now);
        _flight.Draw(Ui, Fonts, camera, now);
        Screens.Draw(now);
        return Ui.Draw.TextLog!.Select(t => t.Text).ToList();
    }

    /// <summary>The flight frame pumps the clicks and waits.</summary>
    internal override List<string> Pump(Vector2? mouse = null, bool down = false) => Frame(mouse: mouse, down: down);

    /// <summary>Does something that sends a command, and waits for the server's accepted receipt.</summary>
    void Answered(Action send) => Assert.True(Receipt(send).Accepted);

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
        Online.Skills.Restore("flight.carrier_handling", 1);
        Frame([Key(GameAction.RecoveryCircle)]);
        Assert.Equal(AssistMode.RecoveryCircle, _assist.Mode);
        Frame([Key(GameAction.RecoveryCircle)]);
        Assert.Equal(AssistStop.Cancelled, _assist.LastStop);

        // The power bias leaves as its command, which the server answers.
        Frame([Key(GameAction.PowerBias)]);
        Assert.Equal(PowerBias.Weapons, Online.PowerBias);
        PowerBiasCommand? bias = null;
        Until(() => (bias = _answered.OfType<PowerBiasCommand>().FirstOrDefault()) != null);
        Assert.Equal(PowerBiasCode.Weapons, bias!.Bias);
        Until(() => Online.LastReceipt is { Accepted: true } r && r.CommandId == bias.CommandId);
        Frame([Key(GameAction.BiasEngines)]);
        Assert.Equal(PowerBias.Engines, Online.PowerBias);
        Frame([Key(GameAction.RadarZoomIn)]);
        Assert.False(_flight.Zoom.Auto);

        // The afterburner is held, once it is learned.
        var held = new bool[512];
        held[Key(GameAction.Afterburner)] = true;
        Frame(held: held);
        Assert.False(_input.Afterburner);
        Online.Skills.Restore("flight.afterburner", 1);
        Frame(held: held);
        Assert.True(_input.Afterburner);

        // Land holds the dock key until a sim tick has taken it, however fast the frames come: the ship docks.
        FlyIntoReach();
        _flight.Act(HudAction.Land, 0);
        Frame();
        Frame();
        Frame();
        Until(() => Online.DockedBody?.Name == "Earth Station");

        // A click on a port tile opens its screen, and is no tap on the station under the port.
        Frame();
        Click("tile-Ship");
        Assert.Equal("hangar", Screens.OpenWindow());
        Assert.DoesNotContain(Ui.Controls, c => c.Id.StartsWith("objmenu-", StringComparison.Ordinal));
    }

    [Fact]
    public void TheShipCardsOrdersGoToTheTargetAndItsReportOpensOnThatShip()
    {
        Fly();
        var other = Join("Watcher");
        Until(() => other.InSession && Online.Remotes.Any(r => r.Id == other.Welcome!.YourShipId));
        Online.Target = other.Welcome!.YourShipId;
        Frame();
        Assert.Contains("Disengage", Frame());

        Answered(() => _flight.Act(HudAction.BoardCapture, 0));
        Answered(() => _flight.Act(HudAction.BoardCancel, 0));
        Answered(() => _flight.Act(HudAction.ClaimShip, 0));
        Answered(() => _flight.Act(HudAction.HoseFuel, 0));
        Answered(() => _flight.Act(HudAction.ScanShip, 0));
        Answered(() => Frame([Key(GameAction.Tackle)]));

        _flight.Act(HudAction.Report, 0);
        Assert.Equal("report", Screens.OpenWindow());
        Screens.CloseAll();
        Click("card-disengage");
        Assert.Equal(0u, Online.Target);
    }

    [Fact]
    public void TheTrackButtonsReachTheAudioAndABannedSongIsReportedToTheServer()
    {
        // A song in the ambient folder, as a short silent WAV the mixer plays.
        string folder = Path.Combine(Root, "assets", "audio", "ambient", "test");
        Directory.CreateDirectory(folder);
        using (var wav = new BinaryWriter(File.Create(Path.Combine(folder, "quiet_hours.wav"))))
        {
            const int Rate = 8000, Samples = Rate / 4;
            wav.Write("RIFF"u8); wav.Write(36 + Samples * 2); wav.Write("WAVEfmt "u8); wav.Write(16);
            wav.Write((short)1); wav.Write((short)1); wav.Write(Rate); wav.Write(Rate * 2); wav.Write((short)2); wav.Write((short)16);
            wav.Write("data"u8); wav.Write(Samples * 2); wav.Write(new byte[Samples * 2]);
        }
        var audio = AudioDirector.Create(silent: false, repoRoot: Root, Root);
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
        Online.Skills.Restore("flight.approach", 1);
        var ship = Online.Predicted.Position;
        ViewWidth = 4 * Online.Bodies.Min(b => (b.Position - ship).Length);
        var camera = _flight.Camera(ship, ref ViewWidth, 1280, 800, 0);
        var body = Online.Bodies.Select(b => (b, At: camera.ProjectPlane(b.Position.X, b.Position.Y)))
            .First(b => b.At is { X: > 250 and < 1030, Y: > 150 and < 650 });
        Assert.Contains(Loc.T("Travel to"), Tap(body.At!.Value));
        Click("objmenu-TravelTo");
        Assert.Equal((AssistMode.Approach, body.b.Position), (_assist.Mode, _assist.Destination));
    }
}
