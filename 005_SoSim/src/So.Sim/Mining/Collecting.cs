using System;
using System.Linq;
using So.Sim.Fitting;
using So.Sim.Skills;
using So.Sim.World;

namespace So.Sim.Mining;

/// <summary>
/// Collecting's pure rules: the gate an exotic material takes, a rig's rate on it, the share a sit keeps, and the
/// hazard resists a sit reads its pool through.
/// </summary>
public static class Collecting
{
    public const double SpinUpSeconds = 10;
    public const double Crowding = 0.5;
    /// <summary>
    /// Kept adds the driftmetal_kept stat to this and caps the sum at 1.
    /// </summary>
    public const double DriftmetalKeptBase = 0.95;

    /// <summary>
    /// The cell's own skill check applies to every tier before the tier checks, and each later
    /// check only adds requirements.
    /// </summary>
    public static CollectorCode Gate(SkillSet set, ExoticMaterial m)
    {
        if (set.LiveRank(m.Cell) < m.CellRank) return CollectorCode.NoSkill;
        if (m.Tier == 3)
        {
            // Tier 3 is the only path that does not need Plasma Collection.
            if (set.Rank("mining.mineral") < 3 || set.LiveRank("mining.collector_operation") < 1) return CollectorCode.NoSkill;
            return CollectorCode.Collecting;
        }
        if (m.Tier == 6)
        {
            if (set.Rank("mining.exotic") < 5 || set.LiveRank("mining.phenomenon_harvesting") < 3 || set.LiveRank("mining.plasma_collection") < 1)
                return CollectorCode.NoSkill;
            return CollectorCode.Collecting;
        }
        // Tiers other than 3 and 6 need Exotic at 2, or at 4 for the two listed phenomena.
        int branch = m.Phenomenon is "spatial_seam" or "interstellar_visitor" ? 4 : 2;
        if (set.Rank("mining.exotic") < branch || set.LiveRank("mining.plasma_collection") < 1) return CollectorCode.NoSkill;
        return CollectorCode.Collecting;
    }

    /// <summary>A rig's /hr on this material, every multiplier applied: the first matching collector at full rate, every further
    /// one at half until Large Collectors III. A collector of the grade's large class counts only with Large Collectors, and
    /// then adds its own rate stat.</summary>
    public static double Rate(Fit fit, SkillSet set, ExoticMaterial m)
    {
        // A null set leaves largeRank at 0, so no large collector counts, and Multiplier returns
        // 1.
        int largeRank = set?.LiveRank("mining.large_collectors") ?? 0;
        double intake = 0;
        int counted = 0;
        foreach (Mounted md in fit.Collectors)
        {
            CollectorStats c = md.Module.Collector;
            if (c.Family != m.Collector) continue;
            // Grade 4's large class is XL and every other grade's is L and up, by ModuleSize's
            // ordering.
            bool match = md.Module.Type.Size >= (c.Grade == 4 ? ModuleSize.XL : ModuleSize.L);
            // This skip happens before counted is bumped, so a large collector without the skill
            // never takes the full-rate first slot.
            if (match && largeRank < 1) continue;
            double comp = c.UnitsPerHour * (match ? 1 + (set?.Stat("collector_rate_xl") ?? 0) : 1);
            // Order in fit.Collectors decides which one runs at full rate. Two 100/hr collectors
            // give 150 below Large Collectors III and 200 at it.
            intake += counted == 0 || largeRank >= 3 ? comp : comp * .5;
            counted++;
        }
        // PowerFactor scales the finished rate after the skill multiplier.
        return intake <= 0 ? 0 : intake * Multiplier(set, m) * fit.PowerFactor;
    }

    /// <summary>The skill multiplier on one grade's rate: its own skill's stat plus the material's own pipeline skill.</summary>
    public static double Multiplier(SkillSet set, ExoticMaterial m) =>
        set == null ? 1 : 1 + ((m.Tier == 3 ? set.Stat("collector_rate") : set.Stat("collector_rate_m4")) + set.Stat(m.RateStat));

    /// <summary>The share of a green amber pile a sit keeps: 70% without the skill, the skill's own stat with it.</summary>
    public static double AmberKept(SkillSet set) => set is null || set.LiveRank("mining.green_amber") <= 0 ? .7 : set.Stat("amber_kept");

    /// <summary>The share of a rig's material a sit keeps: green amber by its skill, Driftmetal 95% plus its skill's share, anything else whole.</summary>
    public static double Kept(ExoticMaterial m, SkillSet set) => m.Id switch
    {
        "exotic.green_amber" => AmberKept(set),
        "exotic.driftmetal" => Math.Min(1, DriftmetalKeptBase + (set == null ? 0 : set.Stat("driftmetal_kept"))),
        _ => 1,
    };

    /// <summary>The collector's own current through its whole pool, or, off a disk, through a disruption at three hundred metres and under — Sampling's test
    /// at Collecting's region: a pool keeps no ceiling, so a current past it is what a sit on the edge does not have.</summary>
    public static bool SlowEnough(PoolSite pool, double speed) => pool.Shape == PoolShape.Disk || speed <= 150;

    /// <summary>Whether the sit's own current rides its disrupted pool's (Phenomenon Harvesting III).</summary>
    public static bool RidesDisruption(SkillSet set) => set.LiveRank("mining.phenomenon_harvesting") >= 3;

    /// <summary>The widest a shock-wall pool reaches this far out: half again with Blastwall Harvesting III.</summary>
    public static double Reach(SkillSet set, ExoticMaterial m) => m.Phenomenon == "supernova_shock" && set.LiveRank("mining.blastwall_harvesting") >= 3 ? 1.5 : 1;

    /// <summary>The hazard protection this sit reads its pool through: Phenomenon Harvesting's shield, and the pool's own phenomenon skill against
    /// its hazard; none when nothing applies.</summary>
    public static HazardResist WhileCollecting(SkillSet set, ExoticMaterial m)
    {
        HazardResist raw = HazardResist.None;
        // Each factor starts at 1, which leaves that hazard unchanged. The shield runs from .85 at
        // rank 1 to .6 at rank 4 and up.
        double shield = set.LiveRank("mining.phenomenon_harvesting") switch { >= 4 => .6, 3 => .65, 2 => .75, 1 => .85, _ => 1 }, radiation = 1, shock = 1, dust = 1, tidal = 1, drag = 1;
        switch (m.Phenomenon)
        {
            // A case whose when-guard fails matches nothing, so every factor stays at 1.
            case "dust_lanes" when set.LiveRank("mining.nursery_pearls") >= 2: drag = .75; break;
            case "radiation_belt":
                int iso = set.LiveRank("mining.isotope_collection");
                radiation = iso >= 3 ? .5 : iso >= 2 ? .75 : 1;
                break;
            case "glowing_nebula" when set.LiveRank("mining.glow_gas") >= 2: radiation = .75; break;
            case "wolf_rayet":
                int nets = set.LiveRank("mining.dust_nets");
                // Dust Nets II cuts shock, and IV cuts dust as well.
                if (nets >= 2) shock = .75;
                if (nets >= 4) dust = .75;
                break;
            case "supernova_shock" when set.LiveRank("mining.blastwall_harvesting") >= 2: shock = .75; break;
            case "accreting_black_hole" when set.LiveRank("mining.accretion_harvesting") >= 2: tidal = .8; break;
            case "microquasar" when set.LiveRank("mining.jet_ash") >= 3: radiation = .7; break;
        }
        // When nothing changed, the shared None value is returned instead of a new resist.
        return shield == 1 && radiation == 1 && shock == 1 && dust == 1 && tidal == 1 && drag == 1 ? raw
            : new HazardResist(radiation, shock, 1) { Shield = shield, Dust = dust, Tidal = tidal, LaneDrag = drag };
    }

    /// <summary>The fit's tier for the Collecting pair's levels: capped at the material's tier plus two, so a small hull reaches the pipeline's top at 4
    /// (a Frigate holds its full tier already) and a big hull's extra rigs stop at 5.</summary>
    public static int XpTier(int hullTier, ExoticMaterial m) => Math.Min(hullTier, m.Tier + 2);
}
