namespace So.Sim.History;

// The ten authored thread templates, numbered from 1.
public enum ThreadTemplate : byte {
    /// <summary>
    /// Numbered 1 to 10, so the default 0 matches no template.
    /// </summary>
    OverdueArk = 1, OldWar, FallenCapital, Exiles, FirstFlight,
    BrokenTreaty, PlagueYears, SilentNeighbor, PilgrimRoad, Usurper,
}
