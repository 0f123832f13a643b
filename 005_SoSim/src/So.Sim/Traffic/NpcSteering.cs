using So.Sim.Flight;

namespace So.Sim.Traffic;

/// <summary>
/// The plain steering every AI pilot flies with: a wanted velocity toward a goal, capped so the
/// ship can still stop (or arrive at a given speed), and the stick input that chases it. Pure
/// functions of the ship's state and hull, so a replay steers the same.
/// </summary>
public static class NpcSteering
{
    /// <summary>Within this bearing of the wanted change of velocity the engine burns.</summary>
    private static readonly int ThrustCone = FixedAngle.FromDegrees(30);

    /// <summary>Closer than this the nose counts as on the bearing and stops turning.</summary>
    private static readonly int OnBearing = FixedAngle.FromDegrees(2);

    /// <summary>A velocity error below this (m/s) is left to drift.</summary>
    private const double Slack = 0.5;

    /// <summary>The unit vector of <paramref name="v"/>, or <paramref name="fallback"/> for a
    /// vector too short to have a direction.</summary>
    public static Vec2 Unit(Vec2 v, Vec2 fallback)
    {
        double length = v.Length;
        return length > 1e-9 ? v * (1 / length) : fallback;
    }

    /// <summary>The fastest speed from which the hull, at this cargo mass, can still come to rest
    /// within <paramref name="distance"/>: it first turns about (a half turn at its turn rate, then
    /// the engine's spool), coasting, and then burns its full engine against the way.</summary>
    public static double StoppableSpeed(HullStats hull, double cargoMass, double distance)
    {
        double a = hull.Acceleration(cargoMass);
        if (a <= 0 || distance <= 0) return 0;
        double flip = 180.0 / Math.Max(1, hull.TurnRateDegrees(cargoMass)) + hull.SpoolUpSeconds;
        return a * (Math.Sqrt(flip * flip + 2 * distance / a) - flip);
    }

    /// <summary>The velocity to fly toward <paramref name="goal"/>: at most <paramref name="speed"/>,
    /// and no faster than lets the ship stop on the goal, or pass it at <paramref name="arrive"/>
    /// m/s.</summary>
    public static Vec2 Wanted(ShipState s, HullStats hull, Vec2 goal, double speed, double arrive = 0)
    {
        Vec2 to = goal - s.Position;
        double distance = to.Length;
        if (distance < 1e-6) return Vec2.Zero;
        double reach = Math.Max(arrive, StoppableSpeed(hull, s.CargoMass, distance));
        return to * (Math.Min(Math.Max(0, speed), reach) / distance);
    }

    /// <summary>The stick input that turns the ship's velocity toward <paramref name="wanted"/>:
    /// nose onto the needed change of velocity, burn once roughly on it, brake to a stop when
    /// nothing is wanted.</summary>
    public static ShipInput Toward(ShipState s, HullStats hull, Vec2 wanted)
    {
        Vec2 change = wanted - s.Velocity;
        if (change.Length < Slack) return ShipInput.None;
        // Slowing down along the course is the brake's work: it flips the hull and burns retro.
        double against = -(change.X * s.Velocity.X + change.Y * s.Velocity.Y);
        if (s.Speed > Slack && wanted.Length < s.Speed && against >= 0.9 * change.Length * s.Speed)
            return new ShipInput(false, 0, true);
        int bearing = FixedAngle.HeadingOf(change.X, change.Y);
        int delta = FixedAngle.Delta(s.Heading, bearing);
        return new ShipInput(Math.Abs(delta) <= ThrustCone, TurnFor(s, hull, delta), false);
    }

    /// <summary>Steer for <paramref name="goal"/> at up to <paramref name="speed"/>, arriving at
    /// <paramref name="arrive"/>: <see cref="Wanted"/> then <see cref="Toward"/>.</summary>
    public static ShipInput Steer(ShipState s, HullStats hull, Vec2 goal, double speed, double arrive = 0)
        => Toward(s, hull, Wanted(s, hull, goal, speed, arrive));

    /// <summary>An input that neither burns, turns nor brakes instead turns the nose toward
    /// <paramref name="at"/>; any other input passes unchanged.</summary>
    public static ShipInput FaceIfIdle(ShipInput input, ShipState s, HullStats hull, Vec2 at)
    {
        if (input.Thrust || input.Turn != 0 || input.Brake) return input;
        Vec2 to = at - s.Position;
        if (to.Length < 1e-6) return input;
        return input with { Turn = TurnFor(s, hull, FixedAngle.Delta(s.Heading, FixedAngle.HeadingOf(to.X, to.Y))) };
    }

    /// <summary>Turn toward a bearing <paramref name="delta"/> steps away, letting the spin run out
    /// instead where it would already carry the nose there.</summary>
    private static int TurnFor(ShipState s, HullStats hull, int delta)
    {
        if (Math.Abs(delta) <= OnBearing) return 0;
        int stop = FlightModel.TurnPerTick(hull, s.CargoMass).Stop;
        if (Math.Sign(s.Spin) == Math.Sign(delta) && (double)s.Spin * s.Spin / (2.0 * stop) >= Math.Abs(delta))
            return 0;
        return Math.Sign(delta);
    }
}
