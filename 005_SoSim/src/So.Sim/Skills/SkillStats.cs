using So.Sim.Fitting;

namespace So.Sim.Skills;

/* One engine, one name table: the catalog's stat REFERENCE (SkillCatalog.Default —
   skills.json) is how every consumer reaches these constants. The per-world
   calibration files (data/worlds/<id>/skill*.json — hatches, ranges, slopes) stay
   their own catalog parts; the REFERENCE the engine reads them into is the catalog
   now, not inline here. No new format unless two different worlds want the same knob
   to bend differently. */

/// <summary>
/// The levers a skill actually moves, named in one place: here the reference
/// catalog is read, and everything else reaches the skills through these
/// constants.
/// </summary>
public static class SkillStats
{
    // --- The reference, read from the catalog -----------------------------
    /// <summary>scanBuilt's effect, by the tag (mapped rank — the name word).</summary>
    public static IReadOnlySet<string> BuiltByRank => SkillCatalog.Default.BuiltByRank;
    /// <summary>
    /// Both sets are read from SkillCatalog.Default on each access, so they follow whichever
    /// catalog is the default at that moment.
    /// </summary>
    public static IReadOnlySet<string> Wired => SkillCatalog.Default.Wired;

    /// <summary>
    /// Consumers look levers up by these string values, not by the field names. A field can be
    /// renamed freely, but changing a value points every consumer at a different catalog entry.
    /// </summary>
    public const string MiningRate = "mining_rate";                // ore/s per turret
    /// <summary>
    /// This is a separate key from mining_rate, so the broad gun and the turret rank independently.
    /// </summary>
    public const string SmallMiningRate = "small_mining_rate";     // ore/s per gun — the broad rung (entry-2 dev loop, H4.3f)
    // The deep-unit rung (O4.3a): Micro is the section's distinctive mineral, not a one-skill metal.
    public const string StructureOreRate = "mining_rate_m0_structure";
    public const string CircuitOreRate = "mining_rate_m0_circuit";
    public const string IceRate = "mining_rate_ice";
    /// <summary>
    /// Refining is split across two keys: r0 covers ore to ingot, and r1r2 covers the rest of what
    /// the forge makes.
    /// </summary>
    public const string RefineYield = "refine_yield_r0";           // ore → ingot
    public const string RefineYieldR1R2 = "refine_yield_r1r2";     // the forge's remaining recipes
    public const string TurretTracking = "turret_tracking";
    public const string BeamDraw = "beam_draw";
    public const string ShieldRegen = "shield_regen";
    public const string EnergyTrackingS = "tracking_energy_s";     // foundry house (s tier)
    public const string EnergyRangeS = "range_energy_s";
    // One keyword for the two energy skills that back BLUNT, H1f.24: the Scans rows and
    // the Sandbox cells all carry it (the old "family:energy_blunting" spelling lived in
    // a Python helper that did not survive the engine).
    public const string BeamVsShield = "beam_vs_shield";           // hardness vs shields
    /// <summary>
    /// Shields and armour are separate keys, so a culture can be hard against one and not the
    /// other.
    /// </summary>
    public const string BeamVsArmour = "beam_vs_armour";           // hardness vs armour (the shared heat word)
    public const string ShieldCapacity = "shield_capacity";
    public const string ShieldDelay = "shield_delay";
    public const string Armour = "armour";
    public const string ThrustS = "thrust_s";                      // foundry house (s tier)
    public const string ThrustL = "thrust_l";
    public const string JumpFuel = "jump_fuel";
    public const string JumpCharge = "jump_charge";
    public const string Detection = "detection_range";
    public const string ScanSpeed = "scan_speed";
    public const string PickupRadius = "pickup_radius";
    /// <summary>
    /// The generic build time stands beside the per-house ones below, and which one applies to a
    /// given build is up to the consumer.
    /// </summary>
    public const string BuildTime = "build_time";                  // everything / generic build skills
    public const string BuildTimeWeapons = "build_time_weapons";   // turrets + weapon mods (arsenal)
    public const string BuildTimeMiningTools = "build_time_mining_tools"; // strippers + refiners (mining house)
    public const string BuildTimeEngines = "build_time_engines";   // thrusters + motive mods (foundry)
    public const string BuildTimeSensors = "build_time_sensors";   // raders + comms + detection/sensor mods (observatory)
    public const string BuildTimeCargo = "build_time_cargo";       // crates
    public const string BuildTimeUtility = "build_time_utility";   // boosters + cradles + scoop (mining house)
    public const string EscortCount = "escort_count";              // escort_count (+1 per rank)
    public const string EscortHullTier = "escort_hull_tier";       // escort_hull_tier (milestone: +T1 at 3)
    public const string RemoteRange = "remote_range_jumps";
    public const string WorkersMiner = "workers_miner";
    public const string WorkersHauler = "workers_hauler";
    public const string WorkersScout = "workers_scout";
    public const string UsableCargo = "usable_cargo";              // control
    public const string PlatformsPerHolding = "platforms_per_holding"; // control
    /// <summary>
    /// The capture odds come as four keys. The organic, AI and capital ones sit beside the
    /// mean-defence one rather than replacing it.
    /// </summary>
    public const string CaptureOdds = "capture_odds";              // control (mean-defence rung — kept)
    public const string CaptureOddsOrganic = "capture_odds_organic"; // control (per-vessel forms, O10.6 — W10.10)
    public const string CaptureOddsAi = "capture_odds_ai";
    public const string CaptureOddsCapital = "capture_odds_capital";

    // --- Mining house: the M band, the fracture nodes, sub-industries, satellite scale, reach ---
    public const string MediumMiningRate = "mining_rate_m";        // ore/s per M gun (H1k — the medium gun)
    /// <summary>
    /// The M and L gun rates each have their own key, separate from the per-turret mining_rate.
    /// </summary>
    public const string LargeMiningRate = "mining_rate_l";         // ore/s per L gun
    public const string MPlusMiningRate = "mining_rate_m_plus";    // H4.3 atomizer: +10%/rank above the 30% shift gate (the meso pool becomes workable)
    public const string VolatileOreRate = "mining_rate_volatile_m0"; // the volatile fractions the reactor reaction wants (O1.1)
    public const string PhosphateRate = "mining_rate_phosphate";   // H6.17 — the refinery share phosphate is won from
    public const string MiningDronesOut = "mining_drones_out";     // per vessel, declared count
    public const string DroneRate = "drone_rate";                  // ore/s per light drone (imperial core uplift)
    public const string MediumDronesOut = "medium_drones_out";     // per moon/ship (H1g)
    public const string HeavyDronesOut = "heavy_drones_out";       // per procurement ship (H1g)
    public const string SalvageDronesOut = "salvage_drones_out";   // per moon/ship (H1g)
    public const string ScoopRateS = "salvage_rate_s";             // salvage drone v1 — the one-tier salvage rate (ship S only)
    public const string CombineFailure = "combine_failure";        // scrap → refined grade (fraction destroyed)
    public const string WorkersSalvager = "workers_salvager";
    public const string ConvoyGuards = "convoy_guards";            // T1 hulls on the home convoy
    public const string LongJumpCharge = "long_jump_charge";       // −% of the R0 relay's charge
    public const string ResearchComplexity = "research_complexity"; // −% of project complexity
    public const string LabRunningCost = "lab_running_cost";        // −% of each project's parts/h (arsenal house)
    public const string CombatDronesOut = "combat_drones_out";     // per interceptor bay (H1e — one slot)
    public const string InterceptorsOut = "interceptors_out";      // Hangar XL lever (H4.69): craft out at once +1/2/3 across three cards
    public const string Squadrons = "squadrons";
    public const string SquadronSize = "squadron_size";
    public const string InterceptorEndurance = "interceptor_endurance";
    public const string InterceptorLeash = "interceptor_leash";    // interceptor recall range, to 20,000 km (T11.2, H1h)
    public const string DroneLeash = "drone_leash_km";             // mining drone recall range, to 1,000 km (T11.2, H1h)
    public const string PerishRate = "perish_rate";                // rot % per day (cold hold)
    public const string MarketOrders = "market_orders";            // обменник orders the bourse underwrites
    public const string SupplyOrders = "supply_orders";            // the defence bourse's orders, О11 step 4
    public const string UnderGradeRate = "under_grade_rate";       // °C of the under_grade band a refinery replaces per rank (H0g)
    public const string RemoteListings = "remote_listings";        // inter-settlement exchange (H1c): listings consignable outside this system, << bazaars
    public const string MiningHeatRate = "mining_heat_rate";       // the cap_heat rungs (H1d, O9 step 1)
    public const string M1StructureRate = "mining_rate_m1_structure"; // the M1 metal rung of the structure line (O9 step 2)
    public const string CrystalFracture = "crystal_fracture";      // −% of the crystal genie's fracture surcharge, per rank (1H.19 H4.2b)
    // The H1.10 structure-line food layers (the M-tier samples behind the strip-mining
    // mini-game): the rare rocks, and the three off-planet ices.
    public const string RareEarthRate = "mining_rate_rare_earth";
    public const string QuartzRate = "mining_rate_quartz";
    public const string UraniumRate = "mining_rate_uranium";
    public const string LithiumRate = "mining_rate_lithium";
    public const string EmberRate = "mining_rate_ember";
    public const string ShiverRate = "mining_rate_shiver";
    public const string ScoopRateM = "salvage_rate_m";             // M salvage scoop
    public const string BayLaunchInterval = "bay_launch_interval"; // 3 → 2 turn-ends (H1k)
    public const string MediumDraw = "mining_draw_m";              // capacitor pressure, M stripper
    /// <summary>
    /// The M reach follows the L reach: with an L reach of 10 km, the M stripper reaches 8.5 km.
    /// </summary>
    public const string MediumReach = "mining_reach_m";            // km, M stripper (0.85 × L)
    public const string LargeDraw = "mining_draw_l";
    public const string LodeRate = "mining_rate_lode";             // ore/s per stripper (2028-06-08 lode model)
    public const string IridiumRate = "mining_rate_iridium";       // platinum companion uplift
    public const string PlatinumRate = "mining_rate_platinum";     // coupled platinum uplift
    /// <summary>
    /// The field names say light, medium and heavy while the keys say t1, t3 and t4, and lookups
    /// match the keys.
    /// </summary>
    public const string WreckRateLight = "salvage_rate_wreck_t1";  // sub-skill wreck rates — T1 light wreck (the structure gate)
    public const string WreckRateMedium = "salvage_rate_wreck_t3"; // T3 medium wreck (the weapon gate, name-only, H4.3g)
    public const string WreckRateHeavy = "salvage_rate_wreck_t4";  // T4 heavy wreck (the ship gate)
    public const string MediumSalvageDronesOut = "salvage_drones_m_out"; // H4.68c: the M salvage scoop gets its count, nobody's default
    public const string SlingshotGain = "slingshot_gain";          // star rim assist scaling (legacy lever — the slingshot is the planet rim)
    public const string OreScoopRate = "ore_scoop_rate";           // per ScoopOre-K1 module (H7-scoop)
    /// <summary>
    /// These nine are also listed in TechLineStats below, so a value changed here changes there
    /// with it.
    /// </summary>
    public const string BuildTimeMachine = "build_time_machine";
    public const string LatticeRepair = "lattice_repair";
    public const string LocksMachine = "locks_machine";
    public const string ReverseWork = "reverse_work";
    public const string WorkersForked = "workers_forked";
    public const string BayLaunchGrown = "bay_launch_grown";
    public const string SporeSense = "spore_sense";
    public const string RefineYieldGrown = "refine_yield_grown";
    public const string CrewXpGrown = "crew_xp_grown";

    // Milestones and knobs read by lab/market with no name-gate: paired with
    // the catalog so a naming slip anywhere fails a test, not a culture; no
    // World yet drives them — see each consumer.
    public static readonly string[] TechLineStats =
    [
        BuildTimeMachine, LatticeRepair, LocksMachine, ReverseWork, WorkersForked,
        BayLaunchGrown, SporeSense, RefineYieldGrown, CrewXpGrown
    ];

    // The surface line before planetary's table was written (O4.2b): the lever
    // names are the call this tab makes, nothing more. rig_power is NOT here: power is a
    // site bound, not a skill, so no rank scales it.
    public static readonly string[] Planetary =
    [
        // --- colony owned per world (O4.2b) — appended to the COLONY row ---
        "claims_per_world",
        "rigs_per_world",
        "rig_output_crust_metal",
        "rig_output_uranium",
        "rig_output_evaporite",
        "rig_output_ice_moon",
        "rig_output_carbon",
        "rig_output_volcanic",
        "rig_output_regolith",
        "rig_uptime_lava_world",
        "rig_uptime_toxic_world",
        "rig_uptime_cryo",
        "rig_uptime_storm",
        "rig_upkeep",
        "rig_store",
        "rig_structure",
        "colony_parts_upkeep",
        "orbital_survey_detail",
    ];
}
