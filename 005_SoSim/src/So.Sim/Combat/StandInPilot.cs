using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Traffic;
using So.Sim.World;

namespace So.Sim.Combat;

/// <summary>The fourth pilot, and the first one the ship has when you put it down: a stand-in
/// that flies the body you left behind until you claim it again.
///
/// Player-only by shape - a wingman is already AI, and NPC ticks must stay rng-free, so this exists
/// for the species the simulation does not have. It does not pathfind, does not re-plan the push-off,
/// and does not gain or lose anything; it is goto, the computer that turns the hull, and the weapons,
/// pointed at whatever is shooting back.
///
/// It stands down for two reasons, both because taking an idle pilot's helm without asking is worse
/// than leaving it sitting still, and both with no tidy way back to distinguish them after the fact:
/// nobody on its target list is shooting - it was told nothing - and you are already somewhere else.
///
/// The leash is range from where you stood it down, not from the station. One sector has no
/// station to home on, and a body six systems out is not one people pay to tow home when the answer
/// was already sitting on the highway: the pirates were gone bodies minutes ago and the GCs jumped
/// through to honour them.</summary>
public static class StandInPilot
{
    /// <summary>How long after its last hurt the body goes quiet. Not forever - a ship nobody shot
    /// recently is maybe gone, or out of your range, and sitting in the middle of a single player's
    /// system for the rest of the session is the one thing this must not do.</summary>
    public const int CalmTicks = 15 * 60;

    /// <summary>How long a stand-down waits before its pilot re-shows (CT-8): long enough that
    /// closing the client is not what brings the ship back, short enough that no session outlasts
    /// it. The tick stream is the simulation's only clock, so the grace is counted in the things it
    /// does, and a clock that is not being turned out of the client must not count at all.</summary>
    public const int StallTicks = 2 * 15;

    /// <summary>Past this is too far to break off for, and too far is what it means.</summary>
    public const double BreakOffRange = 4_000;

    /// <summary>Still shooting - a lock, a hull hit, or a clock that has not run out.</summary>
    public static bool InCombat(SectorWorld world, ShipId ship, long tick) =>
        world.Contains(ship) && world.LastHit(ship) is { } h && tick - h.Item2 < CalmTicks;

    /// <summary>When it counts as quiet - `0` when nothing has ever hit it, which reads the same as a
    /// clock that has long since run out, since both mean: no fight to be in.</summary>
    public static long CalmAt(SectorWorld world, ShipId ship) =>
        world.LastHit(ship) is { } h ? h.Item2 + CalmTicks : 0;

    /// <summary>The ship to be fighting, or `0` for none worth turning for.
    ///
    /// The landed one off the last damage - the hostile that has actually hurt it - while it is
    /// close enough, alive, and still out in space rather than having docked a moment ago. A lock is
    /// not among them, deliberately: a target lock is how you mark who to shoot, the damage a pirate
    /// was doing before a lock is what is shooting you now, and keying on the lock is how a body came
    /// to turn hours out of the way for a ship that was nowhere near this one.</summary>
    public static uint Enemy(SectorWorld world, ShipId ship)
    {
        // A ship that has never been hit has no enemy.
        if (world.LastHit(ship) is not { } hit) return 0;
        uint id = hit.Item1;
        var who = new ShipId(id);
        // Self-damage and an attacker that has left the world are both ignored.
        if (id == ship.Value || !world.Contains(who)) return 0;
        if (world.GetDefenses(who).IsDestroyed || world.GetPilot(who).Docked) return 0;
        // An attacker more than 4,000 away is dropped, so the body never turns to chase it.
        if ((world.Get(who).Position - world.Get(ship).Position).Length > BreakOffRange) return 0;
        return id;
    }

    /// <summary>How far to close before shooting: the biggest gun aboard, which is the far edge of
    /// everything it could hurt you with. A ship with nothing to shoot with closes to the usual 900,
    /// because the alternative is turning forever toward something it cannot touch.</summary>
    public static double WeaponReach(Fit fit)
    {
        double r = 0;
        foreach (var m in fit.Lasers)
            if (m.Module.Beam is { } b) r = Math.Max(r, b.Range);
        foreach (var m in fit.Drivers)
            if (m.Module.Driver is { } d) r = Math.Max(r, d.Range);
        // Every driver counts toward reach here, mines included.
        return r > 0 ? r : 900;
    }

    /// <summary>Flies one body for a tick.
    ///
    /// Distinct from the wingman AI: no goal, no course, no drones and no pushoff, because none of
    /// those exist by the time you are past the gate - and because the wingman's goto runs off
    /// `Pilot.Commands`, which an absent player does not have. It reuses the wingman's flight model
    /// instead, whose two clamps - a per-tick speed change, and the surplus kept turning it down to
    /// the line that still stops it on its cell - are what keep the body on a network's grid.</summary>
    public static ShipInput Fly(SectorWorld world, ShipId ship)
    {
        // This is a linear scan for the ship's slot. A ship that is not in the world gets no input
        // at all.
        int at = -1;
        for (int i = 0; i < world.Count; i++)
            if (world.IdAt(i) == ship) { at = i; break; }
        if (at < 0) return ShipInput.None;

        var state = world.StateAt(at);
        uint who = Enemy(world, ship);
        if (who == 0)
        {
            // Nothing to fight still leaves it in motion: `None` reads as Stop (Pilot.FromInput)
            // and would strand a body mid-highway the moment the guns go quiet. The stop it was
            // doing when you left is what carries it through the valley the combat one was.
            world.SetTarget(ship, 0);
            // Brake only above 0.5 speed, so a body that is already crawling is not held braking
            // forever. Clearing the target first means a stale lock does not outlive the fight.
            return new ShipInput(false, 0, Brake: state.Speed > 0.5);
        }

        // Mark what it is shooting at, so when you take the body up you are flying at the same
        // thing it was - and because the lock is what keiretsu reads as who each body treats as hostile.
        world.SetTarget(ship, who);

        // Fit and state are read by slot index, so they must come from the same `at` found above.
        var fit = world.FitAt(at);
        var targetState = world.Get(new ShipId(who));
        (Vec2 wanted, double gun, bool fire) = CombatAi.Engage(fit, state, targetState);

        // Thrust along the turn, the captain's discipline take ship 10099 had: rotating
        // into the line before it, flat out, is the foot the clamps are left working alone.
        // Where it is standing-off or winding off there is no single heading to align with, and
        // the retreat already points where it is going - fly that.
        var stats = fit.Stats;
        Vec2 doWanted = wanted;
        // Only while a gun is in play, the steering result is offset by the target's velocity so
        // the heading keeps pace with its motion. Otherwise the heading from Engage is used as it
        // is.
        if (gun > 0) doWanted = targetState.Velocity + NpcSteering.Wanted(state, stats, wanted, stats.MaxSpeed);

        // Around a neighbour the wanted heading may be a node rather than the enemy - the
        // trade fly-around, which is what turns the body off a wall it would otherwise push. The
        // aim stays on the enemy, so where nothing is in the way this is the heading it always was.
        ShipInput intent = NpcSteering.FaceIfIdle(Avoidance.Toward(world, at, doWanted, wanted), state, stats, targetState.Position);
        // Fire comes from Engage alone, replacing whatever the steering call produced.
        intent.Fire = fire;
        return intent;
    }
}
