#if SO_SIM_SECTOR // SectorWorld is out of So.Sim's build until Fit, HullDef and the world types compile (see README)
using So.Sim;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.World;

namespace So.Tests.Sim.Sector;

public class SectorWorldTests
{
    private static readonly ShipState AtRest = new(Vec2.Zero, Vec2.Zero, 0, 0);

    /// <summary>Two ships: the first burns and weaves, the second brakes from a drift; one input
    /// of the first can be changed at <paramref name="changeAt"/>.</summary>
    private static SectorWorld Fly(int ticks, long changeAt = -1)
    {
        var world = new SectorWorld(0);
        var first = world.Spawn(AtRest);
        world.Spawn(new ShipState(new Vec2(300, -200), new Vec2(8, 3), 16384, 0));
        for (long t = 0; t < ticks; t++)
        {
            long tick = t;
            world.Step(id => id == first
                ? new ShipInput(tick % 20 < 14, tick == changeAt ? 1 : (int)(tick / 10 % 3) - 1, false)
                : new ShipInput(false, 0, tick > 30));
        }
        return world;
    }

    [Fact]
    public void SameInputsGiveTheSameSectorAndAnotherInputAnother()
    {
        var a = Fly(90);
        var b = Fly(90);
        var changed = Fly(90, changeAt: 45);

        Assert.Equal(90, a.Tick);
        Assert.Equal(a.Hash(), b.Hash());
        Assert.Equal(a.Get(a.IdAt(0)), b.Get(b.IdAt(0)));
        Assert.NotEqual(a.Hash(), changed.Hash());
    }

    [Fact]
    public void ThrustMovesAShipAndWithoutInputItDrifts()
    {
        var world = new SectorWorld(0);
        var burner = world.Spawn(AtRest);
        var drifter = world.Spawn(new ShipState(new Vec2(1000, 0), new Vec2(10, 0), 0, 0));
        for (int t = 0; t < 30; t++) world.Step(id => id == burner ? new ShipInput(true, 0, false) : ShipInput.None);

        var burnt = world.Get(burner);
        Assert.True(burnt.Position.Y > 0 && burnt.Velocity.Y > 0, "thrust pushes along the nose (+Y at heading zero)");
        Assert.Equal(0, burnt.Position.X, 9);
        var drift = world.Get(drifter);
        Assert.Equal(0, drift.Position.Y, 9);
        Assert.InRange(drift.Position.X, 1000.1, 1010);
        Assert.Equal(0, drift.Heading);
    }

    [Fact]
    public void TheClientPredictsItsShipAsTheSectorFliesIt()
    {
        var world = new SectorWorld(0);
        var own = world.Spawn(AtRest);
        var fit = world.GetFit(own);
        var state = AtRest;
        var pilot = default(PilotState);
        for (int t = 0; t < 60; t++)
        {
            var input = new ShipInput(t < 40, t is > 10 and < 25 ? 1 : 0, t >= 45);
            world.Step(_ => input);
            (state, pilot) = Piloting.Step(state, pilot, input, fit.Stats, Array.Empty<Body>(), tick: t);
        }

        Assert.Equal(state, world.Get(own));
        Assert.Equal(pilot, world.GetPilot(own));
    }

    [Fact]
    public void UnknownShipsAreRefused()
    {
        var world = new SectorWorld(0);
        var ship = world.Spawn(AtRest);
        Assert.True(world.Despawn(ship));

        Assert.False(world.Contains(ship));
        Assert.Throws<KeyNotFoundException>(() => world.Get(ship));
        Assert.False(world.Despawn(ship));
    }
}
#endif
