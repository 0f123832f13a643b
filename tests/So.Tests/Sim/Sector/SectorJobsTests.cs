using So.Sim;
using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.World;

namespace So.Tests.Sim.Sector;

/// <summary>
/// Firing, docking and mining through the sector, stepped as the game server's stand-in steps it
/// (targets set, then one input a ship a tick) and, where the client predicts, as its prediction does.
/// </summary>
public class SectorJobsTests
{
    /// <summary>
    /// At the origin, still, with every other field zero.
    /// </summary>
    private static readonly ShipState AtRest = new(Vec2.Zero, Vec2.Zero, 0, 0);

    [Fact]
    public void FiringOnATargetTakesItsShieldThenItsPlates()
    {
        var world = new SectorWorld(0);
        var fit = Fit.Starter;
        var shooter = world.Spawn(AtRest, fit.Defenses, fit);
        // Placed 300 units ahead of the shooter, within range of the starter fit.
        var target = world.Spawn(new ShipState(new Vec2(0, 300), Vec2.Zero, 32768, 0), new DefenseStats(5, 0, 100, 150, 7));
        world.SetTarget(shooter, target.Value);
        // The target is set before stepping, and only the shooter fires, every tick for 60 ticks.
        for (int t = 0; t < 60; t++) world.Step(id => id == shooter ? new ShipInput(false, 0, false, Fire: true) : ShipInput.None);

        var hit = world.GetDefenses(target);
        Assert.Equal(0, hit.Shield);
        // The shield is gone and the armour is dented but not through, so the hull is untouched.
        // The shooter takes no damage.
        Assert.InRange(hit.Armour, 1, 99);
        Assert.Equal(150, hit.Hull);
        var own = world.GetDefenses(shooter);
        Assert.Equal((fit.Defenses.ShieldMax, fit.Defenses.HullMax), (own.Shield, own.Hull));
    }

    [Fact]
    public void DockingSetsTheShipDownOnTheStationAsTheClientPredicts()
    {
        var station = new Body(7, "Port", new Vec2(0, 40), 60, BodyKind.Station, Landable: true, Landing: LandingClass.Port);
        var world = new SectorWorld(0);
        world.AddBody(station);
        var own = world.Spawn(AtRest);
        var fit = world.GetFit(own);
        var state = AtRest;
        var pilot = default(PilotState);
        // The world and the client's Piloting.Step get the same input each tick, with Interact on
        // tick 1 only.
        for (int t = 0; t < 3; t++)
        {
            var input = new ShipInput(false, 0, false, Interact: t == 1);
            world.Step(_ => input);
            (state, pilot) = Piloting.Step(state, pilot, input, fit.Stats, [station], tick: t);
        }

        Assert.Equal(station.Id, world.GetPilot(own).DockedBody);
        // Docking snaps the ship to the station's position, and the world's state and pilot must
        // equal the prediction.
        Assert.Equal(station.Position, world.Get(own).Position);
        Assert.Equal(state, world.Get(own));
        Assert.Equal(pilot, world.GetPilot(own));
    }

    [Fact]
    public void MiningCutsTheTargetedRockIntoTheHoldAsTheClientPredicts()
    {
        var rock = new Asteroid(Asteroid.FirstId, new Vec2(0, 100), Asteroid.RadiusFor(100), OreType.Iron, 100, 100);
        var world = new SectorWorld(0);
        world.AddAsteroids([rock]);
        var own = world.Spawn(AtRest);
        var fit = world.GetFit(own);
        world.SetTarget(own, rock.Id);
        var state = AtRest;
        var hold = default(OreHold);
        var predicted = rock;
        // The prediction cuts its own copy of the rock and hold with the same fit and capacity
        // each tick.
        for (int t = 0; t < 30; t++)
        {
            world.Step(_ => new ShipInput(false, 0, false, Mine: true));
            MiningLaser.Cut(ref state, ref hold, ref predicted, fit.Stats.CargoCapacity, fit, 1.0, false);
        }

        Assert.True(world.GetOre(own).Iron > 0);
        Assert.Equal(hold, world.GetOre(own));
        Assert.Equal(state.CargoMass, world.Get(own).CargoMass);
        Assert.Equal(predicted.Tonnes, world.Asteroids[0].Tonnes);
        // Ore only moves: rock and hold still total the rock's 100 t.
        Assert.Equal(100, world.Asteroids[0].Tonnes + hold.Iron, 9);
    }

    [Fact]
    public void BlastingARareRockDropsItsOreAsFragments()
    {
        var rock = new Asteroid(Asteroid.FirstId, new Vec2(0, 200), Asteroid.RadiusFor(100), OreType.Platinum, 100, 100);
        var world = new SectorWorld(0);
        world.AddAsteroids([rock]);
        // Built from the cruiser's factory layout, then firing on a platinum rock for 300 ticks.
        var own = world.Spawn(AtRest, Fit.Create(new ShipLayout("core:hull/sol_cruiser", Hulls.Find("core:hull/sol_cruiser")!.Factory)));
        world.SetTarget(own, rock.Id);
        for (int t = 0; t < 300; t++) world.Step(_ => new ShipInput(false, 0, false, Fire: true));

        Assert.Contains(world.Scrap, p => p.Fragment && p.Ore == OreType.Platinum);
    }
}
