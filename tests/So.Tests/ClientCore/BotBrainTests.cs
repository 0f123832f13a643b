using So.ClientCore.Bot;
using So.Sim;

namespace So.Tests.ClientCore;

public class BotBrainTests
{
    /// <summary>
    /// All three places lie on one line. The belt is 1,000 from Ceres Dock and Vesta Yard is 20,000
    /// out, so from the belt Ceres is the nearer port.
    /// </summary>
    static readonly BotPlace Port = new(7, "Ceres Dock", new Vec2(0, 0), 300);
    static readonly BotPlace OtherPort = new(9, "Vesta Yard", new Vec2(20_000, 0), 300);
    static readonly BotPlace Belt = new(1, "the belt by Ceres Dock", new Vec2(1_000, 0), 2_000);

    /// <summary>
    /// A ship docked at Ceres with services and market known and three jumps of fuel. Only the
    /// clock and the sellable and unsellable amounts vary.
    /// </summary>
    static BotView Docked(double now, double sellable, double unsellable = 0) => new()
    {
        Online = true, Flying = true, Now = now, SystemId = 1, Position = Port.At,
        Docked = true, DockedAt = Port.Id, DockedName = Port.Name,
        ServicesKnown = true, MarketKnown = true, Cargo = 0.6,
        Sellable = sellable, Unsellable = unsellable,
        Ports = [Port, OtherPort], Belts = [Belt], FuelJumps = 3,
    };

    /// <summary>
    /// Steps the clock by one second from `from` to `to`, both ends included, and returns the first
    /// order other than None. Over 0 to 5 that is at most six ticks, and the result is None if no
    /// order comes.
    /// </summary>
    static BotOrder Run(BotBrain brain, Func<double, BotView> view, double from, double to)
    {
        var order = BotOrder.None;
        for (var now = from; now <= to && order.Kind == BotOrderKind.None; now += 1) order = brain.Tick(view(now));
        return order;
    }

    [Fact]
    public void DockedWithOreInTheHoldOrdersASale()
    {
        var brain = new BotBrain();

        // A sale need not come on the first tick, so up to six ticks are allowed.
        var order = Run(brain, now => Docked(now, sellable: 20), 0, 5);

        Assert.Equal(BotOrderKind.Sell, order.Kind);
        Assert.Equal(BotTask.Docked, brain.Task);
    }

    [Fact]
    public void AnEmptyHoldInABeltOrdersMining()
    {
        var brain = new BotBrain();
        var inBelt = new BotView
        {
            Online = true, Flying = true, Now = 0, SystemId = 1, Position = Belt.At + new Vec2(100, 0),
            Cargo = 0, RockInReach = true, Ports = [Port], Belts = [Belt], FuelJumps = 3,
        };

        var order = brain.Tick(inBelt);

        Assert.Equal(BotOrderKind.Mine, order.Kind);
        Assert.Equal(BotTask.Mining, brain.Task);
    }

    [Fact]
    public void OreThePortWillNotBuyIsTakenToAnotherPort()
    {
        var brain = new BotBrain();

        var order = Run(brain, now => Docked(now, sellable: 0, unsellable: 20), 0, 20);
        // The next view has the ship undocked, 400 out from Ceres, with the same unsellable ore.
        // It must head for Vesta, not back to Ceres.
        var afterLaunch = brain.Tick(Docked(21, 0, 20) with { Docked = false, DockedAt = 0, Position = new Vec2(400, 0) });

        Assert.Equal(BotOrderKind.Launch, order.Kind);
        Assert.Equal(BotOrderKind.TravelTo, afterLaunch.Kind);
        Assert.Equal(OtherPort.Id, afterLaunch.Id);
        // No sale is counted, since Ceres buys none of this ore.
        Assert.Equal(0, brain.Sales);
    }

    [Fact]
    public void AShipUnderAttackFleesToTheNearestPortAndAPausedBrainGivesNoOrders()
    {
        var brain = new BotBrain();
        var attacked = new BotView
        {
            Online = true, Flying = true, Now = 0, SystemId = 1, Position = Belt.At,
            Cargo = 0.2, RockInReach = true, UnderAttack = true, Attacker = 44, Structure = 0.4,
            Ports = [Port, OtherPort], Belts = [Belt], FuelJumps = 3,
        };

        var order = brain.Tick(attacked);
        // The ship is still under attack after the pause, and the paused brain must still give no
        // order.
        brain.Pause();
        var paused = brain.Tick(attacked with { Now = 1 });

        Assert.Equal(BotTask.Fleeing, brain.Task);
        Assert.Equal(BotOrderKind.TravelTo, order.Kind);
        Assert.Equal(Port.Id, order.Id);
        // The flee order carries the attacker's id to defend against.
        Assert.Equal(44u, order.Defend);
        // The flee counts as one flight.
        Assert.Equal(1, brain.Flights);
        Assert.Equal(BotOrderKind.None, paused.Kind);
    }

    [Fact]
    public void AShipFleeingToAPortDocksOnceItIsInRange()
    {
        var brain = new BotBrain();
        var attacked = new BotView
        {
            Online = true, Flying = true, Now = 0, SystemId = 1, Position = Belt.At,
            Cargo = 0.2, UnderAttack = true, Attacker = 44, Structure = 0.4,
            Ports = [Port, OtherPort], Belts = [Belt], FuelJumps = 3,
        };

        brain.Tick(attacked);
        // Dockable naming Ceres puts the port in range, so the travel order turns into a dock
        // order on the next tick.
        var order = brain.Tick(attacked with { Now = 1, Position = Port.At, Dockable = Port.Id });

        Assert.Equal(BotOrderKind.Dock, order.Kind);
        Assert.Equal(Port.Id, order.Id);
    }

    [Fact]
    public void AResumedBrainPlansAgainAtOnce()
    {
        var brain = new BotBrain();
        var inBelt = new BotView
        {
            Online = true, Flying = true, Now = 0, SystemId = 1, Position = Belt.At + new Vec2(100, 0),
            Cargo = 0, RockInReach = true, Ports = [Port], Belts = [Belt], FuelJumps = 3,
        };

        brain.Tick(inBelt);
        brain.Pause();
        // Resuming straight after pausing must not hold back the next plan: the very next tick
        // mines again.
        brain.Resume();
        var order = brain.Tick(inBelt with { Now = 1 });

        Assert.Equal(BotOrderKind.Mine, order.Kind);
    }

    [Fact]
    public void ADisabledShipWaitsForHelp()
    {
        var brain = new BotBrain();

        // Only Helpless and one port are given. A helpless ship gets no order and is marked
        // Disabled.
        var order = brain.Tick(new BotView { Online = true, Flying = true, Helpless = true, Ports = [Port] });

        Assert.Equal(BotOrderKind.None, order.Kind);
        Assert.Equal(BotTask.Disabled, brain.Task);
    }
}
