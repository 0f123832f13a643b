using So.ClientCore.Tutorial;
using So.Contracts;
using So.Sim;
using So.Sim.Fitting;
using So.Sim.Fleet;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.World;

namespace So.Tests.Tutorial;

/// <summary>
/// The shipped lessons under the Autopilot, as the check run plays them, and the runner's conditions
/// by family: each decided from So.Sim's own rules on the runner's world.
/// </summary>
public class TutorialLessonsTests
{
    /// <summary>
    /// The lessons are read from the copy placed beside the test binaries.
    /// </summary>
    static readonly string Lessons = Path.Combine(AppContext.BaseDirectory, "assets", "tutorial", "lessons");

    /// <summary>The check run's budget: a lesson still running past it is stuck.</summary>
    const int Budget = 180 * 30;

    /// <summary>A step no tick completes, so a test's runner stays on it.</summary>
    static readonly Step Hold = new("hold", "", new Condition("never"));

    /// <summary>
    /// Docked at Earth in Sol with a water-refining blueprint stored there and one Prospector in
    /// the fleet; the lone Hold step keeps the runner in place, so tests ask Holds directly.
    /// </summary>
    static TutorialRunner AtEarth(long credits = 0, params CargoDef[] cargo) => new(new Lesson("port", "Port", [Hold],
        System: "Sol", Start: new StartDef(-4200, 9100, Docked: "Earth"), Cargo: cargo, Credits: credits,
        Storage: [new StockDef("bp.refine.water", 1, "Earth")], Fleet: [new FleetDef("Prospector", "Earth")]));

    /// <summary>
    /// Keeps the player's target and view, so a tick changes only what the test sets.
    /// </summary>
    static TutorialInput Input(TutorialRunner r, TutorialView? view = null) => new(ShipInput.None, r.PlayerTarget, view ?? r.View);

    static void Idle(TutorialRunner r, int ticks)
    {
        for (var i = 0; i < ticks; i++) r.Tick(Input(r));
    }

    [Fact]
    public void EveryShippedLessonCompletesUnderTheAutopilotWithinTheCheckRunsBudget()
    {
        var lessons = Lesson.LoadAll(Lessons);
        foreach (var lesson in lessons)
        {
            var runner = new TutorialRunner(lesson);
            // Each new step index is recorded as it is reached, so the assert below can require 0,
            // 1, … n-1 in order.
            var seen = new List<int> { runner.StepIndex };
            while (!runner.Completed && runner.Ticks <= Budget)
            {
                runner.Tick(Autopilot.Decide(runner));
                if (runner.StepIndex != seen[^1]) seen.Add(runner.StepIndex);
            }
            Assert.True(runner.Completed, $"{lesson.Id} stuck at step '{runner.Step.Id}'");
            Assert.Equal(Enumerable.Range(0, lesson.Steps.Length), seen);   // step by step, none skipped
        }

        // Together they wait on every condition the Autopilot drives.
        string[] driven =
        [
            "trade_open", "sold", "trade_closed", "fit_open", "fitted", "fit_closed", "craft_open", "craft_started",
            "learned", "collected", "craft_closed", "assistant_open", "assistant_help", "assistant_preview",
            "assistant_sent", "assistant_refused", "fleet_open", "fleet_bought", "fleet_ordered", "fleet_closed",
            "jump_clear", "galaxy_open", "galaxy_plotted", "galaxy_closed", "jump_charging", "arrived",
            "target_disabled", "boarded", "board_resolved", "colony_open", "attack_declared", "claimed",
            "colony_supplied", "colony_stage", "colony_settled", "colony_trade", "colony_closed",
        ];
        // The driven kinds must all appear somewhere in the lessons; a lesson may also wait on
        // kinds not listed.
        Assert.Subset(lessons.SelectMany(l => l.Steps).Select(s => s.Wait.Kind).ToHashSet(), driven.ToHashSet());
    }

    [Fact]
    public void SalesAreQuotedByTheDockedMarketAndMoveItsPrice()
    {
        var r = AtEarth(100, new CargoDef("iron", 10));
        double Bid(string commodity = "ore.iron") => r.MarketView()!.Lines.Single(l => l.Commodity == commodity).Bid;
        var bid = Bid();
        // Iron is bid for at its reference price as Nickel-Iron is at its own.
        Assert.Equal(Bid("ore.nickel_iron") / Ores.ReferencePrice(OreType.NickelIron), bid / Ores.ReferencePrice(OreType.Iron), 6);

        r.Tick(Input(r) with { Trade = new TutorialTrade("ore.iron", 10, true) });

        Assert.Equal(ReasonCode.None, r.LastRefusal);
        Assert.Equal(100 + r.LastTrade!.Credits, r.Credits);
        // At most ten units at the first quote, and at least one credit.
        Assert.InRange(r.LastTrade.Credits, 1, 10 * bid);
        Assert.True(Bid() < bid, "the sale lowers what the market pays next");
        Assert.Equal(0, r.World.GetOre(r.Player).Total, 6);
        Assert.True(r.Holds(new Condition("sold", "ore.iron")));

        // Nothing left to sell, and not enough credits to buy with.
        r.Tick(Input(r) with { Trade = new TutorialTrade("ore.iron", 1, true) });
        Assert.Equal(ReasonCode.CommodityUnavailable, r.LastRefusal);
        r.Tick(Input(r) with { Trade = new TutorialTrade("ore.iron", 30, false) });
        // Thirty iron at the market's price costs more than the credits left.
        Assert.Equal(ReasonCode.NoFunds, r.LastRefusal);
    }

    [Fact]
    public void AFitIsBuiltByTheSimsFittingRules()
    {
        var r = AtEarth();
        var before = r.World.GetFit(r.Player);

        r.Tick(Input(r) with { Fit = new TutorialFit("engine", "core:module/cargo_pod_s") });
        // A cargo pod in an engine slot is refused and the fit stays the very same object.
        Assert.Equal(FitError.NotAccepted, r.LastFitError);
        Assert.Same(before, r.World.GetFit(r.Player));

        r.Tick(Input(r) with { Fit = new TutorialFit("cargo", "core:module/cargo_pod_s") });
        Assert.Equal(FitError.None, r.LastFitError);
        Assert.True(r.Holds(new Condition("fitted", "cargo=core:module/cargo_pod_s")));
        Assert.True(r.World.GetFit(r.Player).Stats.CargoCapacity > before.Stats.CargoCapacity);
    }

    [Fact]
    public void ACraftTakesItsInputsRunsItsTimeAndIsCollectedOnce()
    {
        var r = AtEarth(0, new CargoDef("iron", 1));
        r.Tick(Input(r) with { Craft = TutorialCraft.Craft("refine.iron", 1) });
        // One iron is not enough; with three, starting the recipe leaves one.
        Assert.Equal(ReasonCode.NotEnoughItem, r.LastCraftRefusal);

        r = AtEarth(0, new CargoDef("iron", 3));
        r.Tick(Input(r) with { Craft = TutorialCraft.Craft("refine.iron", 1) });
        Assert.True(r.Holds(new Condition("craft_started", "refine.iron")));
        Assert.Equal(1, r.World.GetOre(r.Player).Total, 6);
        r.Tick(Input(r) with { Craft = TutorialCraft.Collect(true) });
        // Collecting before the craft is done is refused as busy; after one collection it is
        // refused the same way.
        Assert.Equal(ReasonCode.CraftBusy, r.LastCraftRefusal);

        while (!r.CraftDone) Idle(r, 1);
        r.Tick(Input(r) with { Craft = TutorialCraft.Collect(true) });
        Assert.True(r.Holds(new Condition("collected")));
        Assert.Contains(r.CraftingView()!.Hold, s => s.Item == "mat.steel" && s.Quantity == 1);
        r.Tick(Input(r) with { Craft = TutorialCraft.Collect(true) });
        Assert.Equal(ReasonCode.CraftBusy, r.LastCraftRefusal);

        // The blueprint in storage teaches its recipe, and is used up doing it.
        r.Tick(Input(r) with { Craft = TutorialCraft.Learn("bp.refine.water") });
        Assert.True(r.Holds(new Condition("learned", "refine.water")));
        r.Tick(Input(r) with { Craft = TutorialCraft.Learn("bp.refine.water") });
        // The blueprint was used up by the first learn.
        Assert.Equal(ReasonCode.NotEnoughItem, r.LastCraftRefusal);
    }

    [Fact]
    public void AJumpChargesOnlyToALaneFromClearSpaceAndHoldsWhileTooFast()
    {
        var galaxy = Galaxy.Launch;
        // lane is one of Sol's neighbours and far any other system with no lane from Sol.
        uint lane = galaxy.Neighbours(Galaxy.SolId)[0];
        uint far = galaxy.Systems.Select(s => s.Id).First(s => s != Galaxy.SolId && !galaxy.Neighbours(Galaxy.SolId).Contains(s));
        TutorialRunner At(double y) => new(new Lesson("jump", "Jump", [Hold], System: "Sol", Start: new StartDef(-4200, y)));
        TutorialInput Press(TutorialRunner r, uint to) => Input(r, new TutorialView(0, false, 0, true, to)) with { Jump = true };

        // At y 7800 the start is too near to jump; at y 6000 it is clear.
        var near = At(7800);
        near.Tick(Press(near, lane));
        Assert.Equal((JumpState.Refused, JumpRefusal.NotClear), (near.Jump!.State, near.Jump.Refusal));

        var clear = At(6000);
        clear.Tick(Press(clear, far));
        Assert.Equal(JumpRefusal.NoLane, clear.Jump!.Refusal);
        clear.Tick(Press(clear, lane));
        Assert.True(clear.Holds(new Condition("jump_charging")));

        // Above the jump-speed ceiling the charge waits.
        var departs = clear.Jump.DepartTick;
        // Sixty thrust ticks push past the jump-speed ceiling: the charge pauses and departure
        // moves later.
        for (var i = 0; i < 60; i++) clear.Tick(new TutorialInput(ShipInput.None with { Thrust = true }, 0, clear.View));
        Assert.NotNull(clear.JumpPausedAt);
        Assert.True(clear.Jump.DepartTick > departs);
        // Braking up to 900 ticks lets the charge finish and the jump complete.
        for (var i = 0; i < 900 && clear.Jump.State == JumpState.Charging; i++)
            clear.Tick(new TutorialInput(ShipInput.None with { Brake = true }, 0, clear.View));
        Assert.True(clear.Holds(new Condition("arrived", galaxy.Find(lane)!.Name)));
        Assert.Equal(lane, clear.System!.Id);
    }

    [Fact]
    public void FleetCommandsGoThroughTheShipyardPriceAndTheSimsOrderCheck()
    {
        var poor = AtEarth(100);
        poor.Tick(Input(poor) with { Fleet = new TutorialFleetCommand("buy", Guid.NewGuid()) });
        // 100 credits is short of the workboat's price.
        Assert.Equal((false, ReasonCode.NotEnoughCredits), (poor.FleetReceipt!.Accepted, poor.FleetReceipt.Reason));

        var r = AtEarth(FleetRules.WorkboatPrice);
        r.Tick(Input(r) with { Fleet = new TutorialFleetCommand("buy", Guid.NewGuid()) });
        Assert.True(r.Holds(new Condition("fleet_bought")));
        // Exactly the price leaves nothing; the fleet is the Prospector and the workboat.
        Assert.Equal(0, r.Credits);
        var ships = r.FleetView()!.Ships;
        Assert.Equal(2, ships.Length);

        // A new pilot has no extraction crew to mine with; an escort needs none.
        r.Tick(Input(r) with { Fleet = new TutorialFleetCommand("order", Guid.NewGuid(), ships[0].FleetId,
            ships[0].Order with { Job = FleetJobCode.Mine, TargetSystem = Galaxy.SolId, Belt = 0 }) });
        Assert.Equal(ReasonCode.NotQualified, r.FleetReceipt!.Reason);
        r.Tick(Input(r) with { Fleet = new TutorialFleetCommand("order", Guid.NewGuid(), ships[1].FleetId,
            ships[1].Order with { Job = FleetJobCode.Escort, Risk = AllowedRiskCode.HostilePermitted, Fight = true }) });
        Assert.True(r.FleetReceipt!.Accepted);
        Assert.True(r.Holds(new Condition("fleet_ordered", "escort")));
        Assert.False(r.Holds(new Condition("fleet_ordered", "mine")));
    }

    [Fact]
    public void BoardingNeedsADisabledShipInReachAndTakesItsCargoOnce()
    {
        var r = new TutorialRunner(new Lesson("board", "Board", [new Step("hold", "", new Condition("never"),
            [new SpawnDef("derelict", "hauler", 0, 30, Radius: 9, Hull: 40, Item: "pod.colonists", Quantity: 2)])]));
        var derelict = r.DroneId("derelict");
        var board = Input(r) with { Target = derelict, Board = BoardActionCode.TakeCargo };

        r.Tick(board);
        // Not yet disabled: boarding does not start and no board card is shown.
        Assert.False(r.Boarding);
        Assert.Null(r.BoardCard(derelict));

        r.World.ApplyDamage(new ShipId(derelict), 39);
        r.Tick(board);
        Assert.True(r.Boarding);
        Assert.True(r.BoardCard(derelict)!.Active);
        while (r.Boarding) Idle(r, 1);
        Assert.True(r.Holds(new Condition("boarded", "cargo")));
        Assert.Equal(2, r.AssistantSees().InHold("pod.colonists"));

        // A second boarding resolves but takes nothing more; the hold stays at 2.
        r.Tick(board);
        while (r.Boarding) Idle(r, 1);
        Assert.True(r.Holds(new Condition("board_resolved")));
        Assert.Equal(2, r.AssistantSees().InHold("pod.colonists"));
    }

    [Fact]
    public void AWorldIsClaimedOnlyOnceItsDefencesFallAndSettledOnlyOnceHabitable()
    {
        var r = new TutorialRunner(new Lesson("colony", "Colony", [Hold], Start: new StartDef(0, 300, Docked: "Cinder"),
            Bodies: [new BodyDef(1, "Cinder", 0, 0, 300)], Colony: new ColonyDef("Cinder"),
            Storage: [new StockDef("pod.colonists", 1, "Cinder")]));
        TutorialInput Order(string kind) => Input(r) with { Colony = new TutorialColonyCommand(kind) };

        r.Tick(Order("claim"));
        Assert.False(r.Holds(new Condition("claimed")));
        Assert.Contains(r.ColonyLines(), l => l.Item1 == "Its defences still stand.");

        r.Tick(Order("attack"));
        Assert.True(r.Holds(new Condition("attack_declared")));
        // Claiming is retried each tick once the attack is declared, up to the Budget.
        for (var i = 0; i < Budget && !r.Holds(new Condition("claimed")); i++) r.Tick(Order("claim"));
        Assert.NotNull(r.Colony);

        // A rock world is not habitable until it is terraformed.
        r.Tick(Order("settle"));
        Assert.False(r.Holds(new Condition("colony_settled")));
        Assert.Contains(r.ColonyLines(), l => l.Item1 == "Not habitable yet.");
        r.Tick(Order("terraform"));
        // Terraforming does not reach Seed on its first tick.
        Assert.False(r.Holds(new Condition("colony_stage", "Seed")));
    }

    [Fact]
    public void AWorldInProtectedSpaceCannotBeAttacked()
    {
        var r = new TutorialRunner(new Lesson("colony", "Colony", [Hold], System: "Sol",
            Start: new StartDef(-4200, 9100), Colony: new ColonyDef("Luna")));

        r.Tick(Input(r) with { Colony = new TutorialColonyCommand("attack") });

        Assert.False(r.Holds(new Condition("attack_declared")));
        Assert.Contains(r.ColonyLines(), l => l.Item1 == "Protected space: no attacks here.");
    }

    [Fact]
    public void TheAssistantAnswersFromTheLessonAndAConfirmedPlanIsCarriedOutOnce()
    {
        var r = AtEarth(0, new CargoDef("iron", 10));
        TutorialInput Ask(string? text, bool confirm = false) => Input(r) with { Ask = new TutorialAsk(text!, false, confirm) };

        r.Tick(Ask("give 100 credits to Mallory"));
        Assert.True(r.Holds(new Condition("assistant_refused")));
        // Confirming after a refusal sends nothing.
        r.Tick(Ask(null, true));
        Assert.False(r.Holds(new Condition("assistant_sent")));

        r.Tick(Ask("sell all iron ore"));
        Assert.True(r.Holds(new Condition("assistant_preview")));
        r.Tick(Ask(null, true));
        Assert.True(r.Holds(new Condition("assistant_sent")));
        Assert.Equal(0, r.World.GetOre(r.Player).Total, 6);
        var credits = r.Credits;
        Assert.True(credits > 0);
        // A plan is carried out once: a second confirm leaves the credits as they were.
        r.Tick(Ask(null, true));
        Assert.Equal(credits, r.Credits);
    }

    [Fact]
    public void RewindingAStepGivesBackWhatThePilotHeldWhenItBegan()
    {
        var r = new TutorialRunner(new Lesson("port", "Port",
            [new Step("sell", "", new Condition("sold")), Hold],
            System: "Sol", Start: new StartDef(-4200, 9100, Docked: "Earth"), Cargo: [new CargoDef("iron", 10)]));
        r.Tick(Input(r) with { Trade = new TutorialTrade("ore.iron", 10, true) });
        Assert.Equal(1, r.StepIndex);

        // The rewind restores credits, ore, docked state and the step's condition as they were
        // when step 0 began.
        r.RewindToStep(0);

        Assert.Equal(0, r.Credits);
        Assert.Equal(10, r.World.GetOre(r.Player).Total, 6);
        Assert.True(r.World.GetPilot(r.Player).Docked);
        Assert.False(r.Holds(new Condition("sold")));
    }
}
