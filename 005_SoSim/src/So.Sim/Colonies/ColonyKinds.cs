namespace So.Sim.Colonies;

/// <summary>What a mining-survey deposit carries.</summary>
public enum DepositKind { CrustMetal, Carbon, Uranium, Evaporite, Ice, Volcanic, Regolith }

/// <summary>How large a deposit is, smallest first.</summary>
public enum DepositSize { Small, Medium, Rich }

/// <summary>The hazard on a deposit's ground, if any.</summary>
public enum DepositHazard { None, Heat, Corrosion, Cold, Storm }

/// <summary>A planetary facility a colony builds; None when nothing is being built.</summary>
public enum PlanetFacility { None, BayI, BayII, Drydock, GreatSlip, RefineryI, RefineryII }

/// <summary>A colony's terraforming stage; the stages advance by one, <see cref="ColonyRules.StageOf"/> reads row <c>stage - 1</c>.</summary>
public enum TerraformStage : byte { None, Seed, Atmosphere, Biosphere, Done }

/// <summary>A colony's tier by population, smallest first.</summary>
public enum ColonyTier { None, Outpost, Settlement, Colony }

/// <summary>A drill rig's tier; <see cref="PlanetSkills.BestBuild"/> reads the ordinal.</summary>
public enum RigTier { None, I, II, III }

/// <summary>What one line of a colony's report tells.</summary>
public enum ColonyReportKind
{
    Settled, Tier, Terraforming, TerraformStage, TerraformDone, NewlyHabitable, UpkeepShort, UpkeepRestored,
    TradeBlocked, TradeOpen, MastDestroyed, Raided, Blockaded, BlockadeLifted, FrontLine, FrontLifted, Captured,
    NanobotsInstalled, RigLost,
}

/// <summary>A body's size class for colony work.</summary>
public enum WorldSize { Small, Medium, Large }

/// <summary>How well a world fits a people, in words, best first.</summary>
public enum FitWord { Prime, Fit, Marginal, Hostile }
