using System.Numerics;
using So.Client;
using So.ClientCore;
using So.ClientCore.Bot;
using So.Contracts;
using So.UI;
using Program = So.Client.Program;

namespace So.Tests.Client;

/// <summary>
/// The port's Services tile, QA's walk and its findings as <c>RunGame</c> joins them: the screens through
/// <see cref="GameScreens"/> and, in flight, the flight frame (<see cref="Program.Flight"/>) asked first, against
/// the pilot of the game-server stand-in at Earth Station; and the QA ledger's findings in the Automation window.
/// </summary>
[Collection(nameof(GameScreensTests))]
public sealed class QaWalkTests(EarthStationPilot pilot) : ScreenRig(pilot)
{
    Program.Flight? _flight;

    /// <summary>The screens' frame, then in flight the flight frame's camera and overlays, as RunGame draws them.</summary>
    internal override List<string> Pump(Vector2? mouse = null, bool down = false)
    {
        Frame(mouse, down);
        if (_flight is null)
            return Ui.Draw.TextLog!.Select(t => t.Text).ToList();
        var camera = _flight.Camera(Online.Predicted.Position, ref ViewWidth, 1280, 800, 1 / 60.0);
        _flight.Draw(Ui, Fonts, camera, Clock().Now);
        return Ui.Draw.TextLog!.Select(t => t.Text).ToList();
    }

    /// <summary>QA's step as RunGame's hands run it: the flight frame first in flight, then the screens.</summary>
    QaGo Run(QaStep step) => (Online.DockedBody is null ? _flight!.Run(step) : null) ?? Screens.Run(step);

    /// <summary>A pass of QA's plan: each step opens its screen or sends its command, none is skipped for want
    /// of a screen (and those named not at all); what each left open is closed after it.</summary>
    void Walk(bool docked, params string[] unskipped)
    {
        foreach (var step in QaPlan.Steps(Screens.MenuItems(), docked))
        {
            // The test buy and its sale back are the runner's own, run before the hands.
            if (step.Id is "market.buy-small" or "market.sell-back")
                continue;
            var go = Run(step);
            Assert.DoesNotContain("no screen", go.Skip ?? "");
            if (unskipped.Contains(step.Id))
                Assert.Null(go.Skip);
            if (go.Showing is { } showing)
                Until(showing, 3);
            if (go.Command != Guid.Empty)
                Until(() => Answered.Any(m => m.GetType().GetProperty("CommandId")!.GetValue(m) is Guid id && id == go.Command));
            Screens.CloseAll();
            _flight?.CloseMenu();
            Pump();
        }
    }

    [Fact]
    public void TheServicesTileAtAPortThatIsNoShelterOpensTheStationsServicesAndLaunchingClosesThem()
    {
        var online = Dock();
        Frame();
        Assert.Null(online.ShelterHere);
        Assert.Contains("EARTH STATION  ·  SERVICES", Click("tile-Services"));
        Assert.Equal("journal", Screens.OpenWindow());

        Interact(() => online.DockedBody == null);
        Frame();
        Assert.Null(Screens.OpenWindow());
    }

    [Fact]
    public void AQaPassDockedAndInFlightOpensOrActsAtEachStepWithNoneSkippedForWantOfAScreen()
    {
        var online = Dock();
        Walk(true, "journal.view.board", "journal.view.boards", "port.services", "services.section.deliveries", "port.repair", "port.refuel");
        Assert.Contains(Answered, m => m is RepairOrder);
        Assert.Contains(Answered, m => m is RefuelOrder);
        // The skills steps open trees the catalog has: the weapons tab lists its own.
        Screens.Run(new QaStep("skills.tab.weapons", "Skills / Weapons tab", QaWhere.Docked, 1));
        Assert.Contains(Pump(), t => t.StartsWith("Weapons XP goes to ", StringComparison.Ordinal));
        Screens.CloseAll();

        Launch();
        var other = Join("Watcher");
        Until(() => other.InSession && online.Remotes.Any(r => r.Id == other.Welcome!.YourShipId));
        _flight = new Program.Flight(Ui, online, Screens, Hud, null, new AutoMine(), new FlightAssistPilot(), null);
        Walk(false, "freelook", "scan.body", "target.ship", "objectmenu.body");
        Assert.Contains(Answered, m => m is ScanObject { Kind: ScanKindCode.Body });
        Assert.Contains(online.Remotes, r => r.Id == online.Target);

        // The object menu opens on the nearest body, and closing what a step left open closes it too.
        var body = online.Bodies.Where(b => b.Kind != So.Sim.World.BodyKind.Station).MinBy(b => (b.Position - online.Predicted.Position).Length);
        Run(new QaStep("objectmenu.body", "Object menu on a body", QaWhere.Flight, 1));
        Assert.Contains(Loc.Name(body.Name), Pump());
        _flight.CloseMenu();
        Assert.DoesNotContain(Loc.Name(body.Name), Pump());
    }

    [Fact]
    public void AFindingTheQaLedgerFilesShowsInTheAutomationWindowsReports()
    {
        Screens.Bot = new BotDriver();
        var ledger = new QaLedger(UserFolder.PathFor("qa"));
        var finding = new QaFinding(QaDetector.ImplName, "Skills", new QaSituation(false, "Sol", "", "qa", "testing Skills"),
            "Skills / Weapons tab did not open (step skills.tab.weapons)");
        Assert.Equal(QaVerdict.New, ledger.Consider(finding, DateTimeOffset.UtcNow));
        Assert.Equal(QaVerdict.Counted, ledger.Consider(finding, DateTimeOffset.UtcNow));

        Assert.True(Screens.Pick(GameMenuAction.Bot));
        Frame();
        var reports = Click("botwindow.reports");
        Assert.Contains("Reports filed 1  ·  duplicates skipped 1  ·  held back by limits 0", reports);
        Assert.Contains(reports, t => t.EndsWith("[ImplName]  Skills", StringComparison.Ordinal));
        Assert.Contains("flight/qa  ·  seen 1", reports);
        Assert.Contains("Skills / Weapons tab did not open (step skills.tab.weapons)", reports);
    }
}
