using So.Catalog;
using So.Sim.Economy;
using So.Sim.World;

namespace So.Sim.Colonies;

/// <summary>
/// Every number the colony model uses, gathered where a designer or a
/// balance pass looks first.
///
/// Hand tuned. <see cref="Design"/> is full terraforming speed and
/// <see cref="Dev"/> a scaled copy for quick runs; the numbers are
/// playtest opinion, not measurement.
/// </summary>
public sealed record ColonyRules
{
	/// <summary>
	/// The catalog item id a carried cargo line names when it is a pod of
	/// colonists.
	/// </summary>
	public const string Pod = "pod.colonists";

	/// <summary>
	/// Whether <paramref name="item"/> is the colonist pod item (ordinal
	/// string equality).
	/// </summary>
	public static bool IsPod(string item) => item == Pod;

	// Named parts and commodities the colony model consults. Each string
	// is a catalog item id; the terraforming stages and the planet
	// production table below read them.

	/// <summary>Stage 1 install kit.</summary>
	public const string ControlMast = "kit.control_mast";

	/// <summary>Biome nanobots: 40 into Stage 1, 20 into Stage 2.</summary>
	public const string Nanobots = "part.biome_nanobots";
	/// <summary>Stage 2 input: Greenhouse canisters 1,000.</summary>
	public const string GreenhouseCanisters = "part.greenhouse_canister";
	/// <summary>Stage 3 input: Soil Microbes 400 (+ Fertilizer 2,500).</summary>
	public const string SoilMicrobes = "part.soil_microbes";

	/// <summary>Stage 1 (150) and Stage 2 (300) input, and the cold worlds' thermal upkeep.</summary>
	public const string PowerCells = "part.power_cell";
	/// <summary>Stage 1 (2,000) and Stage 2 (18,000) input; an ice world's main output.</summary>
	public const string WaterIce = "ice.water";
	/// <summary>A carbon world's main output.</summary>
	public const string Chemicals = "good.industrial_chemicals";
	/// <summary>Stage 1 (1,000) and Stage 2 (7,000) input.</summary>
	public const string NitrogenIce = "ice.nitrogen";
	/// <summary>Stage 3 input: Fertilizer 2,500.</summary>
	public const string Fertilizer = "mat.fertilizer";
	/// <summary>Stage 3 input: Algae culture 400.</summary>
	public const string AlgaeCulture = "good.algae_culture";
	/// <summary>Stage 3 input: Seed stock 1,200; also an ocean world output.</summary>
	public const string SeedStock = "good.seed_stock";
	/// <summary>Stage 3 input: Purified water 1,500.</summary>
	public const string PurifiedWater = "mat.purified_water";

	// Production outputs and upkeep commodities.

	/// <summary>Food output and upkeep commodity.</summary>
	public const string Food = "good.food";
	/// <summary>Clean water output and upkeep commodity.</summary>
	public const string CleanWater = "good.clean_water";
	/// <summary>Medical supplies upkeep commodity.</summary>
	public const string Medical = "good.medical_supplies";
	/// <summary>Machine parts upkeep commodity.</summary>
	public const string Parts = "good.machine_parts";

	/// <summary>An operational TN-2 capsule's outfit.</summary>
	public const string Tn2Nanobots = "part.tn2_nanobots";
	/// <summary>An intact, verified Ancestor Seed.</summary>
	public const string AncestorSeedItem = "mat.ancestor_seed";
	/// <summary>A Storm Shield kit outfit.</summary>
	public const string StormShieldKit = "kit.storm_shield";

	// Tunable values.

	/// <summary>True seconds in one world day.</summary>
	public double SecondsPerDay { get; init; } = 86400.0;
	/// <summary>World days per dynamics step.</summary>
	public double StepDays { get; init; } = 1.0 / 24.0;
	/// <summary>Seconds per dynamics step.</summary>
	public double StepSeconds => SecondsPerDay * StepDays;
	/// <summary>The terraforming mark a world needs to count as habitable.</summary>
	public double HabitableMark { get; init; } = 0.6;
	/// <summary>A flare's quality ceiling.</summary>
	public double FlareQualityCap { get; init; } = 0.7;
	/// <summary>Stage time change when an operational TN-2 capsule is installed.</summary>
	public double Tn2StageTime { get; init; } = -0.2;
	/// <summary>The Ancestor Seed's stage time scaling magnitude.</summary>
	public double AncestorSeedCap { get; init; } = 0.1;
	/// <summary>The Ancestor Seed's Stage 3 time bonus.</summary>
	public double AncestorSeedStage3 { get; init; } = -0.15;
	/// <summary>Each additional carried nanobot batch adds this much to the step.</summary>
	public double ExtraNanobotStep { get; init; } = 0.1;
	/// <summary>Upper cap on the extra nanobot bonus.</summary>
	public double ExtraNanobotCap { get; init; } = 0.3;
	/// <summary>Each raid's fraction of accrued terraforming it takes back.</summary>
	public double RaidCut { get; init; } = 0.25;
	/// <summary>Raid rollback floor.</summary>
	public double RaidFloor { get; init; } = 0.25;
	/// <summary>Recovery per full day since the last raid.</summary>
	public double RaidRecoveryPerDay { get; init; } = 0.25;
	/// <summary>Days between raids.</summary>
	public double RaidSpacingDays { get; init; } = 0.5;
	/// <summary>The settlement's upkeep surcharge fraction under unrest.</summary>
	public double UnrestUpkeep { get; init; } = 0.5;
	/// <summary>The trade cut a settlement in unrest takes.</summary>
	public double UnrestTradeCut { get; init; } = 0.5;
	/// <summary>The fraction of a raw production rate fueled by nearby surface ice.</summary>
	public double LocalIceShare { get; init; } = 0.4;
	/// <summary>Scales the production-input quantities; <see cref="Design"/> runs at 1, <see cref="Dev"/> far below.</summary>
	public double InputScale { get; init; } = 1.0;
	/// <summary>Design's three terraforming stages, indexed by the stage's ordinal (<see cref="StageOf(TerraformStage)"/> reads the matching row).</summary>
	public IReadOnlyList<StageSpec> Stages { get; init; } = new[]
	{
		new StageSpec(TerraformStage.Seed, "Seed", 12, 0, 0.1,
			new (string, double)[] { (ControlMast, 1) },
			new (string, double)[]
			{
				(Nanobots, 40), (WaterIce, 2000), (NitrogenIce, 1000), (PowerCells, 150),
			}),
		new StageSpec(TerraformStage.Atmosphere, "Atmosphere and water", 21, 0.1, 0.4,
			Array.Empty<(string, double)>(),
			new (string, double)[]
			{
				(Nanobots, 20), (WaterIce, 18000), (NitrogenIce, 7000),
				(GreenhouseCanisters, 1000), (PowerCells, 300),
			}),
		new StageSpec(TerraformStage.Biosphere, "Biosphere", 28, 0.4, 1.0,
			Array.Empty<(string, double)>(),
			new (string, double)[]
			{
				(SoilMicrobes, 400), (AlgaeCulture, 400), (SeedStock, 1200),
				(Fertilizer, 2500), (PurifiedWater, 1500),
			}),
	};

	/// <summary>The stage row for <paramref name="s"/>.</summary>
	public StageSpec StageOf(TerraformStage s) => Stages[(int)s - 1];

	/// <summary>A body size's two multipliers; Medium is 1 on both.</summary>
	public static (double per, double days) SizeMult(WorldSize s) => s switch
	{
		WorldSize.Small => (0.6, 0.8),
		WorldSize.Large => (1.6, 1.3),
		_ => (1.0, 1.0),
	};

	/// <summary>A body's size class by radius: below 400 Small, above 900 Large, else Medium.</summary>
	public static WorldSize SizeOf(SystemBody b)
	{
		// Both bounds are exclusive, so a radius of 400 or 900 is Medium, 399 is Small and 901 is
		// Large. A NaN radius fails both comparisons and comes out Medium.
		if (b.Radius < 400) return WorldSize.Small;
		return b.Radius > 900 ? WorldSize.Large : WorldSize.Medium;
	}

	/// <summary>Colonists per pod.</summary>
	public int PodPeople { get; init; } = 50;
	/// <summary>Cargo tonnes a pod occupies.</summary>
	public double PodTonnes { get; init; } = 5;

	/// <summary>Life-support pods already aboard a starting hull.</summary>
	public int BaseLifeSupportPods { get; init; } = 2;
	/// <summary>Pods per berth.</summary>
	public int PodsPerBerth { get; init; } = 4;

	/// <summary>Fee per colonist.</summary>
	public long ColonistFee { get; init; } = 150;

	/// <summary>Highest colonist fee.</summary>
	public long ColonistFeeMax { get; init; } = 300;
	/// <summary>Colonist pool added per day.</summary>
	public double PoolPerDay { get; init; } = 3000;
	/// <summary>Pool half-life in days.</summary>
	public double PoolHalfLifeDays { get; init; } = 1.0;
	/// <summary>Maximum weekly growth.</summary>
	public double GrowthPerWeek { get; init; } = 0.02;
	/// <summary>Weekly output drop.</summary>
	public double OutputDropPerWeek { get; init; } = 0.25;
	/// <summary>Minimum output.</summary>
	public double OutputFloor { get; init; } = 0.25;
	/// <summary>Weekly output recovery.</summary>
	public double OutputRecoveryPerWeek { get; init; } = 0.25;

	/// <summary>The population base for a body's own size.</summary>
	public static double PopBase(WorldSize s) => s == WorldSize.Small ? 8e3
		: s == WorldSize.Large ? 4e4 : 2e4;

	/// <summary>Per-1,000 daily upkeep by extreme-temperature class: cold classes need power cells, hot classes clean water; every other class needs nothing.</summary>
	public static (string Item, double Rate)? ThermalUpkeepPer1000(ThermalClass t)
		=> t switch
		{
			ThermalClass.HypoPsychro => (PowerCells, 0.06),
			ThermalClass.Psychro => (PowerCells, 0.03),
			ThermalClass.Thermo => (CleanWater, 0.03),
			ThermalClass.HyperThermo => (CleanWater, 0.06),
			_ => null,
		};

	/// <summary>Per-1,000 daily upkeep demand of a colony.</summary>
	public IReadOnlyList<(string Item, double Rate)> UpkeepPer1000 { get; init; } =
		new[] { (Food, 0.8), (CleanWater, 0.4), (Medical, 0.04), (Parts, 0.08) };

	/// <summary>The share of food and water a colony covers locally.</summary>
	public double LocalFoodWaterFrom { get; init; } = 0.8;
	/// <summary>Daily output per 1,000 population.</summary>
	public double OutputPer1000Day { get; init; } = 3000;

	/// <summary>A colony's tier by population: 10,000 Colony, 2,000 Settlement, 50 Outpost, else None.</summary>
	public static ColonyTier TierOf(double population)
	{
		// Thresholds are inclusive and checked from the highest down, so the first match wins. For
		// example, 10,000 is Colony, 9,999 and 2,000 are Settlement, 50 is Outpost and 49.9 is
		// None. Zero, negative and NaN populations all fall to None.
		if (population >= 10000) return ColonyTier.Colony;
		if (population >= 2000) return ColonyTier.Settlement;
		return population >= 50 ? ColonyTier.Outpost : ColonyTier.None;
	}

	/// <summary>A planet class's output mix; any class not named produces iron ore.</summary>
	public static IReadOnlyList<(string Item, double Share)> Production(PlanetClass c) => c switch
	{
		PlanetClass.Rock => new (string, double)[] { ("ore.iron", 0.5), ("ore.nickel_iron", 0.5) },
		PlanetClass.Iron => new (string, double)[] { ("ore.nickel_iron", 0.6), ("ore.iron", 0.4) },
		PlanetClass.Carbon => new (string, double)[] { (Chemicals, 0.6), ("ore.iron", 0.4) },
		PlanetClass.Desert => new (string, double)[] { ("ore.copper", 0.6), ("ore.iron", 0.4) },
		PlanetClass.Ice => new (string, double)[] { (WaterIce, 0.7), (CleanWater, 0.3) },
		PlanetClass.Garden => new (string, double)[] { (Food, 0.5), ("good.fresh_produce", 0.3), ("good.textiles", 0.2) },
		PlanetClass.Ocean => new (string, double)[] { (Food, 0.5), (CleanWater, 0.3), (SeedStock, 0.2) },
		PlanetClass.Eyeball => new (string, double)[] { (Food, 0.4), ("ore.copper", 0.3), ("ore.iron", 0.3) },
		_ => new (string, double)[] { ("ore.iron", 1.0) },
	};

	/// <summary>Markup on a colony's imports.</summary>
	public double ImportMarkup { get; init; } = 1.25;
	/// <summary>Fraction of an export's value a colony realizes.</summary>
	public double ExportRealized { get; init; } = 0.85;
	/// <summary>Sale fee, the economy catalog's default.</summary>
	public double SaleFee { get; init; } = EconomyCatalog.Default.SaleFee;
	/// <summary>Days of upkeep a colony holds in reserve.</summary>
	public double ReserveDays { get; init; } = 7;
	/// <summary>Default weekly allowance.</summary>
	public long DefaultAllowancePerWeek { get; init; } = 25000;
	/// <summary>Trade reach in jumps, indexed by colony tier.</summary>
	public int[] TradeReachJumps { get; init; } = new[] { 15, 15, 25, 40 };

	/// <summary>The trade reach for <paramref name="tier"/>, clamped to the table.</summary>
	public int TradeReach(ColonyTier tier)
		=> TradeReachJumps[Math.Clamp((int)tier, 0, TradeReachJumps.Length - 1)];

	/// <summary>A copy of the default rules with the input scale and day length overridden. Every other value stays Design's.</summary>
	public static ColonyRules Scaled(double inputScale, double secondsPerDay)
		=> new ColonyRules { InputScale = inputScale, SecondsPerDay = secondsPerDay };

	/// <summary>Most reports kept.</summary>
	public int MaxReports { get; init; } = 20;

	/// <summary>Starport berths a colony of this tier offers.</summary>
	public static int BaySlots(ColonyTier tier) => tier switch
	{
		ColonyTier.Outpost => 1,
		ColonyTier.Settlement => 2,
		ColonyTier.Colony => 3,
		_ => 0,
	};

	/// <summary>A colony's own local market class by tier; none below Outpost.</summary>
	public static MarketClass? MarketClassOf(ColonyTier tier) => tier switch
	{
		ColonyTier.Outpost => MarketClass.Outpost,
		ColonyTier.Settlement => MarketClass.Outpost,
		ColonyTier.Colony => MarketClass.Colony,
		_ => null,
	};

	/// <summary>Terraformable: rock, iron, carbon, desert and ice worlds; never a station.</summary>
	public static bool Terraformable(SystemBody b)
		=> b.Kind != BodyKind.Station && b.Class is PlanetClass.Rock or PlanetClass.Iron
			or PlanetClass.Carbon or PlanetClass.Desert or PlanetClass.Ice;

	/// <summary>Natural suitability of a body for a people; Sol's by default.</summary>
	public static double NaturalQuality(SystemBody b) => NaturalQuality(b, "sol");
	/// <summary>
	/// Overload that takes a people id; the one-argument form passes "sol".
	/// </summary>
	public static double NaturalQuality(SystemBody b, string people)
		=> WorldFit.NaturalQuality(people, b);

	/// <summary>A body's population ceiling multiplier: shelter bodies 0.3, eyeball worlds 0.5, every other body 1.</summary>
	public static double PopCapMult(SystemBody b)
	{
		// The shelter check comes first, so a shelter body that is also an eyeball world gets 0.3.
		// The two multipliers never combine.
		if (Survey.Shelters.IsShelterBody(b.Id)) return 0.3;
		return b.Class == PlanetClass.Eyeball ? 0.5 : 1.0;
	}

	/// <summary>The full-speed rules.</summary>
	public static ColonyRules Design { get; } = new ColonyRules();

	/// <summary>Development rules: a tiny input scale and one-minute days.</summary>
	public static ColonyRules Dev { get; } = Scaled(0.002, 60);
}
