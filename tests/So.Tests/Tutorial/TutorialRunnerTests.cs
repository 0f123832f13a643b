using So.ClientCore.Tutorial;
using So.Sim;
using So.Sim.Flight;
using So.Sim.World;

namespace So.Tests.Tutorial;

public class TutorialRunnerTests
{
    /// <summary>
    /// Lesson files are read from the test output folder, so they must be copied there with the
    /// build.
    /// </summary>
    static readonly string Lessons = Path.Combine(AppContext.BaseDirectory, "assets", "tutorial", "lessons");

    /// <summary>The autopilot at the keys until the lesson completes (or the tick budget runs out),
    /// noting each step it passed through.</summary>
    static List<int> Fly(TutorialRunner runner, int budget = 180 * 30)
    {
        // The starting step is recorded first, so the returned list always begins with the step
        // flying began on.
        var seen = new List<int> { runner.StepIndex };
        for (var i = 0; i < budget && !runner.Completed; i++)
        {
            runner.Tick(Autopilot.Decide(runner));
            // Only changes of step are added, so each visit to a step appears once, however many
            // ticks it lasts.
            if (runner.StepIndex != seen[^1]) seen.Add(runner.StepIndex);
        }
        return seen;
    }

    /// <summary>An order given to a fleet ship as the fleet panel gives it, taken on the runner's next tick; its receipt's reason.</summary>
    static So.Contracts.ReasonCode Order(TutorialRunner runner, uint fleetId, So.Contracts.FleetOrderInfo order)
    {
        runner.FleetControl.SetFleetOrder(fleetId, order);
        // The pending order is handed over in the tick input; the receipt read next is the one
        // this tick left.
        runner.Tick(new TutorialInput(ShipInput.None, 0, Fleet: runner.FleetControl.TakePending()));
        return runner.FleetControl.LastReceipt!.Reason;
    }

    [Fact]
    public void RewindingGoesBackToTheStepWhereTheShipStoodAndTheLessonCompletesAgain()
    {
        var runner = new TutorialRunner(Lesson.LoadAll(Lessons)[0]);
        var rewound = Array.FindIndex(runner.Lesson.Steps, s => s.Id == "relay");
        while (runner.StepIndex < rewound) runner.Tick(Autopilot.Decide(runner));
        // This is the position at the tick the runner first reached the rewound step, before the
        // rest of the lesson was flown.
        var stood = runner.World.Get(runner.Player).Position;
        Fly(runner);

        runner.RewindToStep(rewound);

        Assert.False(runner.Completed);
        Assert.Equal(rewound, runner.StepIndex);
        Assert.Equal(stood, runner.World.Get(runner.Player).Position);
        var seen = Fly(runner);
        Assert.True(runner.Completed, $"stuck at step '{runner.Step.Id}'");
        // Every step from the rewound one to the last must be seen once, in order. For example,
        // with 6 steps and a rewind to 2, the list is 2, 3, 4, 5.
        Assert.Equal(Enumerable.Range(rewound, runner.Lesson.Steps.Length - rewound), seen);

        // Rewound twice over, the step still begins where the ship first stood at it.
        runner.RewindToStep(rewound);
        Assert.Equal(stood, runner.World.Get(runner.Player).Position);
    }

    [Fact]
    public void RewindingAStepKeepsWhatTheFleetsShipsMayCarry()
    {
        var runner = new TutorialRunner(Lesson.LoadAll(Lessons).Single(l => l.Id == "port"));
        var closing = Array.FindIndex(runner.Lesson.Steps, s => s.Id == "fleet_close");
        while (runner.StepIndex < closing && runner.Ticks < 180 * 30) runner.Tick(Autopilot.Decide(runner));
        var holds = runner.FleetView()!.Ships.Select(s => s.UsableCargo).ToArray();
        Assert.Contains(holds, h => h > 0);   // the escort's hold, set by its order

        runner.RewindToStep(closing);

        Assert.Equal(holds, runner.FleetView()!.Ships.Select(s => s.UsableCargo));
    }

    [Fact]
    public void AMineOrderToAKnownBeltIsTakenOnceExtractionIsTrained()
    {
        var runner = new TutorialRunner(Lesson.LoadAll(Lessons).Single(l => l.Id == "port"));
        var ship = runner.FleetControl.Fleet!.Ships[0];
        var mine = ship.Order with { Job = So.Contracts.FleetJobCode.Mine, TargetSystem = runner.System!.Id, Belt = 0 };

        // The same order is sent both times, so only the restored skill decides whether it is
        // taken.
        Assert.Equal(So.Contracts.ReasonCode.NotQualified, Order(runner, ship.FleetId, mine));
        runner.Skills.Restore("remote.extraction", 1);
        Assert.Equal(So.Contracts.ReasonCode.None, Order(runner, ship.FleetId, mine));
    }

    [Fact]
    public void AScoutOrderToAKnownSystemIsTakenOnceSurveyIsTrained()
    {
        var runner = new TutorialRunner(Lesson.LoadAll(Lessons).Single(l => l.Id == "port"));
        var ship = runner.FleetControl.Fleet!.Ships[0];
        var scout = ship.Order with { Job = So.Contracts.FleetJobCode.Scout, Systems = [runner.System!.Id] };

        Assert.Equal(So.Contracts.ReasonCode.NotQualified, Order(runner, ship.FleetId, scout));
        runner.Skills.Restore("remote.survey", 1);
        Assert.Equal(So.Contracts.ReasonCode.None, Order(runner, ship.FleetId, scout));
        // The panel's text for the taken order names the scouted system.
        Assert.Contains(runner.System.Name, So.Client.FleetPanel.OrderText(runner.FleetControl, runner.FleetControl.Fleet!.Ships[0].Order));
    }

    [Fact]
    public void ThePortLessonsEscortIsOrderedFromTheCardsWithYouJob()
    {
        var runner = new TutorialRunner(Lesson.LoadAll(Lessons).Single(l => l.Id == "port"));
        var escort = Array.FindIndex(runner.Lesson.Steps, s => s.Id == "escort");
        while (runner.StepIndex < escort && runner.Ticks < 180 * 30) runner.Tick(Autopilot.Decide(runner));
        var boat = runner.FleetControl.Fleet!.Ships[^1];
        var withYou = boat.Order with
        {
            Job = So.Contracts.FleetJobCode.Sightseeing, Risk = So.Contracts.AllowedRiskCode.HostilePermitted, Fight = true,
        };

        Assert.Equal(So.Contracts.ReasonCode.None, Order(runner, boat.FleetId, withYou));
        // A taken escort order moves the lesson straight on to the closing step.
        Assert.Equal("fleet_close", runner.Step.Id);
    }

    [Fact]
    public void AStepWhoseConditionDoesNotHoldKeepsTheRunnerOnIt()
    {
        var runner = new TutorialRunner(Lesson.LoadAll(Lessons)[0]);

        // Nothing pressed: the ship never reaches the speed the first step asks for.
        for (var i = 0; i < 300; i++) runner.Tick(new TutorialInput(ShipInput.None, 0));
        Assert.Equal(0, runner.StepIndex);

        // Paused, even the right keys do not move the lesson on.
        runner.Paused = true;
        // This is the same input that moves the lesson on when the runner is not paused.
        for (var i = 0; i < 300; i++) runner.Tick(Autopilot.Decide(runner));
        Assert.Equal(0, runner.StepIndex);
        Assert.False(runner.Completed);
    }

    [Fact]
    public void OriginLessonsMovesALessonToAnotherOriginsSystem()
    {
        var lesson = Lesson.LoadAll(Lessons).Single(l => l.Id == "landing");
        var framing = OriginFraming.Load(OriginFraming.FolderFor(Lessons), "organic")!;
        // The launch zone as Sol alone, Earth on its ring; the origin regions grow beyond it.
        var sol = new StarSystem(Galaxy.SolId, "Sol", Vec2.Zero, StarClass.G, Archetype.Home, 30000, 4000, 0, 1, "sol",
            [new SystemBody(3, "Earth", BodyKind.Planet, PlanetClass.Garden, new Vec2(0, 7000), 640, true)], [], [], "home", true);
        // The galaxy holds Sol alone, so any other system must come from the origin framing.
        var galaxy = new Galaxy(Galaxy.LaunchSeed, [sol], []);
        Vec2 BodyAt(string system, string body) =>
            OriginLessons.SystemNamed(galaxy, system)!.SimBodies().First(b => b.Name == body).Position;

        var adapted = OriginLessons.Adapt(lesson, framing.World, galaxy);

        Assert.Equal("Tidepool", adapted.System);
        Assert.Equal("Tidepool", adapted.Steps[0].Wait.Target);
        Assert.Equal("Tidepool", adapted.Steps[0].Marker!.Target);
        Assert.Equal("Fly to Tidepool.", adapted.Steps[0].Say);
        // The start is shifted by the same offset that carries Earth to Tidepool.
        var moved = BodyAt("Tidepool", "Tidepool") - BodyAt("Sol", "Earth");
        Assert.Equal(lesson.Start!.X + moved.X, adapted.Start!.X, 6);
        Assert.Equal(lesson.Start.Y + moved.Y, adapted.Start.Y, 6);
        // When the origin has no systems, the very same lesson instance comes back, not a copy.
        Assert.Same(lesson, OriginLessons.Adapt(lesson, framing.World with { Systems = new() }, galaxy));
    }
}
