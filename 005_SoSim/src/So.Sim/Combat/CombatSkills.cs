/*
 * Folds a skill set into one flat record of combat numbers: multipliers, additive bonuses, raw
 * ranks, flags and tick counts. From reads each skill's live rank through LiveRank and summed stat
 * values through Stat, then maps them through fixed rank thresholds into the init-only properties.
 * The property defaults are the untrained baseline, and From hands back the shared None instance
 * when its result equals that baseline. The size-keyed helpers pick the per-size field for a
 * module, and the two family checks classify a module by the family that OriginModules.FamilyOf
 * reports for its root id.
 */
using So.Sim;
using So.Sim.Fitting;
using So.Sim.Skills;

namespace So.Sim.Combat;

/// <summary>
/// The trained view of the combat branch: the weapon skills folded from the one rank per skill
/// into the numbers the tick and the fit read. CombatSkills.None when no set is in play, so
/// every number here is the neutral constant.
/// </summary>
public sealed record CombatSkills
{
    /// <summary>
    /// These ids are the keys passed to LiveRank in From. A few skills are read there by literal
    /// string instead of through a constant.
    /// </summary>
    public const string RocketsId = "weapons.rockets";
    public const string RocketBarragesId = "weapons.rocket_barrages";
    public const string GuidedId = "weapons.guided";
    public const string MissileGuidanceId = "weapons.missile_guidance";
    public const string HeavyMissilesId = "weapons.heavy_missiles";
    public const string MissileSalvosId = "weapons.missile_salvos";
    public const string CountermeasuresId = "weapons.countermeasures";
    public const string PointDefenceId = "weapons.point_defence";
    public const string AreaDefenceId = "weapons.area_defence";
    /// <summary>
    /// Not every key is under the weapons prefix; interdiction and dampening come from survey, and
    /// drive hardening and manual override from flight.
    /// </summary>
    public const string InterdictionId = "survey.interdiction";
    public const string DriveDampeningId = "survey.drive_dampening";
    public const string DriveHardeningId = "flight.drive_hardening";
    public const string EmpId = "weapons.emp";
    public const string HeavyEmpId = "weapons.heavy_emp";
    public const string EmpHardeningId = "weapons.emp_hardening";
    public const string ManualOverrideId = "flight.manual_override";
    public const string PulseLasersId = "weapons.pulse_lasers";
    public const string MassDriverTechniqueId = "weapons.mass_driver_technique";
    public const string FixedMountsId = "weapons.fixed_mounts";
    public const string TurretHandlingId = "weapons.turret_handling";
    public const string DogfightingId = "weapons.dogfighting";
    public const string HeavyShieldingId = "weapons.heavy_shielding";
    public const string CapitalShieldingId = "weapons.capital_shielding";
    public const string MediumArmourId = "weapons.medium_armour";
    public const string HeavyArmourId = "weapons.heavy_armour";
    public const string CapitalArmourId = "weapons.capital_armour";
    public const string LayerHardeningId = "weapons.layer_hardening";
    public const string ForeignDefencesId = "weapons.foreign_defences";
    public const string BoardingClampsId = "weapons.boarding_clamps";
    public const string DisablingFireId = "weapons.disabling_fire";
    public const string ArmourEngineeringId = "weapons.armour_engineering";
    public const string PdGridId = "weapons.pd_grid";
    public const string SmallProjectileId = "weapons.small_projectile";
    public const string MediumProjectileId = "weapons.medium_projectile";
    public const string LargeProjectileId = "weapons.large_projectile";
    public const string CapitalProjectileId = "weapons.capital_projectile";
    public const string DefensiveId = "weapons.defensive";
    public const string MediumEnergyId = "weapons.medium_energy";
    public const string LargeEnergyId = "weapons.large_energy";
    public const string CapitalEnergyId = "weapons.capital_energy";
    public const string ShardCannonsId = "weapons.shard_cannons";
    public const string HeavyGunneryId = "weapons.heavy_gunnery";
    /// <summary>
    /// Each default is the value From produces when every rank is zero and every Stat returns 0.
    /// Multipliers sit at 1, additive bonuses at 0, and flags at false, so a record built from an
    /// untrained set equals None.
    /// </summary>
    public double RocketCooldown { get; init; } = 1d;
    public double RocketVsArmour { get; init; } = 0d;
    public double RocketSpeed { get; init; } = 1d;
    public double RocketReach { get; init; } = 1d;
    public double MissileCooldown { get; init; } = 1d;
    public double MissileReach { get; init; } = 1d;
    /// <summary>
    /// A whole count rather than a multiplier; From rounds the stat and never lets it drop below 1.
    /// </summary>
    public int MissileLocks { get; init; } = 1;
    public double LockTime { get; init; } = 1d;
    public bool Reacquire { get; init; } = false;
    /// <summary>
    /// An absolute bonus set to 9 from pulse rank 1, so its neutral value is 0 and not 1.
    /// </summary>
    public double PulseHalfArc { get; init; } = 0d;
    public double PulseSpeed { get; init; } = 1d;
    public double SlugVsArmour { get; init; } = 0d;
    public double SlugSpeed { get; init; } = 1d;
    public double SlugVsShield { get; init; } = 0d;
    public double ShardReach { get; init; } = 1d;
    public double ShardFalloff { get; init; } = 1d;
    public double FixedSpeed { get; init; } = 1d;
    public double FixedCooldown { get; init; } = 1d;
    public double HeavyCooldown { get; init; } = 1d;
    public double EnergyTrackingM { get; init; } = 1d;
    public double EnergyTrackingL { get; init; } = 1d;
    public double EnergyTrackingXL { get; init; } = 1d;
    public double EnergyTrackingXXL { get; init; } = 1d;
    public double EnergyRangeM { get; init; } = 1d;
    public double EnergyRangeL { get; init; } = 1d;
    public double EnergyRangeXL { get; init; } = 1d;
    public double ProjSpeedS { get; init; } = 1d;
    public double ProjSpeedM { get; init; } = 1d;
    public double ProjSpeedL { get; init; } = 1d;
    public double ProjSpeedXL { get; init; } = 1d;
    /// <summary>
    /// These hold raw ranks, not multipliers; Projectile turns them into speed-independent
    /// multipliers only when asked for a size.
    /// </summary>
    public int ProjRankS { get; init; } = 0;
    public int ProjRankM { get; init; } = 0;
    public int ProjRankL { get; init; } = 0;
    public int ProjRankXL { get; init; } = 0;
    public double TurretTurn { get; init; } = 1d;
    public double TurretArcDegrees { get; init; } = 0d;
    public double DogfightTracking { get; init; } = 0d;
    public double EmpStrength { get; init; } = 1d;
    public double EmpStrengthHeavy { get; init; } = 1d;
    public double EmpReach { get; init; } = 1d;
    /// <summary>
    /// Zero when neither EMP skill reaches rank 3. Heavy EMP rank 3 takes precedence and gives 450,
    /// otherwise EMP rank 3 gives 510.
    /// </summary>
    public int EmpRechargeTicks { get; init; } = 0;
    /// <summary>
    /// A baseline of 0.4 rather than 1; manual override raises it to 0.50 at rank 1 and 0.55 at
    /// rank 2 or above.
    /// </summary>
    public double EmpThrust { get; init; } = 0.4d;
    public bool EmpJumpResume { get; init; } = false;
    public double EmpProtectionBonus { get; init; } = 0d;
    /// <summary>
    /// Counted in ticks: 45 times the simulation tick rate, or 55 times it once EMP hardening
    /// reaches rank 3.
    /// </summary>
    public int EmpImmunityTicks { get; init; } = 45 * SimConstants.SimulationTickHz;
    public int InterdictionRank { get; init; } = 0;
    public double DampenerReach { get; init; } = 1d;
    public double DampenerResist { get; init; } = 0d;
    /// <summary>
    /// Neutral at 1; when the pd_intercepts stat is positive From halves it, so a stat of 3 gives
    /// 1.5.
    /// </summary>
    public double PdIntercepts { get; init; } = 1d;
    public double PdReach { get; init; } = 1d;
    public double PdDroneDps { get; init; } = 1d;
    public bool PdGuardsFriends { get; init; } = false;
    public double WeaponCooldown { get; init; } = 1d;
    /// <summary>
    /// Zero means no decoy interval at all; countermeasures rank 1 sets it to 105 ticks.
    /// </summary>
    public int DecoyIntervalTicks { get; init; } = 0;
    public double DecoyReach { get; init; } = 1d;
    public int DecoyPerShot { get; init; } = 0;
    public double ShieldRegenL { get; init; } = 1d;
    public double ShieldCapacityL { get; init; } = 1d;
    public double ShieldRegenXL { get; init; } = 1d;
    public double ArmourM { get; init; } = 1d;
    public double ArmourL { get; init; } = 1d;
    public double ArmourXL { get; init; } = 1d;
    public double BracingM { get; init; } = 1d;
    public double BracingL { get; init; } = 1d;
    public double BracingXL { get; init; } = 1d;
    public double PlateMassM { get; init; } = 1d;
    public double PlateMassL { get; init; } = 1d;
    public double PlateMassXL { get; init; } = 1d;
    /// <summary>
    /// Kept as the raw rank, like InterdictionRank and PowerManagement, for readers to interpret.
    /// </summary>
    public int LayerHardening { get; init; } = 0;
    public double RegrowthRate { get; init; } = 1d;
    /// <summary>
    /// A tick count, 15 times the tick rate once foreign defences reach rank 2, otherwise 0.
    /// </summary>
    public int RegrowthDelayCut { get; init; } = 0;
    public double LatticeRepair { get; init; } = 0d;
    public double TorpedoLock { get; init; } = 1d;
    public double RepairRate { get; init; } = 1d;
    public double SecondBeamShare { get; init; } = 0d;
    public double RepairScrapFactor { get; init; } = 1d;
    public double MenderSpeed { get; init; } = 1d;
    public bool MenderHull { get; init; } = false;
    /// <summary>
    /// Point awards from boarding clamps: 2 at rank 1, plus 1 capture point at rank 2 and 5 money
    /// points at rank 3.
    /// </summary>
    public int ClampPoints { get; init; } = 0;
    public int ClampCapturePoints { get; init; } = 0;
    public int ClampMoneyPoints { get; init; } = 0;
    public bool HoldAtDisable { get; init; } = false;
    public int PowerManagement { get; init; } = 0;
    public int DisableExtraTicks { get; init; } = 0;
    public int ProjectileRank { get; init; } = 0;
    public double AmmoMass { get; init; } = 0d;
    public double DecoyCut { get; init; } = 0d;
    /// <summary>
    /// Builds a fresh record from a skill set by setting every property in one object initializer.
    /// Most fields compare a live rank against fixed thresholds; the rest add 1 to a stat, so a
    /// stat of 0.10 becomes a 1.10 multiplier.
    /// </summary>
    public static CombatSkills From(SkillSet s)
    {
        // Ranks that feed more than one field are read once into locals; ranks used only once are
        // read inline in the initializer.
        int rockets = s.LiveRank(RocketsId), barrages = s.LiveRank(RocketBarragesId), guidance = s.LiveRank(MissileGuidanceId), heavyRank = s.LiveRank(HeavyMissilesId);
        int emp = s.LiveRank(EmpId), heavyEmp = s.LiveRank(HeavyEmpId), empHard = s.LiveRank(EmpHardeningId), manual = s.LiveRank(ManualOverrideId);
        int pd = s.LiveRank(PointDefenceId), area = s.LiveRank(AreaDefenceId), cm = s.LiveRank(CountermeasuresId);
        int pulse = s.LiveRank(PulseLasersId), massDriver = s.LiveRank(MassDriverTechniqueId), shard = s.LiveRank(ShardCannonsId);
        int turrets = s.LiveRank(FixedMountsId), turretRank = s.LiveRank(TurretHandlingId);
        int shieldM = s.LiveRank(HeavyShieldingId), shieldL = s.LiveRank(CapitalShieldingId);
        int armourM = s.LiveRank(MediumArmourId), armourL = s.LiveRank(HeavyArmourId), armourXL = s.LiveRank(CapitalArmourId), foreign = s.LiveRank(ForeignDefencesId);
        int clampRank = s.LiveRank(BoardingClampsId), disabling = s.LiveRank(DisablingFireId);
        // Read once because the initializer both tests it for a positive value and divides it.
        double pdIntercepts = s.Stat("pd_intercepts");
        // Some fractions encode range ratios. Rockets rank 3 gives 10/9, about 1.111; shard rank 2
        // gives 130/120, about 1.083; point defence rank 3 gives 7/6, about 1.167. Several stats
        // are clamped at zero with Math.Max so a negative sum can never push a multiplier below 1:
        // slug vs armour, turret turn, heavy EMP strength, regrowth, lattice repair and repair
        // rate. The drive hardening switch gives 0.15, 0.25 and 0.35 for ranks 1, 2 and 3 or
        // higher. Decoy cut steps from 0.05 to 0.10 with guidance rank.
        var skills = new CombatSkills
        {
            RocketCooldown = 1 + s.Stat("rocket_interval"),
            RocketVsArmour = barrages >= 2 ? 0.10 : 0,
            RocketSpeed = rockets >= 1 ? 1.10 : 1,
            RocketReach = rockets >= 3 ? 10d / 9d : 1,
            MissileCooldown = (1 + s.Stat("missile_interval")) * (heavyRank >= 3 ? 0.95 : 1),
            MissileReach = heavyRank >= 2 ? 1.10 : 1,
            MissileLocks = System.Math.Max(1, (int)System.Math.Round(s.Stat("missile_locks"))),
            LockTime = 1 + s.Stat("lock_time"),
            Reacquire = guidance >= 3,
            PulseHalfArc = pulse >= 1 ? 9 : 0,
            PulseSpeed = pulse >= 2 ? 1.10 : 1,
            SlugVsArmour = System.Math.Max(0.0, s.Stat("slug_vs_armour")),
            SlugSpeed = 1 + s.Stat("slug_speed"),
            SlugVsShield = massDriver >= 3 ? 0.05 : 0,
            ShardReach = shard >= 2 ? 130.0 / 120d : 1,
            ShardFalloff = shard >= 3 ? 1.10 : 1,
            FixedSpeed = turrets >= 1 ? 1.05 : 1,
            FixedCooldown = 1 + s.Stat("fixed_cooldown"),
            HeavyCooldown = 1 + s.Stat("heavy_cooldown"),
            EnergyTrackingM = 1 + s.Stat("tracking_energy_m"),
            EnergyTrackingL = 1 + s.Stat("tracking_energy_l"),
            EnergyTrackingXL = 1 + s.Stat("tracking_energy_xl"),
            EnergyTrackingXXL = 1 + s.Stat("tracking_energy_xxl"),
            EnergyRangeM = 1 + s.Stat("range_energy_m"),
            EnergyRangeL = 1 + s.Stat("range_energy_l"),
            EnergyRangeXL = s.LiveRank(CapitalEnergyId) >= 2 ? 1.05 : 1,
            ProjSpeedS = 1 + s.Stat("slug_speed_s"),
            ProjSpeedM = 1 + s.Stat("slug_speed_m"),
            ProjSpeedL = 1 + s.Stat("slug_speed_l"),
            ProjSpeedXL = 1 + s.Stat("slug_speed_xl"),
            ProjRankS = s.LiveRank(SmallProjectileId),
            ProjRankM = s.LiveRank(MediumProjectileId),
            ProjRankL = s.LiveRank(LargeProjectileId),
            ProjRankXL = s.LiveRank(CapitalProjectileId),
            TurretTurn = 1 + System.Math.Max(0.0, s.Stat("turret_turn")),
            TurretArcDegrees = turretRank >= 2 ? 5 : 0,
            DogfightTracking = s.Stat("tracking_vs_sc1"),
            EmpStrength = emp >= 2 ? 1.05 : 1,
            EmpStrengthHeavy = 1 + System.Math.Max(0.0, s.Stat("emp_strength_heavy")),
            EmpReach = heavyEmp >= 2 ? 1.125 : 1,
            EmpRechargeTicks = heavyEmp >= 3 ? 450 : emp >= 3 ? 510 : 0,
            EmpThrust = manual >= 2 ? 0.55 : manual >= 1 ? 0.50 : 0.40,
            EmpJumpResume = manual >= 3,
            EmpProtectionBonus = empHard >= 2 ? 20 : empHard >= 1 ? 10 : 0,
            EmpImmunityTicks = (empHard >= 3 ? 55 : 45) * SimConstants.SimulationTickHz,
            InterdictionRank = s.LiveRank(InterdictionId),
            DampenerReach = s.LiveRank(DriveDampeningId) >= 3 ? 1.08 : s.LiveRank(DriveDampeningId) >= 2 ? 1.05 : 1,
            DampenerResist = s.LiveRank(DriveHardeningId) switch { >= 3 => 0.35, 2 => 0.25, 1 => 0.15, _ => 0 },
            PdIntercepts = pdIntercepts > 0 ? pdIntercepts / 2.0 : 1,
            PdReach = pd >= 3 ? 7d / 6d : 1,
            PdDroneDps = area >= 2 ? 1.25 : 1,
            PdGuardsFriends = area >= 1 || s.LiveRank(PdGridId) >= 3,
            WeaponCooldown = 1 + s.Stat("weapon_cooldown"),
            DecoyIntervalTicks = cm >= 1 ? 105 : 0,
            DecoyReach = cm >= 2 ? 1.10 : 1,
            DecoyPerShot = cm >= 3 ? 2 : 0,
            ShieldRegenL = shieldM >= 2 ? 1.03 : 1,
            ShieldCapacityL = shieldM >= 3 ? 1.03 : 1,
            ShieldRegenXL = shieldL >= 2 ? 1.03 : 1,
            ArmourM = 1 + s.Stat("armour_m"),
            ArmourL = 1 + s.Stat("armour_l"),
            ArmourXL = 1 + s.Stat("armour_xl"),
            BracingM = armourM >= 1 ? 1.03 : 1,
            BracingL = armourL >= 1 ? 1.03 : 1,
            BracingXL = armourXL >= 1 ? 1.03 : 1,
            PlateMassM = armourM >= 2 ? 0.95 : 1,
            PlateMassL = armourL >= 2 ? 0.95 : 1,
            PlateMassXL = armourXL >= 2 ? 0.95 : 1,
            LayerHardening = s.LiveRank(LayerHardeningId),
            RegrowthRate = 1 + System.Math.Max(0.0, s.Stat("regrowth_rate")),
            RegrowthDelayCut = foreign >= 2 ? 15 * SimConstants.SimulationTickHz : 0,
            LatticeRepair = System.Math.Max(0.0, s.Stat("lattice_repair")),
            TorpedoLock = s.LiveRank("weapons.torpedoes") >= 2 ? 0.90 : 1,
            RepairRate = 1 + System.Math.Max(0.0, s.Stat("repair_rate")),
            SecondBeamShare = s.LiveRank("leadership.fleet_logistics") >= 3 ? 0.60 : 0,
            RepairScrapFactor = s.LiveRank("leadership.fleet_logistics") >= 5 ? 0.90 : 1,
            MenderSpeed = s.LiveRank("manufacturing.field_repairs") >= 2 ? 1.5 : 1,
            MenderHull = s.LiveRank("manufacturing.field_repairs") >= 3,
            ClampPoints = clampRank >= 1 ? 2 : 0,
            ClampCapturePoints = clampRank >= 2 ? 1 : 0,
            ClampMoneyPoints = clampRank >= 3 ? 5 : 0,
            HoldAtDisable = disabling >= 1,
            PowerManagement = s.LiveRank("weapons.power_management"),
            DisableExtraTicks = disabling >= 3 ? 15 * SimConstants.SimulationTickHz : 0,
            ProjectileRank = s.LiveRank("weapons.projectile"),
            AmmoMass = s.Stat("ammo_mass"),
            DecoyCut = guidance >= 2 ? 0.10 : guidance >= 1 ? 0.05 : 0,
        };
        // Records compare by value, so an untrained set yields an equal record; returning the
        // shared None instance instead lets it share that one reference.
        return skills == None ? None : skills;
    }

    /// <summary>
    /// All-default instance: every multiplier 1, every bonus and rank 0, every flag false, plus the
    /// EMP thrust and immunity baselines.
    /// </summary>
    public static CombatSkills None { get; } = new();
    /// <summary>
    /// Only the first element of the tuple returned by FamilyOf is compared; the root id, not the
    /// module's own id, decides the family.
    /// </summary>
    public static bool MassDriverFamily(ModuleDef m) => OriginModules.FamilyOf(m.RootId).Item1 == "mass_driver";
    public static bool ShardCannonFamily(ModuleDef m) => OriginModules.FamilyOf(m.RootId).Item1 == "shard_cannon";
    /// <summary>
    /// Sizes M through XXL each have a field; S and any other size get the neutral 1.
    /// </summary>
    public double EnergyTracking(ModuleSize size) => size switch { ModuleSize.M => EnergyTrackingM, ModuleSize.L => EnergyTrackingL, ModuleSize.XL => EnergyTrackingXL, ModuleSize.XXL => EnergyTrackingXXL, _ => 1 };
    /// <summary>
    /// Returns the size's speed multiplier, then a second multiplier of 1.05 from rank 2, then a
    /// reload multiplier of 0.95 from rank 3. The middle element is a multiplier, not the rank.
    /// </summary>
    public (double speed, double rank, double reload) Projectile(ModuleSize size)
    {
        (double speed, int rank) = size switch { ModuleSize.S => (ProjSpeedS, ProjRankS), ModuleSize.M => (ProjSpeedM, ProjRankM), ModuleSize.L => (ProjSpeedL, ProjRankL), _ => (ProjSpeedXL, ProjRankXL) };
        // Example: a size with speed 1.10 and rank 3 gives (1.10, 1.05, 0.95); rank 1 gives (1.10,
        // 1, 1). Any size other than S, M or L, including XXL, reads the XL fields.
        return (speed, rank >= 2 ? 1.05 : 1, rank >= 3 ? 0.95 : 1);
    }
    /// <summary>
    /// The relational pattern relies on enum ordering, so XL and every size above it share
    /// EnergyRangeXL. S and anything below M get 1.
    /// </summary>
    public double EnergyRange(ModuleSize size) => size switch { ModuleSize.M => EnergyRangeM, ModuleSize.L => EnergyRangeL, >= ModuleSize.XL => EnergyRangeXL, _ => 1 };
}
