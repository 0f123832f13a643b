/*
 * Defines an immutable snapshot of one colony row, tagged with message number 860. Each property
 * carries a field number from 1 to 62, and string and array properties also carry a MaxLength cap.
 * All properties are init-only, so a ColonyInfo is filled once in an object initializer and
 * changed only by copying it with a with-expression. Strings default to empty and arrays to
 * Array.Empty, so an unset list reads as zero items rather than null. ColonyKindCode tags which
 * kind of holding the row describes.
 */
using System;

namespace So.Contracts;

/// <summary>
/// The message number and the Field numbers are what the attributes attach to each member, so
/// renumbering or reusing a number changes that tagging. New properties take the next free number,
/// as 61 and 62 do.
/// </summary>
[Message(860)]
public sealed record ColonyInfo
{
	[Field(1)] public uint SystemId { get; init; }
	[Field(2)] public uint BodyId { get; init; }
	/// <summary>
	/// Name and SystemName are capped at 64 by the attribute. They start as empty strings and are
	/// null only if an initializer sets null.
	/// </summary>
	[Field(3, MaxLength = 64)] public string Name { get; init; } = "";
	[Field(4, MaxLength = 64)] public string SystemName { get; init; } = "";

	[Field(5)] public bool YouOwn { get; init; }
	[Field(6)] public bool Terraformable { get; init; }
	[Field(7)] public TerraformStageCode Stage { get; init; }
	[Field(8)] public double StageProgress { get; init; }
	[Field(9)] public double StageDaysLeft { get; init; }
	[Field(10)] public double Quality { get; init; }
	[Field(11)] public double HabitableMark { get; init; }
	[Field(12)] public double Population { get; init; }
	[Field(13)] public double PopulationCap { get; init; }
	[Field(14)] public ColonyTierCode Tier { get; init; }

	[Field(15)] public double Output { get; init; }

	[Field(16, MaxLength = 64)] public string ShortOf { get; init; } = "";

	[Field(17)] public double RunwayDays { get; init; }
	/// <summary>
	/// Stock allows up to 64 lines, while the per-day lists allow 32. The caps live only on the
	/// attribute, and nothing in this record trims a longer array.
	/// </summary>
	[Field(18, MaxLength = 64)] public CargoLine[] Stock { get; init; } = Array.Empty<CargoLine>();
	[Field(19, MaxLength = 32)] public CargoLine[] UsesPerDay { get; init; } = Array.Empty<CargoLine>();
	[Field(20, MaxLength = 32)] public CargoLine[] MakesPerDay { get; init; } = Array.Empty<CargoLine>();

	[Field(21)] public bool TradeOn { get; init; }
	[Field(22)] public long AllowancePerWeek { get; init; }
	[Field(23)] public long SpentThisWeek { get; init; }
	[Field(24)] public double ReserveDays { get; init; }
	[Field(25)] public long SoldTotal { get; init; }
	[Field(26)] public long BoughtTotal { get; init; }
	[Field(27, MaxLength = 32)] public CargoLine[] StageNeeds { get; init; } = Array.Empty<CargoLine>();
	[Field(28, MaxLength = 32)] public ColonyReport[] Reports { get; init; } = Array.Empty<ColonyReport>();

	[Field(29, MaxLength = 32)] public string PlanetClass { get; init; } = "";
	[Field(30)] public bool Mineable { get; init; }
	[Field(31)] public bool MiningSetUp { get; init; }
	[Field(32)] public double MiningReadyHours { get; init; }
	[Field(33)] public bool MiningRunning { get; init; }

	[Field(34)] public double Priority { get; init; }
	[Field(35)] public double Nanobots { get; init; }
	[Field(36, MaxLength = 8)] public DepositInfo[] Deposits { get; init; } = Array.Empty<DepositInfo>();
	[Field(37, MaxLength = 8)] public ClaimInfo[] Claims { get; init; } = Array.Empty<ClaimInfo>();
	[Field(38, MaxLength = 8)] public RigInfo[] Rigs { get; init; } = Array.Empty<RigInfo>();
	[Field(39)] public int ClaimLimit { get; init; }
	/// <summary>
	/// Building and Refinery are the only ints here that default to -1 instead of 0, so a row built
	/// without setting them carries -1.
	/// </summary>
	[Field(40)] public int RigLimit { get; init; }
	[Field(41)] public int BestRig { get; init; }
	[Field(42)] public double MinedPerHour { get; init; }
	[Field(43)] public double MinedTotal { get; init; }

	[Field(44)] public double AutomatedStock { get; init; }

	[Field(45)] public bool MastUp { get; init; }
	[Field(46)] public int TradeRadius { get; init; }
	[Field(47)] public int TradeReach { get; init; }
	[Field(48)] public int TradeMarkets { get; init; }
	[Field(49, MaxLength = 8)] public RigInfo[] LostRigs { get; init; } = Array.Empty<RigInfo>();
	[Field(50)] public int Bays { get; init; }
	[Field(51)] public int Bays2 { get; init; }
	[Field(52)] public bool Drydock { get; init; }
	[Field(53)] public bool GreatSlip { get; init; }
	[Field(54)] public int BaySlots { get; init; }
	[Field(55)] public int Building { get; init; } = -1;
	[Field(56)] public double BuildingLeftSeconds { get; init; }
	[Field(57)] public int Refinery { get; init; } = -1;

	[Field(58)] public int ScienceStage { get; init; }
	[Field(59)] public bool ScienceVat { get; init; }

	/// <summary>
	/// An unset ColonyKind holds the enum's zero value, which is Colony.
	/// </summary>
	[Field(60)] public ColonyKindCode ColonyKind { get; init; }
	// The colony's launch ramp is built: it can take ice and cargo from orbit.
	[Field(61)] public bool LaunchRampComplete { get; init; }
	// The colony is gathering supplies and pays a bonus for deliveries.
	[Field(62)] public bool SupplyIncentiveActive { get; init; }
}

/// <summary>What kind of holding a <see cref="ColonyInfo"/> row is.</summary>
public enum ColonyKindCode
{
	/// <summary>
	/// As the first and only member, Colony has value 0. Members added later belong after it so
	/// that existing values keep their numbers.
	/// </summary>
	Colony,
}
