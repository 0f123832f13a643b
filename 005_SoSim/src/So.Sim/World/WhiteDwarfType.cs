namespace So.Sim.World;

/// <summary>A white dwarf's spectral type; the names are the codes written out.</summary>
public enum WhiteDwarfType : byte
{
    None, DA, DB, DQ, DZ, DC,
}
