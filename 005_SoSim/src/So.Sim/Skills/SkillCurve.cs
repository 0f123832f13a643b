namespace So.Sim.Skills;

/// <summary>
/// The engine's SP curve definition (design 03 §12, §7.8). Per-activity minute values are
/// read here, never buried as constants in the award code (inv 1.9). This record is a sim
/// IMPLEMENTATION seam holding the engine's calibration — distinct from the per-skill gameplay
/// DATA which stays in the catalog (CatalogSkillGameplayData): this record holds what the
/// curve needs beyond a skill's row — per-activity base minutes, the mining reference rates
/// the mining clauses cite, and the skill axes the skill rows carry but we read here once
/// (CalculationBonusPerRank → RankGrowth, RatePerLevel → RateGrowth, KillBonusBase → KillShare).
///
/// The mining reference rates are the CANONICAL DERIVED INPUTS design 03 §12.1 derives from
/// the catalog once each mining skill's OreFamily / DepositDepthClass / PreferredProductYield
/// are populated (MineralCatalog, Casc-wiring — held). Until those fields ship the values are
/// DECLARED seed calibration (design 03 §13, assumption F8a) so the autonomous miner's SP has
/// a numeric home; the exactly-one-active assertion (inv 1.1/1.2) and the §12.4 SkillSettings
/// path keep both calibration sets live without introducing a LiveModel dependency into io=V.
/// </summary>
/// <param name="Base">SkillBaseSp — the skill card's starting points.</param>
/// <param name="DepthGrowth">The CalculationBonusBase growth axis (design 03 §12.1).</param>
/// <param name="RankGrowth">The CalculationBonusPerRank growth axis the curve reads directly.</param>
/// <param name="HighRankGrowth">Extra growth per halved level above HighRankFrom (design 03 §12.1).</param>
/// <param name="HighRankFrom">The rank the high-rank atan tail begins (HighRankSPBonusBase).</param>
/// <param name="RateBase">RateBase(1) = RateBase + RateGrowth, DATA not code (§12.2).</param>
/// <param name="RateGrowth">The RatePerLevel axis the rate formula reads (design 03 §12.1).</param>
/// <param name="LowLevelPenalty">The §12.1 (1 − skillLevel/400) low-level penalty magnitude.</param>
/// <param name="MiningReferenceTonnesPerHour">
/// The per-hull trader.json Mining best-in-class baseline tonnes/hour the mining clauses cite
/// (design 03 §12.3) — DERIVED INPUTS, declared until MineralCatalog ships.
/// </param>
/// <param name="KillShare">KillBonusBase → KillShare, the §12.4 displayed kill share.</param>
/// <param name="PvpAwardsPerVictimPerDay">CommonConstants.PvPGrantsPerVictimPerDay (Core === 1).</param>
public sealed record SkillCurve(
    double Base,
    double DepthGrowth,
    double RankGrowth,
    double HighRankGrowth,
    int HighRankFrom,
    double RateBase,
    double RateGrowth,
    double LowLevelPenalty,
    System.Collections.Generic.IReadOnlyList<double> MiningReferenceTonnesPerHour,
    double KillShare,
    int PvpAwardsPerVictimPerDay)
{
    /// <summary>
    /// Declared salvage reference tonnes/hour magnitudes the supporting-role fractions cite at
    /// level 0 (design 03 §12.3) — DERIVED INPUTS pending the Casc wiring, until then a short
    /// declared list that names the wreck families shipping today.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<double> SalvageReferenceTonnesPerHour { get; init; }
        = System.Array.Empty<double>();

    /// <summary>Supporting role ≈ 35% of the principal-role magnitude for the same play (design 03 §12.5).</summary>
    public double SupportingShare { get; init; } = 0.35d;

    /// <summary>Survey's anchor rate targets ≈ level_factor × 4% of the mining reference (design 03 §12.5).</summary>
    public double SurveyObjectShare { get; init; } = 0.04d;

    /// <summary>Survey's minutes-weighted visit target ≈ level_factor × 15% of the mining reference (design 03 §12.5).</summary>
    public double SurveyVisitShare { get; init; } = 0.15d;

    /// <summary>Bounty ≈ level_factor × (0.5 × mining reference × hazard weight) (design 03 §12.5).</summary>
    public double HazardShare { get; init; } = 0.25d;

    /// <summary>The §12.5 veteran-anchor multiplier — mining_10 lands ≈ 4× mining_5 (not 2×).</summary>
    public double VeteranGrowth { get; init; } = 4.0d;

    /// <summary>The DEPTH-terms rank cap — int.MaxValue = none (mining 1 → 2 is the six-fold jump).</summary>
    public int RankDepthCap { get; init; } = int.MaxValue;

    /// <summary>The infinite-tier second-derivative growth factor (deep_mining_dermal_plating.json).</summary>
    public double DeepGrowth { get; init; } = 1.5d;
}
