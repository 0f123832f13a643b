namespace So.Sim.World;

/// <summary>A gas giant's Sudarsky class, I (coldest) to V (hottest); <see cref="None"/> for the rest.</summary>
public enum SudarskyClass : byte
{
    /// <summary>
    /// None is the zero value, so a body whose class was never set reads as None.
    /// </summary>
    None, I, II, III, IV, V,
}
