/*
 * A fixed catalogue of relic materials, each with an id, display name, tier, unit price and source
 * text, plus lookup by exact id and filtering by tier over one shared list.
 */
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Mining;

/// <summary>A material found in the Old God supply of worlds, wrecks and structures: a loot,
/// manufacturing and trade good, kept apart from the mineral trees.</summary>
public sealed record RelicMaterial(string Id, string Name, int Tier, double PricePerUnit, string Source);

public static class RelicMaterials
{
    /// <summary>
    /// These ids are the keys Find matches exactly; the prefixes differ between entries, so callers
    /// must use the constants as written.
    /// </summary>
    public const string OldMakerAlloy = "relic.old_maker_alloy";
    public const string RelicCore = "relic.relic_core";
    public const string PatternShard = "relic.pattern_shard";
    public const string ArchiveGlass = "relic.archive_glass";
    public const string AncestorSeed = "mat.ancestor_seed";
    public const string TimeCrystal = "singular.time_crystal";
    public const string MagnetarLattice = "singular.magnetar_lattice";

    /// <summary>
    /// Scans All in order and returns the first exact, case-sensitive id match, or null when none
    /// matches.
    /// </summary>
    public static RelicMaterial? Find(string id)
        => All.FirstOrDefault(m => m.Id == id);
    /// <summary>
    /// Deferred filter over All: tier 6 yields Time Crystal and Magnetar Lattice, and an unused
    /// tier yields an empty sequence.
    /// </summary>
    public static IEnumerable<RelicMaterial> OfTier(int tier)
        => All.Where(m => m.Tier == tier);

    public static IReadOnlyList<RelicMaterial> All { get; } =
    [
        new(OldMakerAlloy, "Old-maker Alloy", 5, 500_000, "ruins, derelicts and graveyards"),
        new(RelicCore, "Relic Core", 5, 1_250_000, "derelict reactors"),
        new(PatternShard, "Pattern Shard", 5, 750_000, "ruin archives"),
        new(ArchiveGlass, "Archive Glass", 5, 550_000, "dead-language archives"),
        new(AncestorSeed, "Ancestor Seed", 5, 650_000, "seed vaults of extinct species"),
        new(TimeCrystal, "Time Crystal", 6, 5_000_000, "the deepest time pockets"),
        new(MagnetarLattice, "Magnetar Lattice", 6, 4_000_000, "the most violent magnetars"),
    ];
}
