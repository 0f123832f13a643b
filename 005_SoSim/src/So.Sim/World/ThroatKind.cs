namespace So.Sim.World;

/// <summary>How a throat holds its far end.</summary>
public enum ThroatKind : byte
{
    Wandering, Stable, Outlet,
}
