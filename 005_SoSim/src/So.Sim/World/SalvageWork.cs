using So.Sim.Fitting;
using So.Sim.Mining;

namespace So.Sim.World;

/// <summary>
/// The salvage trade's pure rules: the skill ids, wreck freshness, the contract family filter, the
/// foreign-module check, the rebuild ranks and factors, and the mark order.
/// </summary>
public static class SalvageWork
{
    public const string ContractsId = "salvage.salvage_contracts";
    public const string DroneSalvageId = "salvage.drone_salvage_handling";
    public const string BattlefieldId = "salvage.battlefield";
    public const string ForeignRecoveryId = "salvage.foreign_recovery";
    public const string CapitalReconstructionId = "salvage.capital_reconstruction";
    public const string FlagshipReconstructionId = "salvage.flagship_reconstruction";

    /// <summary>The freshness rule: a wreck younger than <see cref="FreshTicks"/> yields <see cref="FreshRate"/>.</summary>
    public const long FreshTicks = 18000; public const double FreshRate = 1.10; public const double SlowDrift = 0.50;

    /// <summary>The most marks a pilot holds.</summary>
    public const int MaxMarks = 8;

    /// <summary>The species MASK bits (0 = all: see <see cref="FamilyBit"/>), the contract filter's mask.</summary>
    public const byte AllFamilies = 31;

    /// <summary>A wreck's age in ticks since it was strewn.</summary>
    public static long AgeTicks(ScrapPiece p) => (Salvage.LifeTicks - p.TicksLeft);

    /// <summary>2 at rank 0, 3 from rank 1.</summary>
    public static int MissionCap(int rank) => rank >= 1 ? 3 : 2;

    /// <summary>The fleet unload reach.</summary>
    public const double FleetUnloadRange = 5000;

    /// <summary>The freshness bonus: from Battlefield rank 2, a wreck younger than <see cref="FreshTicks"/> yields <see cref="FreshRate"/>.</summary>
    public static double FreshFactor(int battlefield, ScrapPiece p) =>
        battlefield >= 2 && AgeTicks(p) < FreshTicks ? FreshRate : 1.0;
    /// <summary>
    /// There is one bit per family, and together they make 31 (AllFamilies). An unlisted family
    /// gets 0.
    /// </summary>
    public static byte FamilyBit(OreFamily family) => family switch
    {
        OreFamily.Structure => 1, OreFamily.Circuit => 2, OreFamily.Energy => 4, OreFamily.Volatile => 8, OreFamily.Life => 16, _ => 0,
    };

    /// <summary>The species filter: 0 = all families, system drops always pass, else the piece's ore family must be in the mask
    /// (a type with no family bit passes).</summary>
    public static bool Takes(byte filter, ScrapPiece p)
    {
        // A filter of 0 takes everything, and system drops skip the family test entirely.
        if (filter == 0 || p.IsSystem) return true;
        byte bit = FamilyBit(Ores.Family(p.Ore));
        // A type whose family has no bit passes any filter.
        return bit == 0 || (filter & bit) != 0;
    }

    /// <summary>Whether a module is foreign to the hull.</summary>
    public static bool IsAlien(HullDef hull, ModuleDef module) => Fit.IsForeign(hull, module);

    /// <summary>The rank a rebuild needs: 2 from tier 5, 1 at tier 4, else 0.</summary>
    public static int RebuildRank(int tier) => tier >= 5 ? 2 : tier == 4 ? 1 : 0;

    /// <summary>The rank a flagship rebuild needs: 1 from tier 6, else 0.</summary>
    public static int FlagshipRebuildRank(int tier) => tier >= 6 ? 1 : 0;

    /// <summary>The rebuild material factor: 0.95 from rank 3.</summary>
    public static double RebuildFactor(int rank) => rank >= 3 ? 0.95 : 1.0;

    /// <summary>The flagship rebuild material factor: 0.95 for tier 6 and up from rank 2.</summary>
    public static double FlagshipRebuildFactor(int rank, int tier) => tier >= 6 && rank >= 2 ? 0.95 : 1.0;

    /// <summary>The rebuild time factor: 0.9 for tier 5 and up from rank 3.</summary>
    public static double RebuildTimeFactor(int rank, int tier) => tier >= 5 && rank >= 3 ? 0.9 : 1.0;

    /// <summary>The position of the piece's ship among the marks, or -1.</summary>
    public static int MarkOrder(IReadOnlyList<uint>? marks, ScrapPiece p)
    {
        // A null list reads the same as not being marked.
        if (marks is null) return -1;
        // The first match wins, so a repeated ship id reports its earliest position.
        for (int i = 0; i < marks.Count; i++) if (marks[i] == p.FromShip) return i;
        return -1;
    }

}

/// <summary>
/// A wreck magazine's state: shots loaded, capacity, reserve, reload time, the item it holds, and
/// whether its capacity grew.
/// </summary>
/// <param name="Full">The capacity.</param>
/// <param name="Grown">Whether the capacity grew.</param>
public readonly record struct MagazineView(int Shots, int Full, int Reserve, int ReloadTicks, int Item, bool Grown);
