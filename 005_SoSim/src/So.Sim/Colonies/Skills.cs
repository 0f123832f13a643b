using So.Sim.Skills;

namespace So.Sim.Colonies;

/// <summary>
/// The Built skill web behind mining (doc 30 §1.9), sampled once per tick
/// into the immutable snapshot the simulation reads — deposit work then
/// grades off a fixed snapshot.
/// </summary>
public sealed record PlanetSkills
{
    /// <summary>
    /// Each trailing id is the key From reads for that field. A new field needs its own line in
    /// From and in Max, or it stays 0 in both the sampled snapshot and the Max preset.
    /// </summary>
    public int DepositMapping { get; init; }   // mining.planetary_deposits
    public int SurfaceClaims { get; init; }   // mining.surface_claims
    public int MachineMining { get; init; }   // mining.machine_mining
    public int RigOperation { get; init; }   // mining.rig_operation
    public int RigFabrication { get; init; }   // manufacturing.rig_fabrication
    public int CrustMetal { get; init; }   // mining.crust_metal_rigs
    public int Uranium { get; init; }   // mining.uranium_rigs
    public int Evaporite { get; init; }   // mining.evaporite_rigs
    public int IceCutters { get; init; }   // mining.ice_moon_cutters
    public int Carbon { get; init; }   // mining.carbon_rigs
    public int Volcanic { get; init; }   // mining.volcanic_rigs
    public int Regolith { get; init; }   // mining.regolith_rigs
    public int LavaOps { get; init; }   // mining.lava_world_ops
    public int ToxicOps { get; init; }   // mining.toxic_world_ops
    public int CryoOps { get; init; }   // mining.cryo_ops
    public int StormHardening { get; init; }   // mining.storm_hardening
    public int RigMaintenance { get; init; }   // mining.rig_maintenance
    public int SurfaceStorage { get; init; }   // mining.planetary_storage
    public int RigHardening { get; init; }   // mining.rig_hardening
    public int ColonyMining { get; init; }   // mining.colony_mining
    public int Terraforming { get; init; }   // manufacturing.terraforming
    public int ColonyEngineering { get; init; }   // manufacturing.colony_engineering
    public int ColonyFounding { get; init; }   // manufacturing.colony_founding
    /// <summary>
    /// The ranks above are read with Rank; the ones below are read with LiveRank.
    /// </summary>
    public int ColonyAdministration { get; init; }   // manufacturing.colony_administration
    // Live ranks: read through LiveRank rather than Rank.
    public int SeedStage { get; init; }   // manufacturing.seed_stage
    public int AtmosphereEngineering { get; init; }   // manufacturing.atmosphere_engineering
    public int BiosphereEngineering { get; init; }   // manufacturing.biosphere_engineering
    /// <summary>
    /// RigAutomation and DeepCrust are also read with LiveRank, through the id constants below
    /// rather than inline strings.
    /// </summary>
    public int RigAutomation { get; init; }   // mining.rig_automation
    public int DeepCrust { get; init; }   // mining.deep_crust

    /// <summary>Stable ids for the two deep-space rank reads below.</summary>
    public const string DeepCrustId = "mining.deep_crust";
    /// <summary>
    /// From reads these two ranks through these constants, so changing either string changes which
    /// skill feeds DeepCrust or RigAutomation.
    /// </summary>
    public const string RigAutomationId = "mining.rig_automation";

    /// <summary>Whether both claims are free; not read from the skill set.</summary>
    public bool BothFree { get; init; }

    /// <summary>Deep Crust's M1 share of the world — 15% at rank 0, 25% from
    /// rank I up.</summary>
    public double M1ShareOf => DeepCrust >= 1 ? 0.25 : 0.15;

    /// <summary>Deep Crust's nanobot need — from 20 to 15 at rank II
    /// (doc 30 §5.1).</summary>
    public int NanobotsNeeded => DeepCrust >= 2 ? 15 : 20;

    /// <summary>
    /// Every rank is 0 and BothFree is false. That gives no claims, no rig tier, a 0.15 M1 share, a
    /// need of 20 nanobots and no family bonus.
    /// </summary>
    public static PlanetSkills None { get; } = new();
    /// <summary>
    /// RigOperation and Terraforming top out at 5 here and every other rank at 3. RigOperation 5
    /// still grades as tier III, the same as from rank IV.
    /// </summary>
    public static PlanetSkills Max { get; } = new() {
        DepositMapping = 3, SurfaceClaims = 3, MachineMining = 3, RigOperation = 5,
        RigFabrication = 3, CrustMetal = 3, Uranium = 3, Evaporite = 3, IceCutters = 3,
        Carbon = 3, Volcanic = 3, Regolith = 3, LavaOps = 3, ToxicOps = 3, CryoOps = 3,
        StormHardening = 3, RigMaintenance = 3, SurfaceStorage = 3, RigHardening = 3,
        ColonyMining = 3, Terraforming = 5, ColonyEngineering = 3, ColonyFounding = 3,
        ColonyAdministration = 3, SeedStage = 3, AtmosphereEngineering = 3,
        BiosphereEngineering = 3, RigAutomation = 3, DeepCrust = 3,
    };

    /// <summary>Samples every rank out of a skill set.</summary>
    public static PlanetSkills From(SkillSet s) => new() {
        DepositMapping = s.Rank("mining.planetary_deposits"),
        SurfaceClaims = s.Rank("mining.surface_claims"),
        MachineMining = s.Rank("mining.machine_mining"),
        RigOperation = s.Rank("mining.rig_operation"),
        RigFabrication = s.Rank("manufacturing.rig_fabrication"),
        CrustMetal = s.Rank("mining.crust_metal_rigs"),
        Uranium = s.Rank("mining.uranium_rigs"),
        Evaporite = s.Rank("mining.evaporite_rigs"),
        IceCutters = s.Rank("mining.ice_moon_cutters"),
        Carbon = s.Rank("mining.carbon_rigs"),
        Volcanic = s.Rank("mining.volcanic_rigs"),
        Regolith = s.Rank("mining.regolith_rigs"),
        LavaOps = s.Rank("mining.lava_world_ops"),
        ToxicOps = s.Rank("mining.toxic_world_ops"),
        CryoOps = s.Rank("mining.cryo_ops"),
        StormHardening = s.Rank("mining.storm_hardening"),
        RigMaintenance = s.Rank("mining.rig_maintenance"),
        SurfaceStorage = s.Rank("mining.planetary_storage"),
        RigHardening = s.Rank("mining.rig_hardening"),
        ColonyMining = s.Rank("mining.colony_mining"),
        Terraforming = s.Rank("manufacturing.terraforming"),
        ColonyEngineering = s.Rank("manufacturing.colony_engineering"),
        ColonyFounding = s.Rank("manufacturing.colony_founding"),
        ColonyAdministration = s.Rank("manufacturing.colony_administration"),
        SeedStage = s.LiveRank("manufacturing.seed_stage"),
        AtmosphereEngineering = s.LiveRank("manufacturing.atmosphere_engineering"),
        BiosphereEngineering = s.LiveRank("manufacturing.biosphere_engineering"),
        DeepCrust = s.LiveRank(DeepCrustId),
        RigAutomation = s.LiveRank(RigAutomationId),
    };

    /// <summary>Surface claims per world: none at rank 0, then 2, 3 and 4.</summary>
    public int ClaimsPerWorld => SurfaceClaims <= 0 ? 0 : SurfaceClaims == 1 ? 2 : SurfaceClaims == 2 ? 3 : 4;

    /// <summary>Extractor slots from rig operation.</summary>
    public int RigsPerWorld => SkillCatalog.Default.CountAt("mining.rig_operation", "rigs_per_world", RigOperation);

    /// <summary>The best family extractor the rank crews (doc 30 §5.3):
    /// none at rank 0, T1 at rank I, T2 at ranks II–III, T3 from rank IV.</summary>
    public RigTier BestRig => RigOperation <= 0 ? RigTier.None : RigOperation == 1 ? RigTier.I : RigOperation <= 3 ? RigTier.II : RigTier.III;

    /// <summary>The top tier Rig Fabrication can build (doc 30 §5.4): one tier
    /// per rank, up to III.</summary>
    public RigTier BestBuild => (RigTier)Math.Clamp(RigFabrication, 0, 3);

    /// <summary>One family's raw rank — the membership cap and the per-family
    /// yield lanes share this.</summary>
    public int FamilyRank(DepositKind kind) => kind switch {
        DepositKind.CrustMetal => CrustMetal,
        DepositKind.Uranium => Uranium,
        DepositKind.Evaporite => Evaporite,
        DepositKind.Ice => IceCutters,
        DepositKind.Carbon => Carbon,
        DepositKind.Volcanic => Volcanic,
        _ => Regolith,
    };

    /// <summary>The per-family yield lane: II +5% to a family's tiers, III +10%
    /// (doc 30 §2.1 – §2.7).</summary>
    public double FamilyBonus(DepositKind kind)
    {
        // Any kind without its own arm in FamilyRank, Regolith included, falls to the Regolith
        // rank.
        var rank = FamilyRank(kind);
        // Ranks 0 and 1 add nothing, and any rank above 3 still adds only 0.10. For example, rank
        // 2 gives 0.05 and rank 4 gives 0.10.
        return rank >= 3 ? 0.10 : rank == 2 ? 0.05 : 0;
    }
}
