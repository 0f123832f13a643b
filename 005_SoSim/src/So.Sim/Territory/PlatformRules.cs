using So.Sim.Fitting;

namespace So.Sim.Territory;

/// <summary>
/// Defence platforms above tier one, and the guns a fort's size mounts: the catalogue's best weapon
/// of a size, and its sustained damage.
/// </summary>
public static class PlatformRules
{
    /// <summary>What each gunnery rank adds to a platform's guns, as a fort's guns take it.</summary>
    public const double GunneryPerRank = StarForts.GunneryPerRank;

    /// <summary>The highest-damage weapon module of a size in the catalogue, or null when it holds none.</summary>
    public static ModuleDef? BestWeapon(ModuleSize size) =>
        Modules.All.Where(m => m.Type.Kind == ModuleKind.Weapon && m.Type.Size == size && ModuleDps(m) > 0)
            .OrderByDescending(ModuleDps).ThenBy(m => m.Id, StringComparer.Ordinal).FirstOrDefault();

    /// <summary>A weapon module's sustained damage per second (a beam's, or a driver's over its cooldown).</summary>
    public static double ModuleDps(ModuleDef m) => Balance.ArchetypeFit.Dps(m);

    /// <summary>A platform of a tier: the tier-one platform's hull and guns times the tier, the guns raised
    /// by the crew's gunnery rank as a fort's are.</summary>
    public static DefenceUnit Make(int tier, int gunnery = 0)
    {
        var t = Math.Max(1, tier);
        var hp = TerritoryRules.Platform.MaxHp * t;
        return new DefenceUnit(DefenceKind.Platform, hp, hp,
            TerritoryRules.Platform.Dps * t * (1 + GunneryPerRank * Math.Clamp(gunnery, 0, 3)), t);
    }
}
