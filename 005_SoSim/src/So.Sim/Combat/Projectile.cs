#nullable enable
using So.Sim.Fitting;

namespace So.Sim.Combat;

/// <summary>A shot in flight: who fired it, where it is, how it moves, how long it has left
/// and the driver that launched it.</summary>
public readonly record struct Projectile(uint Id, uint Owner, Vec2 Position, Vec2 Velocity,
    int TicksLeft, DriverStats Driver)
{
    /// <summary>What the shot is steered at; zero for none.</summary>
    public uint Target { get; init; }
    /// <summary>A target kept aside to take up again.</summary>
    public uint Reacquire { get; init; }
    /// <summary>
    /// Read from the driver rather than stored, so a shot's kind always matches the driver that
    /// launched it, and a with-copy cannot change one without the other.
    /// </summary>
    public ShotKind Kind => Driver.Kind;
    /// <summary>The tier of the gun the shot came from.</summary>
    public byte Tier { get; init; }
    /// <summary>The armor sections this shot has already damaged, as bits.</summary>
    public byte Struck { get; init; }
    /// <summary>The class size of the ship whose fitting fired this shot; zero for a shot
    /// no fitting fired.</summary>
    public byte SizeClass { get; init; }
    /// <summary>Whether the fitting that fired it is built for asteroids.</summary>
    public bool OreBuster { get; init; }
    /// <summary>The asteroid whose break this shot belongs to; zero off an asteroid break.</summary>
    public uint BlastRock { get; init; }
}
