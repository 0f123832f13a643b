using So.Sim;

namespace So.Sim.Flight;

/// <summary>The simulated ship: position and velocity relative to the anchor, a fixed-step heading,
/// cargo mass, and the engine, spin, afterburn and surge counters.
///
/// Heading is 65,536 fixed angle steps; heading zero points the nose along +Y.</summary>
public readonly record struct ShipState(
    Vec2 Position,                 // anchor-relative
    Vec2 Velocity,
    int Heading,                 // Fixed angle steps 0..65535, 0 = +Y (nose at heading 0)
    double CargoMass)
{
    /// <summary>0..1, the engine engagement level.</summary>
    public double ThrustLevel { get; init; }

    /// <summary>Signed spin value.</summary>
    public int Spin { get; init; }

    /// <summary>Joules of afterburn in the bank; 0 = no bank.</summary>
    public int Afterburn { get; init; }

    /// <summary>Joules left in the ignition lump (0 = dry).</summary>
    public int BurnBank { get; init; }

    /// <summary>The nose direction as a 16-bit angle unit vector (computed via FixedAngle).</summary>
    /// <remarks>Heading zero lies on north: (0,+Y).</remarks>
    public Vec2 Forward => new(-FixedAngle.Sin(Heading), FixedAngle.Cos(Heading));

    /// <summary>The surge counter.</summary>
    public int Surge { get; init; }

    /// <summary>True while the surge counter is in 1..300.</summary>
    public bool Surging => Surge is > 0 and <= 300;

    /// <summary>The nose's right — perpendicular to the heading's Forward. (+X,0) at heading zero.</summary>
    public Vec2 Right => new(FixedAngle.Cos(Heading), FixedAngle.Sin(Heading));

    /// <summary>Speed in m/s — a readout, never an input to the kinetics.</summary>
    public double Speed => Velocity.Length;

    /// <summary>The spin value converted from angle steps to degrees, scaled by 30.</summary>
    public double SpinDegrees => Spin * 360.0 / 65536.0 * 30.0;

    /// <summary>The hull with thrust dropped and spin cleared; position and velocity are kept.</summary>
    public ShipState AtRest() => this with { ThrustLevel = 0, Spin = 0 };
}
