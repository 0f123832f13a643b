namespace So.Sim.World;

/// <summary>How a body's position is kept: fixed, carried by its parent, or on an orbit.</summary>
public enum OrbitMode : byte
{
    Fixed, Attached, Orbit,
}
