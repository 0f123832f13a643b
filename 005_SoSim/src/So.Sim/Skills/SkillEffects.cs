using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Mining;
using So.Sim.World;

namespace So.Sim.Skills;

/// <summary>The aggregate of every effect the pilot's skills grant right now -- one value a (future) systems engine reads for "how much does the pilot's skill say about X". Built from the ranks, so it changes the moment a rank does. Read by the client too, which is what lets it show your theoretical rate against the capped one anywhere, not only at the moment you mine.</summary>
public readonly record struct SkillEffects(double MiningRate, double BeamDraw, double ShieldRegen, double TurretTracking, double SmallMiningRate = 1.0)
{
    /// <summary>
    /// Only the four positional multipliers are given here, and every other member takes its
    /// declared default. IsNone compares against this value with record equality, so any member
    /// that strays from its default counts as a granted effect.
    /// </summary>
    public static SkillEffects None { get; } = new(1, 1, 1, 1);

    /// <summary>
    /// IsNone resets this to int.MaxValue before comparing, so a value here never makes the effects
    /// count as granted on its own.
    /// </summary>
    public int OreAccess { get; init; } = int.MaxValue;

    /// <summary>
    /// FamilyBonus adds this rate's excess over 1 for Iron, Nickel-Iron, Bauxite and Carbon Rock.
    /// </summary>
    public double StructureOreRate { get; init; } = 1.0;

    /// <summary>
    /// This applies to Copper and Silica Sand.
    /// </summary>
    public double CircuitOreRate { get; init; } = 1.0;

    /// <summary>
    /// This applies to Water Ice, Silica Sand and Nitrogen Ice.
    /// </summary>
    public double IceRate { get; init; } = 1.0;

    /// <summary>The cap on the family bonus -- how far the ore bonuses may lift a laser's rate above its base. The cap is what stops the bonuses adding without end to the output of a fully skilled laser.</summary>
    public double MiningCap { get; init; } = double.PositiveInfinity;

    /// <summary>Beam One: beam-weapon range passthru -- the fraction of a weapon's beam length the ship gains back when it strikes the enemy shield before their armour, NOT a wider weapon mount.</summary>
    public double EnergyTrackingS { get; init; } = 1.0;

    /// <summary>Beam Two: beam-weapon ROF at range -- the beam hits at full strength out TO (never past) the size's beam length, where it would otherwise stop at the ranges below.</summary>
    public double EnergyRangeS { get; init; } = 1.0;

    /// <summary>Beam Three/Four: scales only the shield portion of every beam hit.</summary>
    public double BeamVsShield { get; init; }

    /// <summary>Beam Three/Four: scales only the armour portion of every beam hit.</summary>
    public double BeamVsArmour { get; init; }

    /// <summary>
    /// Apply scales both ShieldMax and the recharge rate by this value.
    /// </summary>
    public double ShieldCapacity { get; init; } = 1.0;

    /// <summary>Shield Recharge: the factor on the delay after a hit before the shield starts recharging again.</summary>
    public double ShieldDelay { get; init; } = 1.0;

    /// <summary>
    /// Apply scales ArmourMax by this value, and 1 counts as neutral in its early return.
    /// </summary>
    public double Armour { get; init; } = 1.0;

    /// <summary>Thrust: nozzle thrust multiplier per size.</summary>
    public double ThrustS { get; init; } = 1.0;

    public double ThrustL { get; init; } = 1.0;

    /// <summary>Midpoint of S and L.</summary>
    public double ThrustM { get; init; } = 1.0;

    /// <summary>Midpoint of L and XL.</summary>
    public double ThrustXL { get; init; } = 1.0;

    /// <summary>The XL rate's own skill, on top of Mining Laser Efficiency. Kept apart so it only shows on XL lines, never on an XXL that inherits this same family rate for the other modules.</summary>
    public double XLMiningRate { get; init; } = 1.0;

    /// <summary>Same, for XXL.</summary>
    public double XXLMiningRate { get; init; } = 1.0;

    /// <summary>Ping Capacity: scanner signal finding strength.</summary>
    public double Detection { get; init; } = 1.0;

    /// <summary>Ping Capacity: cargo-pickup reach multiplier.</summary>
    public double PickupRadius { get; init; } = 1.0;

    /// <summary>
    /// Only the excess over 1 is added to MiningRate. For example, MiningRate 1.1 with 1.05 here
    /// gives 1.15 for M lasers. A value of exactly 1 means untrained.
    /// </summary>
    public double MediumMiningRate { get; init; } = 1.0;

    /// <summary>
    /// This also serves XL and XXL lasers whose own rate is exactly 1.
    /// </summary>
    public double LargeMiningRate { get; init; } = 1.0;

    /// <summary>
    /// This applies to Sulphur and Nitrogen Ice.
    /// </summary>
    public double VolatileOreRate { get; init; } = 1.0;

    /// <summary>Phosphate Rock's alone -- not Volatile Ore, which covers the other specials.</summary>
    public double PhosphateRate { get; init; } = 1.0;

    public int RecoveryTools { get; init; }

    /// <summary>Mining Recovery: a small scoop's rate.</summary>
    public double ScoopRateS { get; init; } = 1.0;

    /// <summary>Mining Recovery: a small scoop's draw.</summary>
    public double ScoopDrawS { get; init; } = 1.0;

    public double ScoopReachS { get; init; } = 1.0;

    public double TractorReachS { get; init; } = 1.0;

    /// <summary>Mining Recovery: a small tractor's pull.</summary>
    public double TractorPullS { get; init; } = 1.0;

    /// <summary>Salvage Basic: how many holds a tractor ship carries.</summary>
    public int TractorHolds { get; init; } = 1;

    public double TractorCargo { get; init; } = 1.0;

    public double AdapterDraw { get; init; } = 1.0;

    public bool ForeignTracking { get; init; }

    public double ForeignWeaponDraw { get; init; } = 1.0;

    /// <summary>
    /// The three Comprehension cuts default to 0 and are left out of IsNone. ComprehensionCut
    /// returns 0 for any standard other than these three.
    /// </summary>
    public double ComprehensionAi { get; init; }

    public double ComprehensionOrganic { get; init; }

    public double ComprehensionSol { get; init; }

    /// <summary>The mastery cut against one standard -- the same skill pays more cut on a Scarab you can fly than on a Sol hull you can barely touch, which is the whole reason there is a mastery tree rather than a flat reduction.</summary>
    public double ComprehensionCut(SocketStandard standard) => standard switch
    {
        SocketStandard.Ai => ComprehensionAi,
        SocketStandard.Organic => ComprehensionOrganic,
        SocketStandard.Sol => ComprehensionSol,
        _ => 0,
    };

    public int FighterAfterburnerCut { get; init; }

    /// <summary>Afterburner Management: shorter afterburner cooldown, in percent -- daisy-chaining sooner.</summary>
    public int AfterburnerCooldownCut { get; init; }

    /// <summary>Afterburner Management: extra duration rather than extra activations.</summary>
    public int AfterburnerExtraBurn { get; init; }

    public int BurnControl { get; init; }

    /// <summary>Weapons Surveillance rank.</summary>
    public int Battlefield { get; init; }

    /// <summary>Foreign Recovery: the rank that lets foreign modules be dismantled at all, and more likely from its second rank.</summary>
    public int ForeignRecovery { get; init; }

    /// <summary>[SOS] MOB Log I-V: tiered turn-rate per hull archetype (light, medium, heavy).</summary>
    public double LightHullTurn { get; init; } = 1.0;

    public double MediumHullTurn { get; init; } = 1.0;

    public double HeavyHullTurn { get; init; } = 1.0;

    /// <summary>The turn-rate multiple a rank of [SOS] MOB Log grants, shared by the editor's panel and the hulls' own.</summary>
    public static double HullTurnFor(int rank) => rank >= 5 ? 1.05 : rank >= 4 ? 1.04 : rank >= 3 ? 1.03 : rank >= 2 ? 1.02 : 1;

    /// <summary>Fighter Piloting: fighter turn-rate multiplier I-V.</summary>
    public double FighterTurn { get; init; } = 1.0;

    /// <summary>[SOS] Line Pilot: T4+ warship turn-rate multiplier I-V.</summary>
    public double LineTurn { get; init; } = 1.0;

    /// <summary>[SOS] Tier-grade skills: higher wreck yield from higher-tier ships.</summary>
    public double UnderGrade { get; init; }

    /// <summary>[Ind] Tier-grade Iron+Nickel-Iron+Nickel+Aluminum bonus L1-5.</summary>
    public double HardMetalUnderGradeBonus { get; init; }

    /// <summary>[SOS] Baryonics Physics I-V: seconds of Slipspace beam-heat suppression.</summary>
    public double HeatKeep { get; init; }

    /// <summary>[Ind] M1 Structure Rate I-V: mining rate bonus for Titanium and Tungsten. Lives here rather than in LodeRate: the fine metals are not lodes, and a lode bonus never reached them.</summary>
    public double M1StructureRate { get; init; }

    /// <summary>[Ind] Cobalt Rate I-V: mining rate bonus for Cobalt only (M0).</summary>
    public double CobaltRate { get; init; }

    /// <summary>[Ind] Uranium Rate I-V: mining rate bonus for Uranium only (M0).</summary>
    public double UraniumRate { get; init; }

    /// <summary>[Ind] Lithium Rate I-V: mining rate bonus for Lithium Salt only (M0).</summary>
    public double LithiumRate { get; init; }

    /// <summary>[SOS] Rare Earth Rate I-III: mining rate bonus for Rare Earth only (M0).</summary>
    public double RareEarthRate { get; init; }

    /// <summary>[SOS] Singing Quartz Rate I-III: M1 lode -- Singing Quartz only. Additive inside the family-bonus bucket (mirrors [Ind] M1 Structure Rate).</summary>
    public double QuartzRate { get; init; }

    /// <summary>[SOS] Ember Salt Rate I-V: M2 lode -- Ember Salt only. Additive with the Tier-II lode family rate.</summary>
    public double EmberRate { get; init; }

    /// <summary>[SOS] Shiver Rock Rate I-V: M2 lode -- Shiver Rock only. Additive with the Tier-II lode family rate.</summary>
    public double ShiverRate { get; init; }

    /// <summary>[SOS] Lode Rate I-III: M2 lode family rate -- family bonus for every Tier-II ore, additive with the per-ore rates.</summary>
    public double LodeRate { get; init; }

    /// <summary>[SOS] Iridium Rate: mining rate bonus for Iridium only.</summary>
    public double IridiumRate { get; init; }

    /// <summary>[SOS] Platinum Rate: mining rate bonus for Platinum only.</summary>
    public double PlatinumRate { get; init; }

    /// <summary>[SOS] Wreck Log I-III: tier-lightness salvage bonus for Light, Medium and Heavy wrecks.</summary>
    public double WreckRateLight { get; init; }

    /// <summary>
    /// This covers tiers 2 and 3.
    /// </summary>
    public double WreckRateMedium { get; init; }

    /// <summary>
    /// This covers tier 4 only, and higher tiers get no wreck bonus.
    /// </summary>
    public double WreckRateHeavy { get; init; }

    /// <summary>The wreck-salvage multiple for a target's tier: light up to tier 1, medium up to tier 3, heavy at tier 4; anything larger gets no bonus.</summary>
    public double WreckRateFor(byte tier) => 1 + (tier <= 1 ? WreckRateLight : tier <= 3 ? WreckRateMedium : tier == 4 ? WreckRateHeavy : 0);

    /// <summary>[SOS] R/E Fracture: M1 lode bonus per rank.</summary>
    public double RareEarthFracture { get; init; }

    /// <summary>[SOS] Quartz Fracture: M1 lode bonus per rank.</summary>
    public double QuartzFracture { get; init; }

    /// <summary>Reserved for the Resource Tools skill.</summary>
    public bool SaltIsSoft { get; init; }

    /// <summary>[SOS] Sulphuric Cooling: extra heat capacity for the heavier seat tiers.</summary>
    public bool SulphurCool { get; init; }

    /// <summary>[ST] Resource Protocol I-V: selection-gated Operation state for mining laser hardpoints.</summary>
    public bool DrillOperation { get; init; }

    /// <summary>[ST] Resource Protocol II-III: mining laser reach while the mining ship is inside the selected belt.</summary>
    public bool DrillReach { get; init; }

    public double MediumLaserDraw { get; init; }

    public double MediumLaserReach { get; init; }

    public double LargeLaserDraw { get; init; }

    public double LargeLaserReach { get; init; }

    /// <summary>Mining Recovery: an M-size tool ship's scoop count.</summary>
    public int MediumScoops { get; init; }

    public int LargeScoops { get; init; }

    /// <summary>Mining Recovery: an M-size tool's wreck-pull count.</summary>
    public int MediumTractors { get; init; }

    /// <summary>
    /// Two or more large tractors make TowTrain true.
    /// </summary>
    public int LargeTractors { get; init; }

    /// <summary>Mining Recovery: an M-size tool's scoop rate.</summary>
    public double ScoopRateM { get; init; } = 1.0;

    /// <summary>Advanced Towing III: the largest class of hull this pilot can drag.</summary>
    public int TowClass { get; init; } = -1;

    /// <summary>Advanced Towing III per-rank drag fraction.</summary>
    public double TowSpeed { get; init; } = 0.4;

    /// <summary>Heavy Towing: how many base classes past Tow Class the skill reaches (0-2).</summary>
    public int HeavyTowing { get; init; }

    /// <summary>A tug can tow a train once it carries two large tractors.</summary>
    public bool TowTrain => LargeTractors >= 2;

    /// <summary>Heavy Towing's top rank: the tug can jump with what it tows.</summary>
    public bool TowJump => HeavyTowing >= 2;

    /// <summary>Other Systems Recovery purchased levels 1-5.</summary>
    public int SystemRecovery { get; init; }

    /// <summary>
    /// Rank 2 shortens S dismantles, and rank 3 raises both the S chance bonus and the failed scrap
    /// share.
    /// </summary>
    public int SmallRecovery { get; init; }

    /// <summary>
    /// Rank 3 also lifts the M base chance from 0.25 to 0.375.
    /// </summary>
    public int MediumRecovery { get; init; }

    /// <summary>
    /// This follows the same rank steps as the S and M recovery ranks.
    /// </summary>
    public int LargeRecovery { get; init; }

    /// <summary>The chance against a foreign module: none without Foreign Recovery, 3% more from its second rank, capped at 90%.</summary>
    public double DismantleChance(ModuleSize size, bool alien)
    {
        // Native modules ignore Foreign Recovery entirely.
        if (!alien)
            return DismantleChance(size);
        // Without Foreign Recovery a foreign module is never dismantled, whatever the other ranks
        // are. The 0.03 bonus is added after the inner cap, so the cap is applied again.
        return ForeignRecovery < 1 ? 0 : Math.Min(0.9, DismantleChance(size) + (ForeignRecovery >= 2 ? 0.03 : 0));
    }

    /// <summary>The chance to dismantle a module of this size: the size's base, 3% per System Recovery rank and the size's own recovery rank, capped at 90%.</summary>
    public double DismantleChance(ModuleSize size)
    {
        // Only M raises its base, to 0.375, and only from its third rank. Sizes outside S, M and L
        // keep the 0.25 base with no size rank.
        var (tools, baseChance) = size switch
        {
            ModuleSize.S => (SmallRecovery, 0.25),
            ModuleSize.M => (MediumRecovery, MediumRecovery >= 3 ? 0.375 : 0.25),
            ModuleSize.L => (LargeRecovery, 0.25),
            _ => (0, 0.25),
        };
        // A size rank of 3 or more adds 0.04, and any lower trained rank adds 0.02. For example,
        // an M module with MediumRecovery 3 and SystemRecovery 2 gives 0.375 + 0.06 + 0.04 =
        // 0.475. The result never exceeds 0.9.
        return Math.Min(0.9, (double)baseChance + 0.03 * SystemRecovery + (tools >= 3 ? 0.04 : tools > 0 ? 0.02 : 0));
    }

    /// <summary>How long a dismantle runs: the size's base time, 15% shorter from the size's second recovery rank.</summary>
    public double DismantleSeconds(ModuleSize size)
    {
        // Sizes outside S, M and L take 120 seconds with no rank, so they are never shortened.
        var (baseSeconds, tools) = size switch
        {
            ModuleSize.S => (15.0, SmallRecovery),
            ModuleSize.M => (30.0, MediumRecovery),
            ModuleSize.L => (60.0, LargeRecovery),
            _ => (120.0, 0),
        };
        // The second rank takes off 15%, so 15 s becomes 12.75 s and 60 s becomes 51 s.
        return tools >= 2 ? baseSeconds * 0.85 : baseSeconds;
    }

    /// <summary>The scrap share a dismantle hands out when the chance fails -- 33% from the size's third recovery rank, 30% otherwise.</summary>
    public double FailedScrapShare(ModuleSize size) => (size switch { ModuleSize.S => SmallRecovery, ModuleSize.M => MediumRecovery, ModuleSize.L => LargeRecovery, _ => 0 }) >= 3 ? 0.33 : 0.3;

    /// <summary>The hazard-resistance effects the pilot's skills grant (Radiation / Toxicity / Pressure Resistance).</summary>
    public HazardResist Hazard { get; init; } = HazardResist.None;

    /// <summary>Planetary gravity slingshot reward multiplier.</summary>
    public double SlingshotGain { get; init; } = 1.0;

    /// <summary>Planetary gravity slingshot ease.</summary>
    public double SlingshotEase { get; init; } = 1.0;

    /// <summary>EM-field foreign-technology assessment skills.</summary>
    public Survey.SensorSkills Sensors { get; init; } = Survey.SensorSkills.None;

    /// <summary>The combat skills.</summary>
    public Combat.CombatSkills Combat { get; init; } = CombatSkills.None;

    /// <summary>Living modification effects.</summary>
    public Science.LivingMods Living { get; init; } = Science.LivingMods.None;

    /// <summary>The sockets the drill has worked open -- pipe-separated keys, empty when there are none.</summary>
    public string Drilled { get; init; } = "";

    /// <summary>Is this socket one a Drill Dart has bored out? Exact name, as the system's ports tags carry it.</summary>
    public bool IsDrilled(string socket) => Drilled.Length > 0 && Array.IndexOf(Drilled.Split('|'), socket) >= 0;

    public Science.VoidMods Void { get; init; } = Science.VoidMods.None;

    /// <summary>Hull class skills.</summary>
    public HullClassSkills Classes { get; init; } = HullClassSkills.None;

    /// <summary>The turn-rate multiple for one hull: its weight class's rank, times the fighter and line skills where they apply, times the capital warship skill. Crafts get none.</summary>
    public double TurnRateFor(HullDef hull)
    {
        // Crafts return before any skill is read, including the fighter skill.
        if (hull.IsCraft)
            return 1;
        // This uses the same tier bands as WreckRateFor: 1 and below is light, 2–3 is medium, and
        // 4 is heavy. Tiers above 4 get no weight-class rate.
        var rate = hull.Tier <= 1 ? LightHullTurn : hull.Tier <= 3 ? MediumHullTurn : hull.Tier == 4 ? HeavyHullTurn : 1;
        if (hull.Has("fighter"))
            rate *= FighterTurn;
        // This multiplies with the other factors, so a tier-4+ warship fighter takes both the
        // fighter and the line multiples.
        if (hull.Family == Licences.HullFamily.Warship && hull.Tier >= 4)
            rate *= LineTurn;
        // The neutral check comes first so that the capital test is skipped when the skill grants
        // nothing.
        if (CapitalWarshipTurn != 1 && HullClassSkills.IsCapitalWarship(hull))
            rate *= CapitalWarshipTurn;
        return rate;
    }

    /// <summary>Capital Warship Turning: [SOS] -- turn-rate multiplier for capital warships.</summary>
    public double CapitalWarshipTurn { get; init; } = 1.0;

    /// <summary>Precision Blasting rank.</summary>
    public int PrecisionBlasting { get; init; }

    /// <summary>Blast Salvage rank.</summary>
    public int BlastSalvage { get; init; }

    public double OreScoopRate { get; init; } = 1.0;

    /// <summary>Blast Removal rank -- additive on Precision's effect.</summary>
    public int BlastAndGrab { get; init; }

    /// <summary>Materials stripping: the time factor and the intact share.</summary>
    public double StripTime { get; init; } = 1.0;

    public double StripIntact { get; init; }

    /// <summary>The whole precision reading -- what the pilot's blasting skill amounts to.</summary>
    public double BlastPrecision => Mining.Blasting.PrecisionFor(PrecisionBlasting);

    /// <summary>True when no skill grants anything; the mastery cuts and ore access are left out of the test.</summary>
    public bool IsNone => this with { ComprehensionAi = 0, ComprehensionOrganic = 0, ComprehensionSol = 0, OreAccess = int.MaxValue } == None;

    /// <summary>What a laser of this size comes to: the family rate plus the size's own skill bonus, where it has been trained. XL and XXL fall back to the L skill when their own is untrained.</summary>
    public double MiningRateFor(ModuleSize size) => size switch
    {
        ModuleSize.S => SmallMiningRate != 1 ? MiningRate + (SmallMiningRate - 1) : MiningRate,
        ModuleSize.M => MediumMiningRate != 1 ? MiningRate + (MediumMiningRate - 1) : MiningRate,
        ModuleSize.L => LargeMiningRate != 1 ? MiningRate + (LargeMiningRate - 1) : MiningRate,
        ModuleSize.XL => XLMiningRate != 1 ? MiningRate + (XLMiningRate - 1) : LargeMiningRate != 1 ? MiningRate + (LargeMiningRate - 1) : MiningRate,
        _ => XXLMiningRate != 1 ? MiningRate + (XXLMiningRate - 1) : LargeMiningRate != 1 ? MiningRate + (LargeMiningRate - 1) : MiningRate,
    };

    /// <summary>The bonus this ore earns from the ore family skills: the Tier-II lode rate for every Tier-II ore, plus the ore's own rate.</summary>
    public double FamilyBonus(OreType ore)
    {
        // The Tier-II lode rate is added on top of the ore's own rate, never instead of it. Ores
        // of any other tier get no part of it.
        var tier2Lode = Ores.Tier(ore) == 2 ? LodeRate : 0.0;
        // Multiplier-style rates, which default to 1.0, contribute their excess over 1. Rank-style
        // rates, which default to 0, are added as they stand. Silica Sand takes both the circuit
        // and ice bonuses, and Nitrogen Ice takes both the ice and volatile ones.
        return tier2Lode + ore switch
        {
            OreType.Iron or OreType.NickelIron or OreType.Bauxite or OreType.CarbonRock => StructureOreRate - 1,
            OreType.Copper => CircuitOreRate - 1,
            OreType.SilicaSand => CircuitOreRate - 1 + (IceRate - 1),
            OreType.WaterIce => IceRate - 1,
            OreType.NitrogenIce => IceRate - 1 + (VolatileOreRate - 1),
            OreType.Sulphur => VolatileOreRate - 1,
            OreType.PhosphateRock => PhosphateRate - 1,
            OreType.Titanium or OreType.Tungsten => M1StructureRate,
            OreType.Cobalt => CobaltRate,
            OreType.Uranium => UraniumRate,
            OreType.LithiumSalt => LithiumRate,
            OreType.RareEarth => RareEarthRate,
            OreType.SingingQuartz => QuartzRate,
            OreType.EmberSalt => EmberRate,
            OreType.ShiverRock => ShiverRate,
            OreType.Iridium => IridiumRate,
            OreType.Platinum => PlatinumRate,
            _ => 0.0,
        };
    }

    /// <summary>A laser, told which ore it is: the size's rate plus the ore's family bonus, held within MiningCap. An ore that earns no bonus comes out at the size's rate unchanged.</summary>
    public double MiningRateFor(ModuleSize size, OreType ore)
    {
        // This already includes the XL/XXL fallback to the L skill.
        var rate = MiningRateFor(size);
        var family = FamilyBonus(ore);
        // A zero or negative family bonus returns the size rate as it is, so the cap never trims a
        // laser on an ore that earns no bonus.
        if (family <= 0)
            return rate;
        // Headroom is MiningCap minus what the size rate already lifts above 1, and the family
        // bonus may fill only that. With rate 1.2, family 0.3 and cap 0.25, only 0.05 is added,
        // giving 1.25. A rate already past the cap gains nothing but is never cut. With the
        // default infinite cap, the whole family bonus is added.
        return rate + Math.Max(0, Math.Min(family, MiningCap - (rate - 1)));
    }

    /// <summary>Applies the shield and armour skills to a ship's defence stats.</summary>
    public DefenseStats Apply(DefenseStats stats)
    {
        // When every defence skill is neutral, the stats come back untouched, including any
        // existing ShieldDelayCut.
        if (ShieldRegen == 1 && ShieldCapacity == 1 && Armour == 1 && ShieldDelay == 1)
            return stats;
        // Regen is scaled by capacity as well as by ShieldRegen. Capacity 1.1 with regen 1.2 gives
        // 1.32 times the recharge rate.
        var max = stats.ShieldMax * ShieldCapacity;
        // A non-neutral ShieldDelay replaces the stat's own delay cut rather than adding to it. A
        // factor of 0.8 gives a cut of round(90 × 0.2) = 18.
        return stats with
        {
            ShieldMax = max,
            ShieldRegenPerSecond = stats.ShieldRegenPerSecond * ShieldCapacity * ShieldRegen,
            ArmourMax = stats.ArmourMax * Armour,
            ShieldDelayCut = ShieldDelay == 1 ? stats.ShieldDelayCut : (int)Math.Round(90 * (1 - ShieldDelay), MidpointRounding.AwayFromZero),
        };
    }
}
