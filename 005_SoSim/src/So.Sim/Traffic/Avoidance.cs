using So.Sim.Flight;
using So.Sim.World;

namespace So.Sim.Traffic;

/// Ship separation (ADR-0027 L1) — one pure pass every controller pipes its steering through.
public static partial class Avoidance
{
    /// Gap kept between two hull edges.
    public const double ShipClearance = 12;
    /// Bodies use a forgiving core; atmosphere/spaceport approaches belong to movement and landing.
    public const double BodyCore = 0.5;

    /// Contacts a steering pass leaves out: one ship, one body, or all ships.
    public readonly record struct Ignore(uint Ship = 0, uint Body = 0, bool Ships = false);

    /// Steers toward the wanted velocity with avoidance applied, then guards the resulting input.
    public static ShipInput Toward(SectorWorld world, int self, Vec2 wanted, Vec2 goal, Ignore ignore = default)
    {
        // Avoidance shapes the wanted velocity first; the guard then checks the input steering
        // produced from it, so it can still veto thrust.
        Vec2 avoided = Wanted(world, self, wanted, goal, ignore);
        return Guard(world, self, NpcSteering.Toward(world.StateAt(self), world.HullAt(self), avoided), ignore);
    }

    /// To/past a ship: cap the approach velocity relative to it, passing on the side toward the goal.
    public static Vec2 AvoidShip(ShipState s, HullStats hull, double hit, Vec2 wanted,
        ShipState other, double otherHit, Vec2 goal)
    {
        // The look-ahead grows with speed. At speed 50 it is 300 + 50 * 6 = 600.
        double look = 300 + s.Speed * 6;
        Vec2 delta = other.Position - s.Position;
        double reach = hit + otherHit + ShipClearance;
        // This per-axis box test skips far contacts before any square root is taken.
        if (Math.Abs(delta.X) > reach + look || Math.Abs(delta.Y) > reach + look)
            return wanted;
        // The cap works in the other ship's frame, and adding its velocity back returns a
        // world-frame velocity.
        return Cap(wanted - other.Velocity, s, hull, delta, reach, goal - s.Position, look) + other.Velocity;
    }

    /// To/past a body: the same rule, cores only and nothing added to move — it has no velocity to carry.
    public static Vec2 AvoidBody(ShipState s, HullStats hull, double hit, Vec2 wanted, Body b, Vec2 goal)
    {
        double look = 300 + s.Speed * 6;
        Vec2 delta = b.Position - s.Position;
        double core = b.Radius * BodyCore + hit;
        if (delta.LengthSquared < core * core)
            return wanted; // a body ship already inside is movement's Physics contact to resolve, not a wall to stall on
        if (Math.Abs(delta.X) > core + look || Math.Abs(delta.Y) > core + look)
            return wanted;
        return Cap(wanted, s, hull, delta, core, goal - s.Position, look);
    }

    /// <summary>
    /// Limits v's component toward the contact to what can still be stopped in the gap. Beyond the
    /// look-ahead, or with coincident centres, v is returned unchanged, which also avoids dividing
    /// by zero.
    /// </summary>
    static Vec2 Cap(Vec2 v, ShipState s, HullStats hull, Vec2 to, double reach, Vec2 toGoal, double look)
    {
        double dist = to.Length;
        double gap = dist - reach;
        if (gap > look || dist < 1e-9)
            return v;
        Vec2 away = to * (1 / dist);
        // Inside the clearance the allowance turns negative, so a ship that has crossed in is pushed back out
        // instead of scraping along.
        double allowed = gap <= 0 ? -8 : NpcSteering.StoppableSpeed(hull, s.CargoMass, gap) * 0.8;
        double along = v.X * away.X + v.Y * away.Y;
        if (along <= allowed)
            return v;
        double excess = along - allowed;
        // Only the excess is removed, so the approach component ends exactly at the allowance.
        v -= away * excess;
        // Head-on, with little sideways motion left: pass on the side toward the goal.
        Vec2 side = new(-away.Y, away.X);
        int sign = toGoal.X * side.X + toGoal.Y * side.Y >= 0 ? 1 : -1;
        // The sideways push is half the excess, and only when the sideways speed is already below
        // that.
        if (Math.Abs(v.X * side.X + v.Y * side.Y) < excess * 0.5)
            v += side * (sign * excess * 0.5);
        return v;
    }

    /// Against a ship's goal guard: brake when the gap closes too fast; past the look-ahead the controller flies on.
    public static ShipInput GuardShip(ShipInput input, ShipState s, HullStats hull, double hit,
        ShipState o, double otherHit)
    {
        if (input.Brake)
            return input; // already braking; the command is taken
        Vec2 delta = o.Position - s.Position;
        double reach = hit + otherHit + ShipClearance;
        if (Math.Abs(delta.X) > reach + 200 || Math.Abs(delta.Y) > reach + 200)
            return input;
        double dist = delta.Length;
        double gap = dist - reach;
        if (gap > 200 || dist < 1e-9)
            return input;
        Vec2 toward = delta * (1 / dist);
        Vec2 rel = s.Velocity - o.Velocity;
        double closing = rel.X * toward.X + rel.Y * toward.Y;
        // Brakes only when closing faster than 1, the gap is under three times the closing speed,
        // and the ship cannot stop within the gap plus 6. For example, closing at 20 with a gap of
        // 50 gives 50 < 60.
        if (closing > 1 && gap < closing * 3 && closing > NpcSteering.StoppableSpeed(hull, s.CargoMass, Math.Max(0, gap + ShipClearance / 2)))
            return input with { Thrust = false, Turn = 0, Brake = true };
        // Nose toward the contact while closing: stop adding thrust.
        Vec2 nose = s.Forward;
        // A dot product above 0.3 means the nose is within about 72.5 degrees of the contact.
        if (input.Thrust && gap < 30 && nose.X * toward.X + nose.Y * toward.Y > 0.3)
            input = input with { Thrust = false };
        return input;
    }
}
