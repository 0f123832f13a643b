namespace So.Sim.World;

/// <summary>
/// One Zone × Theme cell: its system count and palette key.
/// </summary>
public record struct PlanRegion(PlanZone Zone, PlanTheme Theme,
    int Systems, ushort PaletteKey = 0);
