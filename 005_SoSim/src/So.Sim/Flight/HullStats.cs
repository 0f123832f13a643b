using System;
using System.Collections.Generic;
using So.Sim.Fitting;

namespace So.Sim.Flight;

/// <summary>
/// A hull's authored flight feel: how mass, engine and thrust become
/// motion. Every value is in its designer's unit — torque in newton-metres,
/// thrust in newtons, mass in tonnes. Mass adds inertia: a loaded ship
/// accelerates and turns slower.
/// </summary>
/// <param name="MaxSpeed">Top speed (m/s).</param>
/// <param name="CargoCapacity">Cargo the hull carries; past half of it a
/// hull's turning is reduced by LoadedTurn.</param>
public sealed record HullStats(
    string Id,
    double HullMass,
    double Thrust,
    double TurnTorque,
    double MaxSpeed,
    double CargoCapacity)
{
    /// <summary>
    /// Peak rotation rate (°/s) for a hull that authors no turn-rate limit.
    /// </summary>
    public const double DefaultMaxTurnDegrees = 180;

    /// <summary>
    /// The starter hull is written out by hand, but its numbers match FromFeel at mass 100. Its
    /// speed time constant is 270 ÷ (Thrust ÷ 100) = 2.1 s.
    /// </summary>
    public const double StarterMaxSpeed = 270;
    public const double StarterSpeedTimeConstant = 2.1;
    /// <summary>
    /// 100 × 270 ÷ 2.1 ≈ 12857.14 N. Starter's Drag of 47.619 equals this ÷ 270, the same value
    /// DragForce would derive with Drag left at zero.
    /// </summary>
    public const double StarterThrust = 12857.142857142855;
    /// <summary>
    /// With HullMass 100 and StarterMaxTurn 126, this gives a turn ramp of 100 × 126 ÷ 36000 = 0.35
    /// s.
    /// </summary>
    public const double StarterTurnTorque = 36000;
    public const double StarterMaxTurn = 126;
    /// <summary>
    /// Braking deceleration in m/s², below the 0.4 to 0.6 that FromFeel classes pass.
    /// </summary>
    public const double StarterBrakeThrust = 0.37;

    /// <summary>
    /// The starter hull's stats.
    /// </summary>
    public static HullStats Starter { get; } = new(
        "core:hull/starter",
        HullMass: 100,
        Thrust: StarterThrust,
        TurnTorque: StarterTurnTorque,
        MaxSpeed: StarterMaxSpeed,
        CargoCapacity: 35) { Drag = 47.61904761904761, MaxTurnDegrees = StarterMaxTurn, SpoolUpSeconds = Fitting.EngineSpool.Ion.Up, SpoolDownSeconds = Fitting.EngineSpool.Ion.Down, BrakeThrust = StarterBrakeThrust };

    /// <summary>
    /// The hull classes and the authored feel per class, in roster order —
    /// every class but the starter is built from its feel through FromFeel.
    /// </summary>
    public static IReadOnlyList<(string Class, HullStats Stats)> Classes { get; } =
    [
        // the fastest ship, low mass sets a tight turn-ramp
        ("Interceptor", FromFeel("tuning:interceptor", mass: 60, maxSpeed: 345,
            speedTimeConstant: 1, maxTurnDegrees: 220, turnRampSeconds: 0.12,
            spool: EngineSpool.Racing, cargo: 15, brakeThrust: 0.6)),
        ("Starter BI-18", Starter),
        ("Courier T2", FromFeel("tuning:courier", mass: 400, maxSpeed: 250,
            speedTimeConstant: 2.5, maxTurnDegrees: 100, turnRampSeconds: 0.45,
            spool: EngineSpool.Plasma, cargo: 150,
            brakeThrust: 0.4)),
        ("Freighter T3", FromFeel("tuning:freighter", mass: 1200, maxSpeed: 175,
            speedTimeConstant: 3.7, maxTurnDegrees: 65, turnRampSeconds: 0.7,
            spool: EngineSpool.HeavyIon, cargo: 500,
            brakeThrust: 0.4)),
        ("Capital T4", FromFeel("tuning:capital", mass: 5000, maxSpeed: 190,
            speedTimeConstant: 6, maxTurnDegrees: 32, turnRampSeconds: 1.2,
            spool: EngineSpool.Capital, cargo: 1500,
            brakeThrust: 0.4)),
    ];

    /// <summary>
    /// Build a hull's authored flight feel from the desired responses:
    /// Thrust = mass × maxSpeed ÷ speedTimeConstant and
    /// TurnTorque = mass × maxTurnDegrees ÷ turnRampSeconds, with the
    /// engine's spool times and the braking deceleration.
    /// </summary>
    /// <param name="speedTimeConstant">Seconds for an empty hull to reach
    /// top speed at its full acceleration — lower is a snappier ship.</param>
    /// <param name="turnRampSeconds">Seconds for an empty hull to reach its
    /// peak turn rate.</param>
    /// <param name="brakeThrust">Braking deceleration (m/s²).</param>
    public static HullStats FromFeel(string id, double mass, double maxSpeed,
        double speedTimeConstant, double maxTurnDegrees, double turnRampSeconds,
        EngineSpool spool, double cargo, double brakeThrust)
        => new(id, HullMass: mass,
            Thrust: mass * (maxSpeed / speedTimeConstant),
            TurnTorque: mass * (maxTurnDegrees / turnRampSeconds),
            MaxSpeed: maxSpeed, CargoCapacity: cargo) {
            MaxTurnDegrees = maxTurnDegrees,
            SpoolUpSeconds = spool.Up,
            SpoolDownSeconds = spool.Down,
            BrakeThrust = brakeThrust,
        };

    /// <summary>
    /// Peak rotation rate (°/s) while steering, before cargo mass.
    /// </summary>
    public double MaxTurnDegrees { get; init; } = DefaultMaxTurnDegrees;

    /// <summary>
    /// Seconds for the engine to spool up.
    /// </summary>
    public double SpoolUpSeconds { get; init; }

    /// <summary>
    /// Seconds for the engine to spool back down.
    /// </summary>
    public double SpoolDownSeconds { get; init; }

    /// <summary>
    /// How much faster a hull bleeds rotation once told to stop than it
    /// picks it up.
    /// </summary>
    public double TurnStopFactor { get; init; } = 2;

    /// <summary>
    /// Braking deceleration (m/s²).
    /// </summary>
    public double BrakeThrust { get; init; } = 1;

    /// <summary>
    /// Duration of the afterburner burn once fired.
    /// </summary>
    public int AfterburnerTicks { get; init; }

    /// <summary>
    /// Cooldown after a burn before the afterburner can fire again.
    /// </summary>
    public int AfterburnerCooldownTicks { get; init; }

    public int BurnControl { get; init; }

    /// <summary>
    /// Velocity gained per unit of slingshot — 1 is neutral.
    /// </summary>
    public double SlingshotGain { get; init; } = 1;

    /// <summary>
    /// How gently a hull is eased back past its top speed.
    /// </summary>
    public double OverCapEase { get; init; } = 1;

    /// <summary>
    /// These are fixed for every hull. The per-hull AfterburnerTicks and AfterburnerCooldownTicks
    /// are init properties that stay zero unless set.
    /// </summary>
    public const double AfterburnerThrust = 1.4;
    public const double AfterburnerSpeed = 1.25;
    public const int AfterburnerBurnTicks = 150;
    public const int AfterburnerCooldownTicksBase = 450;

    /// <summary>
    /// Closing speed (m/s) when docking.
    /// </summary>
    public double DockSpeed { get; init; }

    /// <summary>
    /// Multiple of DockSpeed an undocking ship leaves the berth at.
    /// </summary>
    public double UndockPushFactor { get; init; } = 1;

    public double ClampFactor { get; init; } = 1;

    /// <summary>
    /// How strongly an off-bearing burn turns to face where it goes.
    /// </summary>
    public double LaunchHeadingShare { get; init; }

    /// <summary>
    /// Share of the authored thrust the engines give in reverse.
    /// </summary>
    public double ReverseShare { get; init; }

    /// <summary>
    /// One surge's burn window.
    /// </summary>
    public int SurgeTicks { get; init; }

    /// <summary>
    /// These are shared by every hull, unlike the per-hull SurgeTicks, which defaults to zero.
    /// </summary>
    public const double SurgeSpeed = 2;
    public const double SurgeThrust = 1.5;
    public const double SurgeTurn = 0.5;
    public const int SurgeChargeTicks = 120;
    public const int SurgeBurnTicks = 300;
    public const int SurgeCooldownTicks = 1800;

    /// <summary>
    /// Share of carried cargo mass the ship feels (1 = all of it).
    /// </summary>
    public double CargoShare { get; init; } = 1;

    /// <summary>
    /// How much of turning capability a hull keeps (1 = unchanged) once
    /// cargo passes half capacity.
    /// </summary>
    public double LoadedTurn { get; init; } = 1;

    /// <summary>
    /// Hull mass plus the felt share of the (non-negative) cargo mass.
    /// </summary>
    public double TotalMass(double cargoMass)
        => HullMass + (CargoShare == 1
            ? Math.Max(0, cargoMass)
            : Math.Max(0, cargoMass) * CargoShare);

    /// <summary>
    /// Returns 1 unless cargo is strictly above half of CargoCapacity. For Starter (35) that
    /// threshold is 17.5: at 17.5 the factor is 1, at 18 it is LoadedTurn. A NaN cargo fails the
    /// comparison and also yields 1.
    /// </summary>
    private double Loaded(double cargoMass)
        => LoadedTurn == 1 || !(cargoMass > CargoCapacity * 0.5) ? 1 : LoadedTurn;

    /// <summary>
    /// The hull's authored drag term. Zero means the authored term was
    /// absent, and flight derives Thrust ÷ MaxSpeed from MaxSpeed itself.
    /// </summary>
    public double Drag { get; init; }

    /// <summary>
    /// The drag force at the cap: the authored Drag when positive,
    /// otherwise Thrust ÷ MaxSpeed, or zero without a top speed.
    /// </summary>
    public double DragForce => Drag > 0 ? Drag : MaxSpeed > 0 ? Thrust / MaxSpeed : 0;

    /// <summary>
    /// Share of a burn's acceleration a speed-limited axis keeps pushing
    /// past its cap.
    /// </summary>
    public double BurnSpeedShare { get; init; } = 1;

    /// <summary>
    /// The drag per unit of mass, at the given cargo.
    /// </summary>
    public double DragRate(double cargoMass) => DragForce / TotalMass(cargoMass);

    /// <summary>
    /// Forward acceleration at full throttle, at the given cargo.
    /// </summary>
    public double Acceleration(double cargoMass) => Thrust / TotalMass(cargoMass);

    /// <summary>
    /// Seconds to reach top speed at full acceleration — the sim's speed
    /// time constant; infinite without acceleration.
    /// </summary>
    public double SpeedTimeConstant(double cargoMass)
        => Acceleration(cargoMass) > 0
            ? MaxSpeed / Acceleration(cargoMass)
            : double.PositiveInfinity;

    /// <summary>
    /// Angular acceleration: TurnTorque ÷ total mass, reduced by
    /// LoadedTurn once cargo passes half capacity. Equal torque makes a
    /// loaded hull change rotation more slowly.
    /// </summary>
    public double AngularAcceleration(double cargoMass)
    {
        // Starter example: empty is 36000 ÷ 100 = 360 °/s². With 35 cargo and CargoShare 1 it is
        // 36000 ÷ 135 ≈ 266.7 °/s².
        double load = Loaded(cargoMass);
        return load == 1
            ? TurnTorque / TotalMass(cargoMass)
            : TurnTorque * load / TotalMass(cargoMass);
    }

    /// <summary>
    /// Peak rotation rate (°/s) while actively steering: MaxTurnDegrees
    /// scaled by hull mass over total mass.
    /// </summary>
    public double TurnRateDegrees(double cargoMass)
    {
        // A loaded hull (LoadedTurn < 1) turns slower.
        double load = Loaded(cargoMass);
        // Starter at 35 cargo: 126 × 100 ÷ 135 ≈ 93.3 °/s. The same load and total mass divide
        // AngularAcceleration, so TurnRampSeconds stays MaxTurnDegrees × HullMass ÷ TurnTorque
        // (0.35 s for Starter) at any cargo. The only exception is a zero LoadedTurn, which makes
        // the ramp infinite.
        return load == 1
            ? MaxTurnDegrees * (HullMass / TotalMass(cargoMass))
            : MaxTurnDegrees * load * (HullMass / TotalMass(cargoMass));
    }

    /// <summary>
    /// Seconds to reach the peak turn rate at the angular acceleration;
    /// infinite without angular acceleration.
    /// </summary>
    public double TurnRampSeconds(double cargoMass)
        => AngularAcceleration(cargoMass) > 0
            ? TurnRateDegrees(cargoMass) / AngularAcceleration(cargoMass)
            : double.PositiveInfinity;
}
