using System.Numerics;
using So.Assets.Procedural;
using So.Client;
using So.Client.Gfx;
using So.Client.Mining;
using So.ClientCore;
using So.ClientCore.Bot;
using So.ClientCore.Tutorial;
using So.Contracts;
using So.Sim;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.Net;
using So.UI;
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

    readonly AutoMine _autoMine = new();
    readonly FlightAssistPilot _assist = new();
    Program.Flight _flight = null!;
    AudioDirector? _audio;
    WorldScene? _scene;
    ShipInput _input;

    public override void Dispose()
    {
        _audio?.Dispose();
        _scene?.Dispose();
        base.Dispose();
    }

    /// <summary>Into the game as RunGame starts it: the connection, the screens on it, the flight over both.</summary>
    void Fly(BotDriver? bot = null, AudioDirector? audio = null)
    {
        _audio = audio;
        _scene = new WorldScene(Root, Root);
        Screens.Online = Join("Test Pilot");
        Screens.Bot = bot;
        _flight = new Program.Flight(Ui, Online, Screens, Hud, audio, _autoMine, _assist, bot)
        {
            Guidance = Guidance.Load(Guidance.PathFor(Path.Combine(AppContext.BaseDirectory, "assets", "tutorial", "lessons"))),
        };
        Until(() => Online.InSession);
    }

    /// <summary>One frame as RunGame's loop runs it: the keys and the stick's <paramref name="input"/>, the step, the
    /// camera, the HUD from the flight's own frame and what it was clicked for, the overlays, the screens. The frame
    /// and the texts drawn.</summary>
    (HudFrame Frame, List<string> Texts) Frame(int[]? keys = null, Vector2? mouse = null, bool down = false, bool[]? held = null, ShipInput? input = null)
    {
        var (now, dt) = Clock();
        _input = _flight.Keys(keys ?? [], held ?? new bool[512], 0, input ?? ShipInput.None, now);
        Update(dt, _input);
        _audio?.Update(dt, new AudioFrame(true, false, false, 0, false, false, 0, 1, Online.SectorName));
        var camera = _flight.Camera(Online.Predicted.Position, ref ViewWidth, 1280, 800, dt);
        Ui.BeginFrame(1280, 800, 1f, mouse, down);
        _flight.DrawCamera(Ui, Fonts);
        var frame = _flight.Frame(camera, _scene!, Online.Asteroids, now);
        _flight.Act(Hud.DrawFlight(Ui, frame), now);
        _flight.Draw(Ui, Fonts, camera, now);
        Screens.Draw(now);
        return (frame, Ui.Draw.TextLog!.Select(t => t.Text).ToList());
    }

    /// <summary>What the server tells the pilot of its ship and work: the tank, its name and its ship's in the
    /// fleet, a protection timer of 90 s, and a delivery to Mars.</summary>
    void Told()
    {
        uint own = Online.Welcome!.YourShipId;
        Server.Tell("Test Pilot", new FuelStatus { Fuel = 20, Capacity = 30, PerJump = 10 });
        Server.Tell("Test Pilot", new Roster { Pilots = [new RosterEntry { ShipId = own, Name = "Test Pilot" }] });
        Server.Tell("Test Pilot", new FleetView { Ships = [new FleetShipInfo { FleetId = 1, Name = "Kestrel", LiveShipId = own }] });
        Server.Tell("Test Pilot", new ArrivalProtection { UntilTick = Server.Tick + 90 * 30 });
        Server.Tell("Test Pilot", new ActiveJobs { Jobs = [new JobInfo { Id = "job.mars", Kind = JobKindCode.Delivery, Status = JobStatusCode.Active,
            TargetSystem = Online.SystemId, TargetBody = Online.Bodies.Single(b => b.Name == "Mars").Id, TargetName = "Mars" }] });
        Until(() => Online.Fuel != null && Online.Fleet != null && Online.OwnName == "Test Pilot" && Online.ArrivalTimer != null && Online.Jobs.Length == 1);
    }

    /// <summary>The flight frame pumps the clicks and waits.</summary>
    internal override List<string> Pump(Vector2? mouse = null, bool down = false) => Frame(mouse: mouse, down: down).Texts;

    [Fact]
    public void FlightKeysAndTheHudsOrdersLeaveAsTheCommandsAndModesTheyName()
    {
        Fly();
        // The craft, the escorts and the salvage go to the server; the cloak from its HUD action (the button shows with
        // a cloak generator, which no hull here has a socket for).
        Frame([Key(GameAction.LaunchCraft)]);
        AnsweredCommand<BayCommand>(b => b.Command == BayCommandCode.Launch);
        Frame([Key(GameAction.RecallCraft)]);
        AnsweredCommand<BayCommand>(b => b.Command == BayCommandCode.Recall);
        Frame([Key(GameAction.EscortFollow)]);
        AnsweredCommand<EscortCommand>(e => e.Command == EscortCommandCode.Follow);
        Frame([Key(GameAction.Collect)]);
        AnsweredCommand<CollectWreck>(c => (c.PieceId, c.Stop) == (0u, false));
        _flight.Act(HudAction.Cloak, 0);
        AnsweredCommand<CloakCommand>(c => c.On);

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
        AnsweredCommand<PowerBiasCommand>(b => b.Bias == PowerBiasCode.Weapons);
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
        Assert.Contains("Disengage", Frame().Texts);

        uint ship = Online.Target;
        _flight.Act(HudAction.BoardCapture, 0);
        AnsweredCommand<BoardStart>(b => (b.TargetShipId, b.Action) == (ship, BoardActionCode.Capture));
        _flight.Act(HudAction.BoardCancel, 0);
        AnsweredCommand<BoardCancel>(_ => true);
        _flight.Act(HudAction.ClaimShip, 0);
        AnsweredCommand<ClaimShip>(c => c.ShipId == ship);
        _flight.Act(HudAction.HoseFuel, 0);
        AnsweredCommand<FuelTransferOrder>(f => f.Ship == ship);
        _flight.Act(HudAction.ScanShip, 0);
        AnsweredCommand<ScanObject>(o => (o.Kind, o.ObjectId) == (ScanKindCode.Ship, ship));
        Frame([Key(GameAction.Tackle)]);
        AnsweredCommand<TackleCommand>(t => (t.Target, t.Stop) == (ship, false));

        _flight.Act(HudAction.Report, 0);
        Assert.Equal("report", Screens.OpenWindow());
        Screens.CloseAll();
        Click("card-disengage");
        Assert.Equal(0u, Online.Target);
    }

    [Fact]
    public void ALockOnANewTargetKeepsItWithinThePilotsAllowance()
    {
        Fly();
        // Three locks held and allowed: the new target takes the oldest one's place.
        Online.Skills.SetGear([("locks", 4)]);
        Server.Tell("Test Pilot", new LockStatus { Ships = [11, 12, 13], ReadyTicks = [0, 0, 0], Allowed = 3 });
        Until(() => Online.Locks.Count == 3);
        Online.Target = 14;
        _flight.Act(HudAction.Lock, 0);
        Assert.Equal([12u, 13u, 14u], AnsweredCommand<LockTargets>(l => l.Ships.Contains(14u)).Ships);

        // One lock allowed: the new target is the one sent.
        Online.Skills.SetGear([("locks", 2)]);
        Online.Target = 15;
        _flight.Act(HudAction.Lock, 0);
        Assert.Equal([15u], AnsweredCommand<LockTargets>(l => l.Ships.Contains(15u)).Ships);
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
        Assert.Contains(title, Frame().Texts);

        Click("hud.track.keep");
        Assert.True(audio.NowPlayingKept);
        Click("hud.track.ban");
        Assert.Contains("Never play this song again?", Frame().Texts);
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
        var texts = Frame().Texts;
        Assert.Contains(texts, t => t.StartsWith(Loc.T("Galaxy map"), StringComparison.Ordinal));
        Assert.Contains(BotHud.Line(bot.Progress.Status, bot.Active), texts);
        bool active = bot.Active;
        Frame([BotHud.ToggleScancode]);
        Assert.NotEqual(active, bot.Active);
        Assert.Contains(BotHud.Line(bot.Progress.Status, bot.Active), Frame().Texts);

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

    [Fact]
    public void TheHudDrawsThePilotsFuelNameTimerMissionMarkAndJobArrowWhileGuidanceIsOn()
    {
        Fly();
        Told();
        var (frame, texts) = Frame();
        var mars = Online.Bodies.Single(b => b.Name == "Mars");
        // The tank in jumps, the pilot and the ship flown, the protection's ring in minutes.
        Assert.Equal(2 / 3.0, frame.Fuel, 6);
        Assert.Contains("2 J", texts);
        Assert.Contains("Test Pilot  ·  Kestrel", texts);
        Assert.Contains("2m", texts);
        // The job's mark on the radar, and its arrow at the screen's edge with the way to go.
        Assert.Equal(mars.Position, Assert.Single(frame.MissionMarks).Position);
        Assert.True(Assert.Single(frame.Waypoints).Arrow);
        string way = Loc.F("{0:0.0} km", ((mars.Position - frame.Position).Length - mars.Radius) / 1000.0);
        Assert.Contains(way, texts);

        // Guidance off in the settings: no job arrow.
        Screens.Pick(GameMenuAction.Settings);
        Frame();
        Click("settings.guidance");
        Screens.CloseAll();
        Assert.False(Screens.Gameplay.Guidance);
        (frame, texts) = Frame();
        Assert.Empty(frame.Waypoints);
        Assert.DoesNotContain(way, texts);
    }

    [Fact]
    public void TheCoachingHintPointsTheWayToTheJobAndGotItSendsItWithTheTutorialProgress()
    {
        Fly();
        Told();
        Until(() => Online.Tutorial != null);
        const string Line = "Your job is marked in gold. Follow the gold arrow to it.";
        Assert.Contains(Line, string.Join(" ", Frame().Texts));

        Click("guide.dismiss");
        Assert.DoesNotContain(Line, string.Join(" ", Frame().Texts));
        Until(() => Answered.Any(c => c is TutorialUpdate u && u.Completed.Contains(Guidance.Waypoint)));
    }

    [Fact]
    public void TheCoachingHintIsHiddenWhileAScreenIsOpen()
    {
        Fly();
        Told();
        Until(() => Online.Tutorial != null);
        const string Line = "Your job is marked in gold. Follow the gold arrow to it.";
        Screens.Pick(GameMenuAction.Settings);
        Assert.DoesNotContain(Line, string.Join(" ", Frame().Texts));

        Screens.CloseAll();
        Assert.Contains(Line, string.Join(" ", Frame().Texts));
    }

    [Fact]
    public void ThePilotsSystemsSkyIsPlacedOnTheFirstFrameInSol()
    {
        Fly();
        using var scene = new WorldScene(Root, Root);
        using var renderer = new Renderer(0, 1280, 800);
        Assert.Equal(SceneSystem.Sol.Id, Online.SystemId);
        Program.PlaceSystem(scene, renderer, Online.Galaxy.Find(Online.SystemId));
        Assert.NotNull(scene.SkyPick);
        Assert.NotEqual(SkyLook.Default, renderer.Sky);
    }

    [Fact]
    public void SafeFireHoldsFireOnARockWhileAShipIsInTheLineOfFireAndNotWithTheSettingOff()
    {
        Fly();
        var other = Join("Watcher");
        Until(() => other.InSession && Online.Remotes.Any(r => r.Id == other.Welcome!.YourShipId) && Online.Asteroids.Count > 0);
        // The ship flown to stand behind the Watcher, as seen from the nearest rock.
        var rock = Online.Asteroids.MinBy(r => (r.Position - Online.Predicted.Position).Length);
        var watcher = Online.Remotes.Single(r => r.Id == other.Welcome!.YourShipId).Present.Position;
        var stand = watcher + (watcher - rock.Position) * (100 / (watcher - rock.Position).Length);
        Until(() => (Online.Predicted.Position - stand).Length < 20, 60,
            () => FlightAssist.Steer(AssistMode.Approach, Online.Predicted, Online.Hull, stand, Vec2.Zero, 1));
        Online.Target = rock.Id;
        var fire = ShipInput.None with { Fire = true };

        var texts = Frame(input: fire).Texts;
        Assert.False(_input.Fire);
        Assert.Contains(texts, t => t.StartsWith("SHIP IN LINE OF FIRE: ", StringComparison.Ordinal));
        Assert.Contains("Holding fire: a ship is in the line of fire.", texts);

        // Safe fire off in the settings: the fire goes.
        Screens.Pick(GameMenuAction.Settings);
        Frame();
        Click("settings.safe_fire");
        Screens.CloseAll();
        texts = Frame(input: fire).Texts;
        Assert.True(_input.Fire);
        Assert.DoesNotContain("Holding fire: a ship is in the line of fire.", texts);
    }

    [Fact]
    public void AFirstPullOnANeutralShipIsHeldWithTheNeutralWarningOnItsCard()
    {
        Fly();
        var other = Join("Watcher");
        Until(() => other.InSession && Online.Remotes.Any(r => r.Id == other.Welcome!.YourShipId));
        Online.Target = other.Welcome!.YourShipId;
        var (frame, texts) = Frame(input: ShipInput.None with { Fire = true });
        Assert.False(_input.Fire);
        Assert.Equal(Online.Target, frame.NeutralWarningFor);
        Assert.Contains(NeutralFire.Line, string.Join(" ", texts));
    }

    [Fact]
    public void InsideEarthStationsRingTheHudShowsSafeSpaceAndTheFireIsHeld()
    {
        Fly();
        // Over Luna, no port, the body's card offers no landing: the no-dock flag and landing class the server sends are kept.
        So.Sim.World.Body Luna() => Online.Bodies.Single(b => b.Name == "Luna");
        Until(() => (Online.Predicted.Position - Luna().Position).Length < Luna().Radius, 60,
            () => FlightAssist.Steer(AssistMode.Approach, Online.Predicted, Online.Hull, Luna().Position, Vec2.Zero, 50));
        Assert.Contains(Loc.T("Scenic world · survey and sampling from orbit · no port"), Frame().Texts);

        // The ship at the station, with a mass driver, whose shots the client fires itself.
        FlyIntoReach();
        Server.Tell("Test Pilot", new ShipFit { ShipId = Online.Welcome!.YourShipId, HullId = "core:hull/starter",
            Modules = [new FittedModule { Socket = "weapon", Module = "core:module/mass_driver_s" }] });
        Until(() => Online.OwnFit.Drivers.Count == 1);
        var fire = ShipInput.None with { Fire = true };
        long tick = Online.Tick;
        int shots = Online.ShotsFired;
        HudFrame frame;
        do { Thread.Sleep(5); frame = Frame(input: fire).Frame; } while (Online.Tick < tick + 30);
        Assert.True(_input.Fire);
        Assert.Equal(HudFlags.InSafe, frame.Flags & HudFlags.InSafe);
        Assert.Equal(shots, Online.ShotsFired);
    }

    [Fact]
    public void AnOreFilterSetOnTheRadarIsLoadedAgainByTheNextFlight()
    {
        // The pilot named and a scanner fitted: the radar's filter slots open.
        Fly();
        Told();
        Server.Tell("Test Pilot", new ShipFit { ShipId = Online.Welcome!.YourShipId, HullId = "core:hull/starter",
            Modules = [new FittedModule { Socket = "utility", Module = "core:module/survey_scanner_s" }] });
        Until(() => So.Sim.Survey.Sensors.Best(Online.OwnFit) != null);
        var ore = new So.Sim.Survey.SensorFilter(So.Sim.Survey.FilterChannel.Ore, 2);
        Assert.True(Frame().Frame.Filters!.Toggle(ore));
        Frame();
        _flight = new Program.Flight(Ui, Online, Screens, Hud, null, _autoMine, _assist, null);
        Assert.Equal([ore], Frame().Frame.Filters!.Active);
    }

    [Fact]
    public void ARockOfCopperOreIsDrawnFromTheCopperModels() =>
        Assert.Equal(RockMineral.Copper, AsteroidLibrary.Get(AsteroidLibrary.MineralOf(OreType.Copper), 0).Mineral);

    [Fact]
    public void TheWreckCardNamesComponentsOnlyWhenTheSalvageSkillsReadSystems()
    {
        // A wreck beside the ship whose appraisal holds a surviving component.
        Fly();
        Server.Tell("Test Pilot", new WreckReport { Piece = 7, Hull = "core:hull/starter", Tier = 1, Systems = ["core:module/mass_driver_s"] });
        Until(() => Online.Appraisal != null);
        typeof(GameClient).GetProperty(nameof(GameClient.Scrap))!.SetValue(Online, new[] { new ScrapView(7, Online.Predicted.Position, Vec2.Zero, 5) });
        List<string> Card() => [.. WreckReadouts.Card(Online, Online.Predicted.Position)!.Value.Lines.Select(l => l.Text)];

        Online.Skills.Restore("salvage.wreck_appraisal", 1);   // reads contents, not systems
        Assert.DoesNotContain(Card(), t => t.StartsWith("Component: ", StringComparison.Ordinal));
        Online.Skills.Restore("salvage.wreck_appraisal", 3);
        Assert.Contains(Card(), t => t.StartsWith("Component: ", StringComparison.Ordinal));
    }
}
