using System;
using System.Runtime.CompilerServices;
using So.Sim.World;

namespace So.Sim.Flight;

/// <summary>
/// The deterministic flight model. Headings and spin are integer angle units (65536 per full turn),
/// velocities are doubles, and every step advances one fixed 1/30 s tick.
/// Motion per tick is turn (or brake) → thrust spool → drag → thrust → gravity → speed cap → move.
/// </summary>
public static class FlightModel
{
    /// <summary>
    /// A braking ship at or below this speed (u/s) stops dead.
    /// </summary>
    public const double StopSpeed = 0.5;

    public const double CoastDrag = 0.5;

    /// <summary>
    /// A drifting ship with no thrust and no gravity comes to rest below this speed (u/s).
    /// </summary>
    public const double RestSpeed = 0.05;

    /// <summary>
    /// A flip-and-burn brake fires only once the nose is within this many degrees of retrograde.
    /// </summary>
    public const double BrakeAlignDegrees = 4.0;

    /// <summary>
    /// Retro nose-on cosine: a hull with reverse thrust brakes in place while its travel lies within
    /// about 45° of the nose.
    /// </summary>
    public const double RetroAlign = 0.7071;

    public const double SlingshotPull = 0.5;

    public const double SlingshotMax = 0.6;

    /// <summary>
    /// The per-tick turn steps of a hull at the given cargo mass.
    /// </summary>
    public static TurnTicks TurnPerTick(HullStats hull, double cargoMass)
    {
        const double dt = 1.0 / 30.0;
        int cap = Math.Max(1, Units(hull.TurnRateDegrees(cargoMass) * dt));
        double step = hull.AngularAcceleration(cargoMass) * dt * dt;
        int up = Math.Clamp(Units(step), 1, cap);
        // This keeps 1 ≤ Up ≤ Stop ≤ Cap, so spin never slows more gently than it grows.
        int stop = Math.Clamp(Units(step * hull.TurnStopFactor), up, cap);
        return new TurnTicks(cap, up, stop);
    }

    /// <summary>
    /// Degrees to whole angle units, capped at 179°; a non-finite value maps to a quarter turn.
    /// </summary>
    private static int Units(double degrees)
    {
        if (!double.IsFinite(degrees))
        {
            return 16384;
        }
        // 179° is 32585 units, so one tick's spin stays under half a turn. Example: 6° rounds to
        // 1092 units.
        return (int)Math.Round(Math.Min(degrees, 179.0) * 65536.0 / 360.0);
    }

    /// <summary>
    /// Advances a ship by one tick.
    /// </summary>
    public static ShipState Step(ShipState s, ShipInput input, HullStats hull, Vec2 gravity = default, double edge = 0d)
    {
        const double dt = 1.0 / 30.0;
        int heading = s.Heading;
        Vec2 velocity = s.Velocity;
        int spin = s.Spin;
        double thrust = s.ThrustLevel;
        int surge = s.Surge;
        bool surgeStarted = false;
        if (surge == 0 && input.Surge && hull.SurgeTicks > 0)
        {
            // A surge counts down from 120 + SurgeTicks, and only the last SurgeTicks ticks boost
            // the ship. It can only start from 0, so the negative cooldown blocks a restart.
            surge = 120 + hull.SurgeTicks;
            surgeStarted = true;
        }
        bool surging = surge > 0 && surge <= hull.SurgeTicks;
        HullStats turnHull = surging
            ? hull with { MaxTurnDegrees = hull.MaxTurnDegrees * 0.5, TurnTorque = hull.TurnTorque * 0.5 }
            : hull;
        TurnTicks turn = TurnPerTick(turnHull, s.CargoMass);
        double accel = hull.Acceleration(s.CargoMass);
        double maxSpeed = hull.MaxSpeed;
        double drag = hull.DragRate(s.CargoMass);
        if (surging)
        {
            accel *= 1.5;
            double surgeScale = 1.0 + hull.BurnSpeedShare;
            maxSpeed *= surgeScale;
            // Drag is divided by the speed factor after being scaled like accel. Terminal speed
            // accel/drag then rises by the same factor as maxSpeed.
            drag *= 1.5 / surgeScale;
        }
        (int afterburn, int burnBank) = BurnControl.Light(s.Afterburn, s.BurnBank, input.Afterburner, hull);
        if (afterburn > 0)
        {
            accel *= 1.4;
            double burnScale = 1.0 + 0.25 * hull.BurnSpeedShare;
            maxSpeed *= burnScale;
            // Same balancing as the surge: the afterburner's terminal speed grows by burnScale, as
            // its cap does.
            drag *= 1.4 / burnScale;
        }

        // Any thrust or turn input cancels braking for this tick.
        bool braking = input.Brake && !input.Thrust && input.Turn == 0;
        double targetThrust = input.Thrust ? 1.0 : 0.0;
        bool flipBurn = false;
        bool retro = false;
        if (braking)
        {
            double speed = velocity.Length;
            Vec2 nose = new Vec2(-FixedAngle.Sin(heading), FixedAngle.Cos(heading));
            if (speed <= StopSpeed)
            {
                velocity = Vec2.Zero;
                thrust = 0.0;
                spin = Approach(spin, 0, turn.Stop);
                heading = FixedAngle.Normalize(heading + spin);
            }
            else if (hull.ReverseShare > 0.0 && velocity.X * nose.X + velocity.Y * nose.Y >= RetroAlign * speed)
            {
                retro = true;
                targetThrust = 1.0;
                spin = Approach(spin, 0, turn.Stop);
                heading = FixedAngle.Normalize(heading + spin);
            }
            else
            {
                int goal = FixedAngle.HeadingOf(-velocity.X, -velocity.Y);
                (heading, spin) = TurnOnto(heading, spin, goal, turn);
                if (Math.Abs(FixedAngle.Delta(heading, goal)) <= FixedAngle.FromDegrees(BrakeAlignDegrees))
                {
                    flipBurn = true;
                    targetThrust = Math.Clamp(hull.BrakeThrust, 0.0, 1.0);
                }
            }
        }
        else
        {
            int want = Math.Sign(input.Turn) * turn.Cap;
            spin = Approach(spin, want, Growing(spin, want) ? turn.Up : turn.Stop);
            heading = FixedAngle.Normalize(heading + spin);
        }

        thrust = Spool(thrust, targetThrust, hull);

        if (drag > 0.0 && (velocity.X != 0.0 || velocity.Y != 0.0))
        {
            // Half drag at zero thrust, full drag at full thrust. Example: thrust 0.4 gives 0.7.
            double dragShare = thrust >= 1.0 ? 1.0 : 0.5 + 0.5 * thrust;
            // The Min keeps drag from reversing the velocity.
            velocity -= velocity * Math.Min(1.0, drag * dragShare * dt);
            // The rest snap is skipped under gravity so a slow drift in a well is not zeroed.
            if (thrust == 0.0 && gravity.X == 0.0 && gravity.Y == 0.0
                && velocity.X * velocity.X + velocity.Y * velocity.Y < RestSpeed * RestSpeed)
            {
                velocity = Vec2.Zero;
            }
        }

        if (thrust > 0.0 && accel > 0.0)
        {
            if (flipBurn)
            {
                double speed = velocity.Length;
                // The cut is limited to the current speed and applied along the velocity, not the
                // nose. The burn therefore never reverses travel or adds sideways drift from the
                // 4° misalignment.
                double cut = Math.Min(accel * thrust * dt, speed);
                if (speed > 0.0)
                {
                    velocity -= velocity * (cut / speed);
                }
                if (velocity.Length <= StopSpeed)
                {
                    velocity = Vec2.Zero;
                    thrust = 0.0;
                }
            }
            else if (retro)
            {
                double speed = velocity.Length;
                double cut = Math.Min(accel * hull.ReverseShare * thrust * dt, speed);
                if (speed > 0.0)
                {
                    velocity -= velocity * (cut / speed);
                }
                if (velocity.Length <= StopSpeed)
                {
                    velocity = Vec2.Zero;
                    thrust = 0.0;
                }
            }
            else
            {
                Vec2 nose = new Vec2(-FixedAngle.Sin(heading), FixedAngle.Cos(heading));
                velocity += nose * (accel * thrust * dt);
            }
        }

        bool slingshot = false;
        if (gravity.X != 0.0 || gravity.Y != 0.0)
        {
            slingshot = input.Thrust && !braking && gravity.X * gravity.X + gravity.Y * gravity.Y > 0.25;
            Vec2 pull = gravity;
            if (slingshot && hull.SlingshotGain != 1.0)
            {
                double speedSquared = velocity.X * velocity.X + velocity.Y * velocity.Y;
                double along = gravity.X * velocity.X + gravity.Y * velocity.Y;
                if (along > 0.0 && speedSquared > 1e-9)
                {
                    // The gravity component along the velocity is scaled by SlingshotGain, and
                    // only while falling inward (along > 0).
                    pull += velocity * (along / speedSquared * (hull.SlingshotGain - 1.0));
                }
            }
            velocity += pull * dt;
        }

        if (edge > 0.0)
        {
            velocity = SystemEdge.Apply(s.Position, s.Velocity, velocity, edge);
        }

        double newSpeed = velocity.Length;
        if (newSpeed > maxSpeed)
        {
            // A ship already over the cap at the start of the tick bleeds the excess off over
            // several ticks instead of being clipped. Example: cap 100, new speed 130 and ease 1
            // give 127.
            bool overCap = s.Speed > maxSpeed + 1e-9;
            double capped = slingshot
                ? Math.Min(newSpeed, maxSpeed * 1.6)
                : overCap
                    ? Math.Max(maxSpeed, newSpeed - Math.Max((newSpeed - maxSpeed) * 3.0 * dt / hull.OverCapEase, 1.0 / hull.OverCapEase))
                    : maxSpeed;
            velocity *= capped / newSpeed;
        }

        // Position advances with the capped, post-gravity velocity.
        Vec2 position = s.Position + velocity * dt;
        (afterburn, burnBank) = BurnControl.Tick(afterburn, burnBank, hull);
        if (!surgeStarted)
        {
            // On the start tick the counter is not decremented. Leaving 1 begins a −1800 tick
            // cooldown that climbs back to 0.
            surge = surge > 1 ? surge - 1 : surge == 1 ? -1800 : surge < 0 ? surge + 1 : 0;
        }

        return s with
        {
            Position = position,
            Velocity = velocity,
            Heading = heading,
            ThrustLevel = thrust,
            Spin = spin,
            Afterburn = afterburn,
            BurnBank = burnBank,
            Surge = surge,
        };
    }

    /// <summary>
    /// Moves a thrust level one tick toward its target at the hull's spool-up/spool-down rates.
    /// </summary>
    public static double Spool(double level, double target, HullStats hull)
    {
        const double dt = 1.0 / 30.0;
        if (level < target)
        {
            // A zero, negative or NaN spool time jumps straight to the target. The 1e-9 margin
            // lands exactly on the target instead of stopping a rounding step short.
            if (!(hull.SpoolUpSeconds > 0.0) || !(level + dt / hull.SpoolUpSeconds < target - 1e-9))
            {
                return target;
            }
            return level + dt / hull.SpoolUpSeconds;
        }
        if (level > target)
        {
            if (!(hull.SpoolDownSeconds > 0.0) || !(level - dt / hull.SpoolDownSeconds > target + 1e-9))
            {
                return target;
            }
            return level - dt / hull.SpoolDownSeconds;
        }
        return level;
    }

    private static bool Growing(int spin, int want)
    {
        if (want != 0 && (spin == 0 || Math.Sign(spin) == Math.Sign(want)))
        {
            return Math.Abs(want) > Math.Abs(spin);
        }
        return false;
    }

    private static int Approach(int value, int target, int step)
    {
        if (value >= target)
        {
            return Math.Max(target, value - step);
        }
        return Math.Min(target, value + step);
    }

    /// <summary>
    /// One tick of turning toward a goal heading, slowing the spin in time to stop on it.
    /// Returns the new heading and spin.
    /// </summary>
    public static (int Heading, int Spin) TurnOnto(int heading, int spin, int goal, TurnTicks turn)
    {
        int delta = FixedAngle.Delta(heading, goal);
        // Snapping when within one Stop step avoids oscillating around the goal.
        if (Math.Abs(delta) <= turn.Stop && Math.Abs(spin) <= turn.Stop)
        {
            return (FixedAngle.Normalize(goal), 0);
        }
        double stop = turn.Stop;
        // Largest spin that can still be braked to zero within |delta| when each tick removes Stop
        // units. Example: Stop 10 and delta 150 give sqrt(25 + 3000) − 5 = 50, which sweeps
        // 50+40+30+20+10 = 150.
        int reachable = (int)Math.Floor(Math.Sqrt(stop * stop / 4.0 + 2.0 * stop * Math.Abs(delta)) - stop / 2.0);
        // At least 1 unit keeps a tiny remaining delta from stalling.
        int want = Math.Sign(delta) * Math.Min(turn.Cap, Math.Max(reachable, 1));
        spin = Approach(spin, want, Growing(spin, want) ? turn.Up : turn.Stop);
        return (FixedAngle.Normalize(heading + spin), spin);
    }

    /// <summary>
    /// The turn input (−1, 0 or +1) that steers a ship toward a goal heading without overshooting it.
    /// </summary>
    public static int TurnToward(ShipState s, HullStats hull, int goal, int deadband = 0)
    {
        TurnTicks turn = TurnPerTick(hull, s.CargoMass);
        int delta = FixedAngle.Delta(s.Heading, goal);
        // Zero spin with zero delta counts as toward, with a stopping distance of 0.
        bool spinningToward = Math.Sign(s.Spin) == Math.Sign(delta);
        long stopping = spinningToward ? turn.StoppingDistance(s.Spin) : 0L;
        if (Math.Abs(delta) <= Math.Max(deadband, turn.Up / 2) && Math.Abs(s.Spin) <= turn.Stop)
        {
            return 0;
        }
        // Input is released once coasting to a stop would reach the goal.
        if (spinningToward && stopping >= Math.Abs(delta))
        {
            return 0;
        }
        return Math.Sign(delta);
    }

    /// <summary>
    /// Seconds a hull needs to turn 180° from rest to rest.
    /// </summary>
    public static double FlipSeconds(HullStats hull, double cargoMass)
    {
        double rate = hull.TurnRateDegrees(cargoMass);
        double accel = hull.AngularAcceleration(cargoMass);
        if (rate <= 0.0 || accel <= 0.0)
        {
            return double.PositiveInfinity;
        }
        double decel = accel * hull.TurnStopFactor;
        // Degrees swept while spinning up to the full rate and back down to zero. Example: rate
        // 90, accel 180 and decel 360 give 22.5 + 11.25 = 33.75, so the flip takes 0.5 + 0.25 +
        // 146.25/90 ≈ 2.38 s.
        double rampAngle = rate * rate / (2.0 * accel) + rate * rate / (2.0 * decel);
        if (rampAngle < 180.0)
        {
            return rate / accel + rate / decel + (180.0 - rampAngle) / rate;
        }
        // Triangle profile: the peak rate at which the two ramps together sweep exactly 180°.
        double peak = Math.Sqrt(360.0 / (1.0 / accel + 1.0 / decel));
        return peak / accel + peak / decel;
    }

    /// <summary>
    /// FNV-1a style hash of a ship state, for comparing runs bit for bit.
    /// </summary>
    public static ulong Hash(ShipState s)
    {
        // FNV-1a 64-bit offset basis and prime.
        ulong h = 1469598103934665603ul;
        void Mix(long v)
        {
            h ^= (ulong)v;
            h *= 1099511628211ul;
        }
        // Doubles are hashed by bit pattern, so 0.0 and −0.0 differ.
        Mix(BitConverter.DoubleToInt64Bits(s.Position.X));
        Mix(BitConverter.DoubleToInt64Bits(s.Position.Y));
        Mix(BitConverter.DoubleToInt64Bits(s.Velocity.X));
        Mix(BitConverter.DoubleToInt64Bits(s.Velocity.Y));
        Mix(s.Heading);
        Mix(BitConverter.DoubleToInt64Bits(s.CargoMass));
        Mix(BitConverter.DoubleToInt64Bits(s.ThrustLevel));
        Mix(s.Spin);
        // Skipped when zero, so these fields affect the hash only once set.
        if (s.Afterburn != 0)
        {
            Mix(s.Afterburn);
        }
        if (s.BurnBank != 0)
        {
            Mix(s.BurnBank);
        }
        if (s.Surge != 0)
        {
            Mix(s.Surge);
        }
        return h;
    }

    /// <summary>
    /// Per-tick turn steps in angle units: the spin cap, the step while spin grows, and the step
    /// while it slows.
    /// </summary>
    public readonly record struct TurnTicks(int Cap, int Up, int Stop)
    {
        /// <summary>
        /// The angle a spin sweeps while it is braked to zero in steps of Stop units per tick.
        /// </summary>
        public long StoppingDistance(int spin)
        {
            long abs = Math.Abs(spin);
            if (abs == 0)
            {
                return 0;
            }
            long k = (abs + Stop - 1) / Stop;
            // Over k = ceil(|spin| / Stop) ticks this sums |spin|, |spin| − Stop, and so on.
            // Example: spin 25 and Stop 10 give k 3 and 75 − 30 = 45 = 25+15+5. Stop must be
            // positive, as TurnPerTick always makes it.
            return (k * abs) - (Stop * k * (k - 1) / 2);
        }
    }
}
