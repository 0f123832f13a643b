using System;
using System.Collections.Generic;

namespace So.Sim.Survey;

/// <summary>
/// What a ship's sensors can read: a band from its scanner strength, contact layers gated
/// by band and skills, sweep reads and marker filters.
/// </summary>
public static class SensorPicture
{
    public const string TargetAnalysisId = "weapons.target_analysis";

    public const double RoleReach = 0.5;

    public const double ThreatFactor = 1.5;
    public const double SweepCap = 5_000;

    public const string CartographyId = "survey.cartography";

    public const int ComponentRank = 1;

    public const int SurvivorRank = 3;

    /// <summary>
    /// Band keeps the last entry whose floor the strength meets, so floors must stay in ascending
    /// order. The Epsilon floor puts any positive strength in P1, while zero, negative or NaN
    /// strength stays P0.
    /// </summary>
    public static readonly IReadOnlyList<(SensorBand Band, double Floor)> Bands =
    [
        (SensorBand.P1, double.Epsilon),
        (SensorBand.P2, 16),
        (SensorBand.P3, 40),
        (SensorBand.P4, 90),
    ];

    public static SensorBand Band(double strength)
    {
        var band = SensorBand.P0;
        // A floor counts as met when equal: 40 reads P3 and 39.9 reads P2.
        foreach (var (b, floor) in Bands) if (strength >= floor) band = b;
        return band;
    }

    public static SensorBand Band(Fitting.Fit fit) => Band(Sensors.Strength(fit));

    public static ContactLayers Layers(SensorBand band, int shipScanning, int targetAnalysis)
    {
        var layers = ContactLayers.None;
        // Each layer needs both the band and the skill rank. A high band with no skill, or the
        // reverse, adds nothing.
        if (band >= SensorBand.P2 && shipScanning >= 1) layers |= ContactLayers.Tier;
        if (band >= SensorBand.P3 && shipScanning >= 2) layers |= ContactLayers.Role;
        if (band >= SensorBand.P4 && targetAnalysis >= 1) layers |= ContactLayers.Threat;
        return layers;
    }

    public static ContactLayers Layers(Fitting.Fit fit, Skills.SkillSet skills) =>
        Layers(Band(fit), skills.LiveRank(SensorSkills.ShipScanningId), skills.LiveRank(TargetAnalysisId));

    // ── The design layer: class, proportional profile, utility roles, combat gate. Pure
    //    functions of fitting data; none reads a live ship. ───────────────────────────────

    /// <summary>Hull class. Alias of the fitting-derived size class — one mapping, one definition.</summary>
    public static int SizeClass(Fitting.HullDef hull) => World.SectorWorld.SizeClassOf(hull);

    /// <summary>
    /// Class brightness against the observer hull's tier: −1 if the contact's tier is at
    /// least one below the observer's, 1 if it is at least two above, else 0.
    /// </summary>
    public static int Brightness(Fitting.HullDef contact, Fitting.HullDef own)
    {
        // With an observer at tier 3, tier 2 or lower gives −1, tier 5 or higher gives 1, and
        // tiers 3 to 4 give 0.
        if (contact.Tier <= own.Tier - 1) return -1;
        return contact.Tier >= own.Tier + 2 ? 1 : 0;
    }

    /// <summary>Utility roles from fitted modules.</summary>
    public static ContactRoles Roles(Fitting.Fit fit)
    {
        var roles = ContactRoles.None;
        foreach (var m in fit.Modules)
        {
            // Modules in internal sockets never add a role, whatever they carry.
            if (Fitting.SocketNames.IsInternal(m.Socket.Name)) continue;
            // The else-if chain gives each module one role, and weapons win. A module with both a
            // beam and a mining part counts only as Armed. Roles from different modules still
            // combine.
            if (m.Module.Beam is not null || m.Module.Driver is not null) roles |= ContactRoles.Armed;
            else if (m.Module.Mining is not null || m.Module.Scoop is not null) roles |= ContactRoles.Miner;
            else if (m.Module.Bay is not null) roles |= ContactRoles.Bays;
        }
        return roles;
    }

    /// <summary>
    /// Class alone is not a threat: the ship outclasses the observer only when it is armed
    /// AND exceeds the observer's total defensive mass by <see cref="ThreatFactor"/>. A 450
    /// freighter carries considerable armour without being a warship.
    /// </summary>
    public static bool Outclasses(Fitting.Fit contact, Fitting.Fit own)
    {
        static double Total(Combat.DefenseStats d) => d.ShieldMax + d.ArmourMax + d.HullMax;
        // An unarmed contact never outclasses, however heavy its defences.
        if ((Roles(contact) & ContactRoles.Armed) == 0) return false;
        // Example: an observer totalling 1000 needs an armed contact of at least 1500 to count. An
        // observer with zero total is outclassed by any armed contact with a non-negative total.
        return Total(contact.Hull.Defenses) >= ThreatFactor * Total(own.Hull.Defenses);
    }

    /// <summary>
    /// Scan-mode sweep level by band and survey.analysis rank: 2 from P3 with rank 3,
    /// 1 from P2 with rank 1, else 0.
    /// </summary>
    public static int SweepLevel(SensorBand band, int surveyAnalysis)
    {
        // The rank-3 test comes first so level 2 is not shadowed by the weaker level-1 test.
        if (band >= SensorBand.P3 && surveyAnalysis >= 3) return 2;
        if (band >= SensorBand.P2 && surveyAnalysis >= 1) return 1;
        return 0;
    }

    public static int SweepLevel(Fitting.Fit fit, Skills.SkillSet skills) =>
        SweepLevel(Band(fit), skills.Rank("survey.analysis"));

    /// <summary>
    /// Scan-survey range in metres: the best scanner's deep-scan reach scaled by the fit,
    /// capped at SweepCap. No detecting scanner, no sweep.
    /// </summary>
    public static double SweepRange(Fitting.Fit fit)
    {
        var best = Sensors.Best(fit);
        if (best is null) return 0d;
        // Deep-scan reach is converted from km to metres before fit scaling, and the cap applies
        // after it. For example, 2.5 km becomes 2500 m, and a fit tripling it gives 7500 m, held
        // to 5000.
        return Math.Min(SweepCap, fit.Scaled(best.Value.DeepScanKm * 1000d));
    }

    /// <summary>
    /// Beltwide direction-and-distance reads: the belt's mapped marks — cartography rank 2,
    /// or survey analysis rank 3.
    /// </summary>
    public static bool ReadsBeltMarks(Skills.SkillSet skills) =>
        skills.LiveRank(CartographyId) >= 2 || skills.Rank("survey.analysis") >= 3;

    /// <summary>
    /// Beltwide established totals — analysis 5, deliberately not tied to cartography rank.
    /// </summary>
    public static bool ReadsBeltTotals(Skills.SkillSet skills) =>
        skills.Rank("survey.analysis") >= 5;

    /// <summary>
    /// The belt's body roster on the map panel: cartography rank 1.
    /// </summary>
    public static bool ReadsBodyList(Skills.SkillSet skills) =>
        skills.LiveRank(CartographyId) >= 1;

    /// <summary>
    /// Grid-enhancement filter slots: none without a detecting scanner; else 3 base, +1 at
    /// sensor_range 3, +1 for a Medium scanner at medium_scanners 3, +1 on a surveyor hull.
    /// </summary>
    public static int FilterSlots(Fitting.Fit fit, Skills.SkillSet skills)
    {
        var best = Sensors.Best(fit);
        if (best is null) return 0;
        // Example: a Medium best scanner on a surveyor hull with both skills at rank 3 gives 3 + 1
        // + 1 + 1 = 6 slots.
        int n = 3;
        if (skills.LiveRank("survey.sensor_range") >= 3) n++;
        if (best.Value.Size == Fitting.ModuleSize.M && skills.LiveRank("survey.medium_scanners") >= 3) n++;
        // This is an exact, case-sensitive match on the class name.
        if (fit.Hull.ClassName == "surveyor") n++;
        return n;
    }

    /// <summary>
    /// The band an observer needs to read through concealment of <paramref name="moduleTier"/>:
    /// P1 up to tier 1, P2 up to tier 3, P3 up to tier 5, else P4.
    /// </summary>
    public static SensorBand Concealment(int moduleTier) => moduleTier switch
    {
        <= 1 => SensorBand.P1,
        <= 3 => SensorBand.P2,
        <= 5 => SensorBand.P3,
        _ => SensorBand.P4,
    };

    /// <summary>
    /// Whether an observer at <paramref name="band"/> renders the content of a P-graded
    /// body of concealment <paramref name="moduleTier"/>: appraisal 1 or more and a band
    /// at least the concealment band.
    /// </summary>
    public static bool ReadsComponent(SensorBand band, int appraisal, int moduleTier) =>
        appraisal >= 1 && band >= Concealment(moduleTier);

    /// <summary>
    /// One <see cref="SensorFilter"/> against a per-pilot rock view.
    /// </summary>
    public static bool RockMatches(SensorFilter f, in Net.AsteroidView rock) => f.Channel switch
    {
        FilterChannel.Ore => rock.OreKnown && rock.Ore == f.Ore,
        // Family/tier resolve either from the dug composition or from the survey
        // sweep's size bracket — an unsurveyed rock matches nothing, not everything.
        FilterChannel.Family => rock.OreKnown
            ? Mining.Ores.Family(rock.Ore) == f.Family
            : rock.SweepFamily >= 0 && rock.SweepFamily == (byte)f.Family,
        FilterChannel.Tier => rock.OreKnown
            ? Mining.Ores.Tier(rock.Ore) == f.Tier
            : rock.SweepTier == f.Tier,
        FilterChannel.Lodes => rock.OreKnown
            ? Mining.Lodes.IsLodeRock(rock.Ore)
            : rock.SweepTier == 2,
        _ => false,
    };

    /// <summary>
    /// The filter for <paramref name="rock"/>'s resolved class — one click on its marker:
    /// the ore when known, else the sweep family, else the sweep tier.
    /// </summary>
    public static SensorFilter? PreferenceFor(in Net.AsteroidView rock)
    {
        if (!rock.OreKnown)
        {
            // When the ore is unknown, the family is preferred over the tier. Null means the rock
            // offers nothing to filter on.
            if (rock.SweepFamily >= 0) return new SensorFilter(FilterChannel.Family, (byte)rock.SweepFamily);
            if (rock.SweepTier >= 0) return new SensorFilter(FilterChannel.Tier, (byte)rock.SweepTier);
            return null;
        }
        return new SensorFilter(FilterChannel.Ore, (byte)rock.Ore);
    }

}
