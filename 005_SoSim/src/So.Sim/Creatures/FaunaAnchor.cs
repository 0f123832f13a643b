namespace So.Sim.Creatures;

// Where a creature is anchored in a system.
public enum FaunaAnchor : byte {
    /// <summary>
    /// Empty is 0, so a default-initialised anchor reads as Empty.
    /// </summary>
    Empty,
    Belt,
    Arrival,
    GasGiant,
    IceMoon,
    Throat,
    Lattice,
    Nebula
}
