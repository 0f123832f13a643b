namespace So.Sim.World;

/// <summary>The dressing a plan region or system is generated with.</summary>
public enum PlanTheme : byte
{
    /// <summary>
    /// First member, so a zeroed value reads as Plain.
    /// </summary>
    Plain,
    Filament, OldCore, Echo, Gap, Cold, League, Sun, Belt, Throat, Drift, Convergence, Open, Empty,
    HomeReaches, ColdLattice, OldReef,
    DustyReaches, Quiet, Rookery, Orchard, Saltflats, Tidewater, Furnace, Cinderfield, Graveyard,
    Strongbox, LanternCountry, Crowd, Weave, Veilfall, Ringlands,
}
