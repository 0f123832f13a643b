/*
 * Holds one planet's mutable colony record, and a result record that pairs a next state with
 * credits, sold and bought amounts and new reports. Tier and Settled are derived from Population
 * on each read rather than stored. Clone builds new Stock, Automated and Reports collections and
 * calls Mining's own Clone, so a copy's collections can change without touching the original's.
 */
using So.Sim.World;

namespace So.Sim.Colonies;

/// <summary>A planet's settlement + economy.</summary>
public sealed class ColonyState
{
    public uint System { get; set; }
    public uint Body { get; set; }
    public Guid Owner { get; set; }
    public long Rev { get; set; }
    /// <summary>
    /// Recomputed from Population through ColonyRules.TierOf on every read, so it cannot drift from
    /// the population and needs no handling in Clone.
    /// </summary>
    public ColonyTier Tier => ColonyRules.TierOf(Population);
    /// <summary>
    /// A Population of zero or below counts as unsettled.
    /// </summary>
    public bool Settled => Population > 0;
    public PlanetClass Class { get; set; }
    public WorldSize Size { get; set; }
    public ThermalClass Thermal { get; set; }
    public bool Moon { get; set; }
    public bool FlareStar { get; set; }
    public bool StormShield { get; set; }
    public bool Tn2 { get; set; }
    public bool AncestorSeed { get; set; }
    public double ExtraSpeed { get; set; }
    public double PopCapMult { get; set; } = 1;
    public MiningState? Mining { get; set; }
    public PlanetSkills OwnerSkills { get; set; }
    public double InputMult { get; set; } = 1;
    public SortedDictionary<string, double> Automated { get; set; } = new(StringComparer.Ordinal);
    public double AutomatedSold { get; set; }
    public double Throughput { get; set; } = 1;
    public double WarDemand { get; set; } = 1;
    public double Unrest { get; set; }
    public bool Front { get; set; }
    public bool Blockaded { get; set; }
    public double Blight { get; set; }
    /// <summary>
    /// Half of long.MinValue rather than long.MinValue itself leaves room for subtraction: a
    /// non-negative step minus this value stays within long while the step is below long.MaxValue /
    /// 2, for example 0 gives about 4.6e18.
    /// </summary>
    public long LastRaidStep { get; set; } = long.MinValue / 2;
    public long Step { get; set; }
    public double Quality { get; set; }
    public double QualityCap { get; set; } = 1;
    public double Output { get; set; } = 1;
    public TerraformStage Stage { get; set; }
    public double StageDays { get; set; }
    public bool MastUp { get; set; }
    public double Population { get; set; }
    public string ShortOf { get; set; } = "";
    public SortedDictionary<string, double> Stock { get; set; } = new(StringComparer.Ordinal);
    public bool TerraformShort { get; set; }
    public bool UpkeepShort { get; set; }
    public bool TradeOn { get; set; }
    public int TradeRadius { get; set; }
    public bool TradeBlocked { get; set; }
    public long AllowancePerWeek { get; set; }
    public long Week { get; set; }
    public double WeekSpent { get; set; }
    public int TradeMarkets { get; set; } = -1;
    public double SoldTotal { get; set; }
    public double BoughtTotal { get; set; }
    public long Posted { get; set; }
    public double ReserveDays { get; set; } = 7;
    public List<ColonyNote> Reports { get; set; } = new();
    public long ReportSeq { get; set; }
    public int Bays { get; set; }
    public int Bays2 { get; set; }
    public bool Drydock { get; set; }
    public bool GreatSlip { get; set; }
    public int Refinery { get; set; }
    public PlanetFacility Building { get; set; } = PlanetFacility.None;
    public double BuildingReady { get; set; }

    public ColonyState Clone()
    {
        // MemberwiseClone copies every field shallowly, so reference-typed members would stay
        // shared until the lines below replace them.
        ColonyState c = (ColonyState)MemberwiseClone();
        // The copy is given the same Ordinal comparer, so key order and lookups match the
        // original.
        c.Stock = new SortedDictionary<string, double>(Stock, StringComparer.Ordinal);
        // Only the list is new, and its entries are copied over as they are.
        c.Reports = new List<ColonyNote>(Reports);
        c.Automated = new SortedDictionary<string, double>(Automated, StringComparer.Ordinal);
        // A null Mining stays null in the copy.
        c.Mining = Mining?.Clone();
        return c;
    }
}

public sealed record AdvanceResult(ColonyState Next, long Credits, double Sold, double Bought, IReadOnlyList<ColonyNote> NewReports);
