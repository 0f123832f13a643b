using So.Catalog;
using So.Sim.Combat;
using So.Sim.Flight;
using So.Sim.Fitting;
using So.Sim.Traffic;
using So.Sim.World;

namespace So.Sim.Balance;

/// <summary>How one captain flies his hull in a test fight, a tick at a time, with the steering shared with the
/// NPCs.</summary>
public static class FightPilots
{
    /// <summary>How far past the wanted range a ship may be and still hold, turning to face and firing.</summary>
    const double Band = 1.08;
    const double KiteAngleDegrees = 35;
    /// <summary>
    /// A kite candidate range lies this far outside each enemy gun's reach.
    /// </summary>
    const double OutsideBy = 40;

    /// <summary>A ship's orders for one tick.</summary>
    public static ShipInput Fly(FightArena a, FightShip me)
    {
        // A running ship ignores any target and only lines up for its jump.
        if (me.Running) return Running(a, me);
        var world = a.World;
        var mine = world.Get(me.Id); var myFit = world.GetFit(me.Id); var myHull = myFit.Stats;
        var target = a.TargetOf(me);
        if (target is null)
        {
            if (me.Pilot == PilotKind.Idle) return Stop(mine);
            foreach (var other in a.Ships)
                if (other.Side != me.Side && !other.Jumped && !a.Out(other))
                    if (a.LastKnown(me.Side, other) is Vec2 last) return Pursue(mine, myHull, last, me.Pilot == PilotKind.Hunt);
            return Stop(mine);
        }
        var them = world.Get(target.Id);
        var offset = them.Position - mine.Position;
        var distance = offset.Length;
        switch (me.Pilot)
        {
            case PilotKind.Idle:
                return Stop(mine);
            case PilotKind.Flee:
                var ran = Flee(mine, myHull, offset, distance);
                ran.Afterburner = true; ran.Surge = distance < 4000;
                return ran;
            case PilotKind.Hold:
                return Engage(a, me, mine, myHull, them, distance, CombatAi.Standoff(me.Guns));
            case PilotKind.Npc:
                // The NPCs' own tactic, not a copy of it: which distance, at which guns, and whether to fire.
                var call = CombatAi.Engage(world.GetFit(me.Id), mine, them);
                var steered = CombatAi.Fly(world, me.Index, target.Id.Value, them, call.Goal, call.Standoff, true, ref me.Watch);
                steered.Fire = call.Fire;
                return steered;
            case PilotKind.Close:
                return Engage(a, me, mine, myHull, them, distance, Math.Max(150, me.Guns.Shortest * 0.8));
            case PilotKind.Kite:
                return Kite(a, me, target, mine, myHull, them, distance);
        }
        // The pilot kinds left over from the switch close in here, measured against the longer of
        // gun and EMP reach.
        double farthest = Math.Max(me.Guns.Reach, me.Guns.EmpReach);
        if (distance > farthest)
        {
            // Lead the target by the time to cover the gap at top speed, capped at 10 s, e.g. 3000
            // away at 200 gives 15, so 10. The 1 floor keeps a zero-speed hull from dividing by
            // zero.
            var run = Pursue(mine, myHull, them.Position + them.Velocity * Math.Min(10, distance / Math.Max(1, myHull.MaxSpeed)), true);
            run.Surge = distance > 3000;
            return run;
        }
        // Sit inside both the EMP and the main guns, never under 150, e.g. EMP 1000 and main 1500
        // give min(800, 1350) = 800.
        double want = Math.Max(150, Math.Min(me.Guns.EmpReach > 0 ? me.Guns.EmpReach * 0.8 : double.MaxValue, me.Guns.Main * 0.9));
        var steeled = Engage(a, me, mine, myHull, them, distance, want);
        // Burn only when more than 30% beyond the wanted range.
        steeled.Afterburner = distance > want * 1.3;
        return steeled;
    }

    /// <summary>A ship that is running turns to its jump bearing and thrusts only while it is slower than most of
    /// the speed its jump needs.</summary>
    static ShipInput Running(FightArena a, FightShip me)
    {
        var s = a.World.Get(me.Id);
        var fit = a.World.GetFit(me.Id);
        double charge = JumpCharge.JumpSpeed(fit.Stats, s.CargoMass);
        // Thrust only while below 80% of the jump speed, so the ship does not overshoot the speed
        // it needs.
        return JumpAlign.Steer(new ShipInput(s.Velocity.Length < charge * 0.8, 0, false, false, false, false, false, false, false), s, fit.Stats, me.JumpBearing);
    }

    /// <summary>
    /// Brake above 0.5; below that, give no orders.
    /// </summary>
    static ShipInput Stop(ShipState s)
        => s.Velocity.Length > 0.5 ? new ShipInput(false, 0, true, false, false, false, false, false, false) : ShipInput.None;

    /// <summary>Steer straight at a point at full speed, with the afterburner as asked.</summary>
    static ShipInput Pursue(ShipState s, HullStats hull, Vec2 goal, bool burn)
    {
        var offset = goal - s.Position;
        var want = NpcSteering.Unit(offset, s.Forward) * hull.MaxSpeed;
        var steered = NpcSteering.Toward(s, hull, want);
        steered.Afterburner = burn;
        return steered;
    }

    /// <summary>Steer straight away from a point at full speed; with nothing left to correct, turn to that heading
    /// and thrust.</summary>
    static ShipInput Flee(ShipState s, HullStats hull, Vec2 offset, double distance)
    {
        var want = NpcSteering.Unit(offset, s.Forward) * -hull.MaxSpeed;
        var steered = NpcSteering.Toward(s, hull, want);
        // With no velocity left to correct, the steering gives no orders, so turn and thrust here
        // or the ship would sit still.
        return steered == ShipInput.None
            ? new ShipInput(true, FlightModel.TurnToward(s, hull, FixedAngle.HeadingOf(want.X, want.Y)), false, false, false, false, false, false, false)
            : steered;
    }

    /// <summary>Hold a standoff: inside the band turn to face and fire; outside it, steer for the point at that
    /// range, around what stands in the way.</summary>
    static ShipInput Engage(FightArena a, FightShip me, ShipState s, HullStats hull, ShipState them, double distance, double want)
    {
        var offset = them.Position - s.Position;
        bool fire = Trigger(me, s, offset, distance);
        // This also holds when the ship is closer than wanted; it does not back off.
        if (distance <= want * Band)
            return new ShipInput(false, FlightModel.TurnToward(s, hull, FixedAngle.HeadingOf(offset.X, offset.Y), FixedAngle.FromDegrees(2)), false, fire, false, false, false, false, false);
        var at = them.Position - NpcSteering.Unit(offset, new Vec2(0, 1)) * want;
        // Adding the target's velocity keeps the standoff point tracked while the target moves.
        var wanted = them.Velocity + NpcSteering.Wanted(s, hull, at, hull.MaxSpeed);
        var steered = Avoidance.Toward(a.World, me.Index, wanted, at);
        steered.Fire = fire;
        return steered;
    }

    /// <summary>The standoff that costs the other side: the range, among just inside each of own guns' reach and
    /// just outside each of theirs, at which (own DPS - theirs) is largest. Never beyond own reach.</summary>
    public static double KiteRange(Gunnery mine, Gunnery theirs)
    {
        // If no candidate falls within own reach, 95% of it stands. Ranges run shortest first and
        // need a strictly larger value, so a tie keeps the shorter range.
        double best = mine.Reach * 0.95, bestValue = double.MinValue;
        var ranges = mine.Table.Select(g => g.Item1 * 0.95)
            .Concat(theirs.Table.Select(g => g.Item1 + OutsideBy))
            .Where(r => r <= mine.Reach)
            .OrderBy(r => r);
        foreach (double r in ranges)
        {
            double value = mine.DpsAt(r) - theirs.DpsAt(r);
            if (value > bestValue + 1e-9) { bestValue = value; best = r; }
        }
        return best;
    }

    /// <summary>Hold the range that takes more than it gives; closed inside it, swing away at an angle, to the side
    /// the ship's id picks, so the exchange does not depend on which of the pair is listed first.</summary>
    static ShipInput Kite(FightArena a, FightShip me, FightShip enemy, ShipState s, HullStats hull, ShipState them, double distance)
    {
        double want = KiteRange(me.Guns, enemy.Guns);
        var offset = them.Position - s.Position;
        // Kite only below 92% of the range; up to 108% Engage holds, so the ship does not flip
        // between the two at the edge.
        if (distance >= want * 0.92) return Engage(a, me, s, hull, them, distance, want);
        int toward = FixedAngle.HeadingOf(-offset.X, -offset.Y);
        // Even ids swing one way and odd ids the other, whatever order the ships are listed in.
        int swung = toward + (me.Id.Value % 2 == 0 ? 1 : -1) * FixedAngle.FromDegrees(KiteAngleDegrees);
        var goal = new Vec2(-FixedAngle.Sin(swung), FixedAngle.Cos(swung)) * hull.MaxSpeed;
        var steered = NpcSteering.Toward(s, hull, goal);
        if (steered == ShipInput.None)
            steered = new ShipInput(true, FlightModel.TurnToward(s, hull, swung), false, false, false, false, false, false, false);
        // Burn only when well inside, under 75% of the wanted range.
        steered.Afterburner = distance < want * 0.75;
        steered.Fire = Trigger(me, s, offset, distance);
        return steered;
    }

    /// <summary>The shared combat model's trigger for this ship's guns.</summary>
    static bool Trigger(FightShip me, ShipState s, Vec2 offset, double distance)
        => CombatAi.Trigger(me.Guns, s, offset, distance);
}
