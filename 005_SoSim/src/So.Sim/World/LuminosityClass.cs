namespace So.Sim.World;

/// <summary>A star's MK luminosity class; the names are the codes written out.</summary>
public enum LuminosityClass : byte
{
    None, Ia, Iab, III, V, D,
}
