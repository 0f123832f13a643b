using System.Diagnostics;
using System.Numerics;
using So.Client;
using So.Client.Gfx;
using So.ClientCore;
using So.ClientCore.Bot;
using So.Contracts;
using So.UI;
using Program = So.Client.Program;

namespace So.Tests.Client;

/// <summary>
/// The port's Services tile, QA's walk and its findings as <c>RunGame</c> joins them: the screens through
/// <see cref="GameScreens"/>, the QA runner on the hands of the flight frame (<see cref="Program.Flight"/>), against
/// the pilot of the game-server stand-in at Earth Station; and the runner's findings in the Automation window.
/// </summary>
[Collection(nameof(GameScreensTests))]
public sealed class QaWalkTests(EarthStationPilot pilot) : ScreenRig(pilot)
{
    /// <summary>
    /// One auto-miner and one assist pilot, shared by the runner and the flight frame as RunGame
    /// shares them.
    /// </summary>
    readonly AutoMine _autoMine = new();
    readonly FlightAssistPilot _assist = new();
    Program.Flight? _flight;
    /// <summary>
    /// The runner's clock, advanced by hand apart from the rig's wall clock.
    /// </summary>
    double _now;

    /// <summary>The screens' frame, then in flight the flight frame's camera and overlays, as RunGame draws them.</summary>
    internal override List<string> Pump(Vector2? mouse = null, bool down = false)
    {
        Frame(mouse, down);
        if (_flight is null)
            return Ui.Draw.TextLog!.Select(t => t.Text).ToList();
        // The camera moves ViewWidth in place, as the sector map's glide does.
        var camera = _flight.Camera(Online.Predicted.Position, ref ViewWidth, 1280, 800, 1 / 60.0);
        _flight.Draw(Ui, Fonts, camera, Clock().Now);
        return Ui.Draw.TextLog!.Select(t => t.Text).ToList();
    }

    /// <summary>RunGame's frames with the QA explorer on, a sixteenth of a second apart on the runner's clock (over its
    /// frame-rate floor): the runner driven on the flight's hands, the frame drawn, the runner's look at it; until the
    /// runner has made <paramref name="passes"/> passes and handed the helm back to the bot.</summary>
    void Explore(QaRunner qa, BotDriver bot, QaHands hands, int passes)
    {
        using var renderer = new Renderer(0, 1280, 800);
        var clock = Stopwatch.StartNew();
        // Up to 60 s of wall time; a pass left unfinished is caught by the checks that follow.
        while ((qa.Passes < passes || bot.Held) && clock.Elapsed.TotalSeconds < 60)
        {
            // A sixteenth of a second is 16 fps, over the runner's floor of 15.
            _now += 1 / 16.0;
            qa.Drive(Online, bot, _autoMine, _assist, _now, hands);
            Pump();
            qa.Inspect(Ui, Online, bot, _now, 1 / 16.0, renderer, hands);
        }
    }

    /// <summary>The runner's last pass as its ledger tells it: all its steps done, none skipped for want of a screen
    /// (and those named not at all), nothing filed (no screen that did not open, no command refused).</summary>
    void Walked(QaRunner qa, params string[] unskipped)
    {
        var log = File.ReadAllLines(qa.Ledger.LogPath);
        var coverage = File.ReadAllLines(Path.Combine(UserFolder.PathFor("qa"), "summary.txt"));
        // The log's last pass ended with all its steps done.
        Assert.Contains(log, l => l.EndsWith($"pass {qa.Passes} ended: all steps done", StringComparison.Ordinal));
        Assert.DoesNotContain(log, l => l.Contains(" skipped: ", StringComparison.Ordinal) && l.Contains("no screen", StringComparison.Ordinal));
        foreach (var id in unskipped)
        {
            // The summary lists each step taken with its count, as "  id x...".
            Assert.Contains(coverage, l => l.StartsWith($"  {id} x", StringComparison.Ordinal));
            Assert.DoesNotContain(log, l => l.Contains($"step {id} skipped", StringComparison.Ordinal));
        }
        Assert.DoesNotContain(log, l => l.Contains(" FILED ", StringComparison.Ordinal));
    }

    [Fact]
    public void TheServicesTileAtAPortThatIsNoShelterAsksForTheStationsServicesAndShowsItsStorageAndLaunchingClosesThem()
    {
        var online = Dock();
        Frame();
        Assert.Null(online.ShelterHere);
        // The docking prompt asks once an arrival; the tile asks again (with the market), docked at Earth Station.
        AnsweredCommand<ServicesQuery>(_ => true);
        var asked = Answered.OfType<ServicesQuery>().ToList();
        var texts = Click("tile-Services");
        // A new query beyond those already answered is the tile's own.
        Until(() => Answered.OfType<ServicesQuery>().Except(asked).Any());
        Assert.Equal("Earth Station", online.DockedBody?.Name);
        // The Services tile opens in the journal window.
        Assert.Equal("journal", Screens.OpenWindow());
        // The Services panel on its Storage section, loading the view asked for.
        Assert.Contains("EARTH STATION  ·  SERVICES", texts);
        Assert.Contains("Loading...", texts);

        // Launching closes the window.
        Interact(() => online.DockedBody == null);
        Frame();
        Assert.Null(Screens.OpenWindow());
    }

    [Fact]
    public void AQaPassInFlightAndDockedOpensOrActsAtEachStepWithNoneSkippedForWantOfAScreen()
    {
        var online = Launch();
        // A second pilot gives the runner a ship to target.
        var other = Join("Watcher");
        // The other ship must be seen as a remote before the runner looks for it.
        Until(() => other.InSession && online.Remotes.Any(r => r.Id == other.Welcome!.YourShipId));
        // The bot, the QA runner, the flight and its hands for QA, as RunGame makes them for --bot qa.
        var bot = Screens.Bot = Program.Bot(true, false, UserFolder.PathFor("bot"))!;
        var qa = new QaRunner(UserFolder.PathFor("qa"));
        _flight = new Program.Flight(Ui, online, Screens, Hud, null, _autoMine, _assist, bot);
        var hands = _flight.QaHands();

        // The bot at its mining in a belt, flying long enough for the runner's first flight pass.
        bot.Brain.Tick(new BotView { Online = true, Flying = true, Now = _now, RockInReach = true, Belts = [new BotPlace(1, "belt", default, 2000)] });
        qa.Drive(online, bot, _autoMine, _assist, _now, hands);
        // The clock jumps past the runner's first flight pass, so that pass is due at once.
        _now += QaRunner.FirstFlightPass;
        Explore(qa, bot, hands, 1);
        Walked(qa, "freelook", "scan.body", "target.ship", "objectmenu.body");
        Assert.Contains(Answered, m => m is ScanObject { Kind: ScanKindCode.Body });
        Assert.Contains(online.Remotes, r => r.Id == online.Target);
        // The free-look step leaves free look off when done.
        Assert.False(_flight.Rig.Free);
        // The object menu opens on the nearest body, and closing what a step left open closes it too.
        var body = online.Bodies.Where(b => b.Kind != So.Sim.World.BodyKind.Station).MinBy(b => (b.Position - online.Predicted.Position).Length);
        hands.Run(new QaStep("objectmenu.body", "Object menu on a body", QaWhere.Flight, 1), online);
        Assert.Contains(Loc.Name(body.Name), Pump());
        hands.CloseAll();
        Assert.DoesNotContain(Loc.Name(body.Name), Pump());

        // Docked, the bot at its docked routine: the runner's docked pass.
        Dock();
        bot.Brain.Tick(new BotView { Online = true, Flying = true, Now = _now, Docked = true });
        Explore(qa, bot, hands, 2);
        Walked(qa, "journal.view.board", "journal.view.boards", "port.services", "services.section.deliveries", "port.repair", "port.refuel");
        Assert.Contains(Answered, m => m is RepairOrder);
        Assert.Contains(Answered, m => m is RefuelOrder);
        // The skills steps open trees the catalog has: the weapons tab lists its own.
        hands.Run(new QaStep("skills.tab.weapons", "Skills / Weapons tab", QaWhere.Docked, 1), online);
        Assert.Contains(Pump(), t => t.StartsWith("Weapons XP goes to ", StringComparison.Ordinal));
        hands.CloseAll();
    }

    [Fact]
    public void AFindingTheQaRunnerFilesShowsInTheAutomationWindowsReports()
    {
        // No Connect: the shared pilot's client is the one read.
        var bot = Screens.Bot = Program.Bot(true, false, UserFolder.PathFor("bot"))!;
        var hands = new Program.Flight(Ui, Online, Screens, Hud, null, _autoMine, _assist, bot).QaHands();
        // Two runs of the game at ten frames a second on the runner's clock, for longer than QA lets the frame rate
        // stay under its floor: filed by the first, counted by the second.
        for (int run = 0; run < 2; run++)
        {
            var qa = new QaRunner(UserFolder.PathFor("qa"));
            using var renderer = new Renderer(0, 1280, 800);
            // Steps of 0.1 s are 10 fps, under the floor of 15, for three seconds over the time QA
            // allows.
            for (double now = 0; now < QaRunner.LowFpsSeconds + 3; now += 0.1)
            {
                Frame();
                qa.Inspect(Ui, Online, bot, now, 0.1, renderer, hands);
            }
        }

        Assert.True(Screens.Pick(GameMenuAction.Bot));
        Frame();
        var reports = Click("botwindow.reports");
        // The first run filed the finding; the second found it a duplicate.
        Assert.Contains("Reports filed 1  ·  duplicates skipped 1  ·  held back by limits 0", reports);
        Assert.Contains(reports, t => t.Contains("  [LowFps]  ", StringComparison.Ordinal));
        Assert.Contains(reports, t => t.EndsWith("  ·  seen 1", StringComparison.Ordinal));
        Assert.Contains("under 15 fps for 30 s", reports);
    }
}
