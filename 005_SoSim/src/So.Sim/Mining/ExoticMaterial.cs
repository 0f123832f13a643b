/*
 * Holds a fixed catalogue of exotic and singular collectable materials and answers lookups over
 * it. Each row is an immutable record whose tier, price, collector family and numeric ranges are
 * read by callers. The static class exposes the rows through All and filters them by exact id, by
 * id prefix or by collector family. The per-tonne price comes from the per-unit price and the
 * shared unit mass. The glitch flag is tied to one id constant, so renaming that row's id changes
 * its behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Mining;

/// <summary>
/// One Exotic commodity. Immutable.
/// </summary>
public sealed record ExoticMaterial(
    string Id,
    string Name,
    int Tier,
    OreFamily Family,
    double PricePerUnit,
    CollectorFamily Collector,
    string Phenomenon,
    double HostShare,
    double CapMin,
    double CapMax,
    double RegrowMin,
    double RegrowMax,
    string Cell,
    int CellRank,
    string RateStat)
{
    /// <summary>0.1 t per unit — 10 units to the tonne, everywhere.</summary>
    public const double UnitTonnes = 0.1;

    /// <summary>
    /// Divides by the 0.1 t unit mass, so the tonne price is ten times the unit price. Star Soot at
    /// 11000 per unit gives 110000 per tonne, and Pulsar Crust at 50000 gives 500000.
    /// </summary>
    public double PricePerTonne => PricePerUnit / UnitTonnes;

    /// <summary>Only Pulsar Crust glitches; the rest do not.</summary>
    public bool Glitches => Id == ExoticMaterials.PulsarCrustId;
}

/// <summary>
/// The Exotic / Singular catalogue — 16 rows.
/// </summary>
public static class ExoticMaterials
{
    /// <summary>
    /// Only the exotic group's ids carry this prefix; the three singular rows start with
    /// "singular." and so fail IsExotic.
    /// </summary>
    public const string Prefix = "exotic.";
    /// <summary>
    /// Must equal the Pulsar Crust row's Id exactly, because Glitches compares against it with
    /// ordinal string equality.
    /// </summary>
    public const string PulsarCrustId = "exotic.pulsar_crust";
    /// <summary>
    /// Also used as the Green Amber row's Id, so the row and the constant cannot drift apart.
    /// </summary>
    public const string GreenAmberId = "exotic.green_amber";
    public const string DriftmetalId = "exotic.driftmetal";
    public const string VisitorCoreId = "exotic.visitor_core";
    public const string QuarkMatterId = "singular.quark_matter";

    /// <summary>
    /// Scans All in order with ordinal, case-sensitive equality and returns the first row whose Id
    /// matches. An unknown id, a differently cased id or null returns null rather than throwing.
    /// </summary>
    public static ExoticMaterial? Find(string id)
    {
        foreach (var m in All)
        {
            if (m.Id == id)
            {
                return m;
            }
        }

        return null;
    }

    /// <summary>
    /// Checks only the prefix, with ordinal comparison. "Exotic.x" is false, and any id starting
    /// with "exotic." is true even when Find has no such row. The id must not be null, since
    /// calling StartsWith on null throws.
    /// </summary>
    public static bool IsExotic(string id) => id.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>The materials one discovery class draws from.</summary>
    public static IEnumerable<ExoticMaterial> For(CollectorFamily family) => All.Where(m => m.Collector == family);

    /// <summary>M4 — the paths where collection is live.</summary>
    public static bool IsM4(CollectorFamily family) =>
        family is CollectorFamily.PlasmaCollector or CollectorFamily.ShockSieve;

    /// <summary>
    /// Row order is the order Find searches and For yields. ShockSieve also serves Visitor Core and
    /// all three singular rows, so For(ShockSieve) returns them too, and IsM4 treats that whole
    /// family as one live path.
    /// </summary>
    public static IReadOnlyList<ExoticMaterial> All { get; } =
    [
        // ---- M3 (T3) collectors ----
        new ExoticMaterial("exotic.radiation_belt_isotopes", "Radiation Belt Isotopes", 3, OreFamily.Energy, 9000, CollectorFamily.IsotopeSieve, "radiation_belt", 0.2, 40, 200, 2, 4, "mining.isotope_collection", 1, "collector_rate_isotopes"),
        new ExoticMaterial("exotic.glow_gas", "Glow Gas", 3, OreFamily.Energy, 7000, CollectorFamily.GasScoop, "glowing_nebula", 0.1, 60, 200, 2, 4, "mining.glow_gas", 1, "collector_rate_glow"),
        new ExoticMaterial("exotic.comet_tail_ice", "Comet Tail Ice", 3, OreFamily.Volatile, 6000, CollectorFamily.VolatileScoop, "comet_tail", 0.1, 20, 80, 1, 2, "mining.comet_chasing", 2, "collector_rate_comet"),
        new ExoticMaterial("exotic.nursery_pearls", "Nursery Pearls", 3, OreFamily.Circuit, 8000, CollectorFamily.DustNet, "dust_lanes", 0.15, 30, 120, 1, 3, "mining.nursery_pearls", 1, "collector_rate_pearls"),
        new ExoticMaterial("exotic.star_soot", "Star Soot", 3, OreFamily.Structure, 11000, CollectorFamily.DustNet, "wolf_rayet", 1.0, 150, 200, 4, 4, "mining.dust_nets", 3, "collector_rate_soot"),

        // ---- M4 (T4) collectors ----
        new ExoticMaterial("exotic.black_hole_plasma", "Black Hole Plasma", 4, OreFamily.Energy, 160000, CollectorFamily.PlasmaCollector, "accreting_black_hole", 1.0, 200, 600, 6, 10, "mining.accretion_harvesting", 1, "collector_rate_bh_plasma"),
        new ExoticMaterial("exotic.supernova_heavy_ore", "Supernova Heavy Ore", 4, OreFamily.Structure, 90000, CollectorFamily.ShockSieve, "supernova_shock", 0.6, 150, 500, 3, 6, "mining.blastwall_harvesting", 1, "collector_rate_blastwall"),
        new ExoticMaterial("exotic.seam_residue", "Seam Residue", 4, OreFamily.Circuit, 120000, CollectorFamily.ShockSieve, "spatial_seam", 1.0, 100, 300, 2, 4, "mining.seam_residue", 1, "collector_rate_seam"),
        new ExoticMaterial("exotic.pulsar_crust", "Pulsar Crust", 4, OreFamily.Structure, 50000, CollectorFamily.ShockSieve, "pulsar", 0.5, 300, 300, 20, 60, "mining.pulsar_crust", 1, "collector_rate_pulsar"),
        new ExoticMaterial("exotic.jet_ash", "Jet Ash", 4, OreFamily.Energy, 70000, CollectorFamily.PlasmaCollector, "microquasar", 1.0, 200, 600, 5, 10, "mining.jet_ash", 1, "collector_rate_jet_ash"),

        // ---- M5 collectors ----
        new ExoticMaterial("exotic.visitor_core", "Visitor Core", 4, OreFamily.Circuit, 140000, CollectorFamily.ShockSieve, "interstellar_visitor", 0.0, 20, 60, 0, 0, "mining.visitor_intercept", 1, "collector_rate_visitor"),
        new ExoticMaterial("exotic.driftmetal", "Driftmetal", 3, OreFamily.Structure, 15000, CollectorFamily.DustNet, "drift_deposit", 0.0, 10, 400, 0, 0, "mining.driftmetal", 1, "collector_rate_driftmetal"),

        // ---- M6 (T6) collector — Singular ----
        new ExoticMaterial("singular.time_crystal", "Time Crystal", 6, OreFamily.Energy, 5_000_000, CollectorFamily.ShockSieve, "time_pocket", 0.0, 3, 3, 0.14, 0.43, "mining.exotic", 5, "collector_rate_seam"),
        new ExoticMaterial("singular.magnetar_lattice", "Magnetar Lattice", 6, OreFamily.Circuit, 4_000_000, CollectorFamily.ShockSieve, "magnetar", 0.0, 3, 3, 0.14, 0.43, "mining.exotic", 5, "collector_rate_seam"),
        new ExoticMaterial("singular.quark_matter", "Quark Matter", 6, OreFamily.Structure, 9_000_000, CollectorFamily.ShockSieve, "quark_star", 0.0, 3, 3, 0.14, 0.43, "mining.exotic", 5, "collector_rate_seam"),

        new ExoticMaterial(GreenAmberId, "Green Amber", 3, OreFamily.Life, 18000, CollectorFamily.DustNet, "amber_deposit", 0.0, 20, 200, 0, 0, "mining.collector_operation", 1, "collector_rate_amber"),
    ];
}
