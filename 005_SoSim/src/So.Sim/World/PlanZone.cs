namespace So.Sim.World;

/// <summary>
/// The part of the disc a planned system or raster cell belongs to. Zero is no zone:
/// a raster cell outside every shaped group (the void between them).
/// </summary>
public enum PlanZone : byte
{
    /// <summary>
    /// Starts at 1 so the default value 0 means no zone.
    /// </summary>
    Nucleus = 1, Bar, Arm, Spur, Fringe, Hollow, Cluster, Bridge, Belt, Feeder,
}
