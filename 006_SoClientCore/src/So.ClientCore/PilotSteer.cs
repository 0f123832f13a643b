using So.Sim;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.Traffic;

namespace So.ClientCore;

/// <summary>Flying TO a point: the ship flies there and stops. It uses the same
/// steering <see cref="NpcSteering.Toward"/> drives an ambient ship with, and steers
/// around rocks on the way.</summary>
public static class PilotSteer
{
    /// <summary>The next flight input toward a point, or <see cref="ShipInput.None"/>
    /// where no throttle is wanted. When a star is in the way, the ship steers for a
    /// detour point around it and keeps at least half cruise speed through it.</summary>
    public static ShipInput Toward(GameClient c, Vec2 goal, double cruise, double arrive = 0)
    {
        var ship = c.Predicted; 
        var hull = c.Hull;
        var stop = StarDetour.Waypoint(c.Stars, ship.Position, goal);
        // A detour point is passed through, not stopped at: the arrival speed is raised to at
        // least half cruise.
        if (stop != goal) { goal = stop; arrive = Math.Max(arrive, cruise * 0.5); }
        var toGoal = goal - ship.Position;
        var dist = toGoal.Length;
        // The speed from which the ship can still stop at the point.
        var stooping = NpcSteering.StoppableSpeed(hull, ship.CargoMass, dist);
        // The arrival and stopping speeds add like the sides of a right triangle, then cruise caps
        // the result. Arrive 30 and stoppable 40 give 50.
        var speed = Math.Min(cruise, Math.Sqrt(arrive * arrive + stooping * stooping));
        // Within 1 m the wanted velocity is zero, which also avoids dividing by a near-zero
        // distance.
        var desired = dist < 1 ? Vec2.Zero : toGoal * (speed / dist);
        var hitRange = c.OwnFit.Hull.Defenses.HitRadius;
        desired = MiningPilot.Avoid(ship, hull, hitRange, desired, c.Rocks, goal);
        var input = NpcSteering.Toward(ship, hull, desired);
        // No throttle wanted means no input, and rock guarding is skipped.
        if (input == ShipInput.None) return ShipInput.None;
        return MiningPilot.Guard(input, ship, hull, hitRange, c.Rocks);
    }
}
