namespace So.Sim.World;

/// <summary>What bends an orbit's arc; <see cref="Ellipse"/> leaves it plain.</summary>
public enum OrbitFamily : byte
{
    Ellipse, Rosette, Breathing,
}
