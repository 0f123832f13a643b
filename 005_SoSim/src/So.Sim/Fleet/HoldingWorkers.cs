using So.Sim.Colonies;
using So.Sim.Skills;

namespace So.Sim.Fleet;

/// <summary>Holding's pool of held parcels: the workers whose order makes the parcel
/// their holding home, and its ceiling a colony capacity: one body per tier plus what
/// the colony administration skill grants</summary>
public static class HoldingWorkers
{
    public const string ColonyAdministrationId = "manufacturing.colony_administration";

    /// <summary>
    /// A tier with a negative enum value adds nothing. For example, tier value 2 plus one
    /// skill-granted worker gives a pool of 3.
    /// </summary>
    public static int PoolSize(ColonyTier tier, int colonyAdministration)
        => Math.Max(0, (int)tier) + SkillCatalog.Default.CountAt(
            ColonyAdministrationId, "holding_workers", colonyAdministration);

    /// <summary>
    /// Lost workers never count toward the pool.
    /// </summary>
    public static bool InPool(Worker w, uint system, uint body)
        => w.Phase != WorkerPhase.Lost && w.Order.HoldingHome
            && w.Order.HomeSystem == system && w.Order.HomeBody == body;
}
