using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace So.Sim.Economy;

/// Makers and their catalogs, data-driven - Aurex and the rest live in
/// data/makers.json, and adding a list is a JSON edit. A maker's catalog is
/// ordered lists: each line (module, tier, price, shop stock) comes from the
/// first list its faction passes. When the Player is in the hull's faction,
/// the hull lines replace the module lines - order there when you want, buy
/// at this shipyard's price.
public sealed record MakerLineSpec(
    string Module, int Tier, long Price, double StockMax, bool Order,
    string Maker, Social.StandingLevel? Standing, string? Faction, bool Alien);

public sealed class MakerCatalog
{
    /// <summary>
    /// Builds the catalog from the parsed JSON model and throws FormatException at the first bad
    /// rate or list, so a bad file fails at load and never reaches play.
    /// </summary>
    public static MakerCatalog From(Model m)
    {
        // Both rates must be under 1, so a maker always pays less than the base price it works
        // from.
        if (m.BuyBack < 0 || m.BuyBack >= 1 || m.HullBuyBack < 0 || m.HullBuyBack >= 1)
            throw new FormatException("makers: buy-back rates must be in [0, 1).");
        // The rule is min multiplier > BuyBack. With no multipliers the check is skipped, but then
        // any list fails the maker type check below.
        if (m.Multipliers.Count > 0 && m.Multipliers.Values.Min() <= m.BuyBack)
            throw new FormatException("makers: buy-back must stay below every maker multiplier.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var lists = new List<MakerList>();
        foreach (var x in m.Lists)
        {
            // Ids compare ordinally, so ids that differ only in case are both accepted. Blank ids
            // are rejected.
            if (string.IsNullOrWhiteSpace(x.Id) || !ids.Add(x.Id))
                throw new FormatException($"makers: bad or duplicate list id '{x.Id}'.");
            if (!m.Multipliers.ContainsKey(x.Type))
                throw new FormatException($"makers: list {x.Id} has unknown maker type '{x.Type}'.");
            if (x.Share is <= 0 or > 1)
                throw new FormatException($"makers: list {x.Id} share must be in (0, 1].");
            // The match is exact and case-sensitive. A list that omits people gets "sol" from
            // ListModel.
            if (x.People is not ("sol" or "ai"))
                throw new FormatException($"makers: list {x.Id} people must be sol or ai (the Ossari's grown line is the Tasting Halls').");
            // Missing faction filters become empty lists, so readers of MakerList need no null
            // checks.
            lists.Add(new MakerList(x.Id, x.Maker, x.Type, x.People,
                x.Factions ?? [], x.Any ?? [], x.None ?? [], x.MinClass, x.Share, x.Standing, x.Modules));
        }
        // The model's dictionaries are handed over by reference, not copied.
        return new MakerCatalog
        {
            TierCap = m.TierCap, StockTierMax = m.StockTierMax,
            Stock = m.Stock, TierStock = m.TierStock,
            Multipliers = m.Multipliers, ExportFactor = m.ExportFactor,
            OrderHours = m.OrderHours.ToDictionary(kv => int.Parse(kv.Key, CultureInfo.InvariantCulture), kv => kv.Value),
            SourcingMarkup = m.SourcingMarkup, GateItems = m.GateItems, BuyBack = m.BuyBack,
            HullBuyBack = m.HullBuyBack, Tiers = m.Tiers, Lists = lists,
        };
    }
    /// Makers may not sell above a class's Tier (living dangerously), per class.
    public IReadOnlyDictionary<MarketClass, int> TierCap { get; init; } =
        new Dictionary<MarketClass, int>();
    /// At a maker's own shop, stock = StockMax × (TierStock[tier] ?? StockTierMax).
    public int StockTierMax { get; init; } = 3;
    public IReadOnlyDictionary<MarketClass, double> Stock { get; init; } =
        new Dictionary<MarketClass, double>();
    public IReadOnlyList<double> TierStock { get; init; } = new[] { 1.0 };
    /// Per-maker-type multipliers - the OBJECTIVE advantage (the standing
    /// discount stacks on top, in Economy).
    public IReadOnlyDictionary<string, double> Multipliers { get; init; } =
        new Dictionary<string, double>();
    public double ExportFactor { get; init; } = 1.3;
    public IReadOnlyDictionary<int, double> OrderHours { get; init; } =
        new Dictionary<int, double>();
    public double SourcingMarkup { get; init; } = 1.1;
    public IReadOnlyDictionary<string, double> GateItems { get; init; } =
        new Dictionary<string, double>();
    /// What a maker pays for parts, of its base price (value × multiplier).
    public double BuyBack { get; init; } = 0.2;
    /// What a maker pays for a hull, of its base price.
    public double HullBuyBack { get; init; } = 0.2;
    public IReadOnlyDictionary<string, int> Tiers { get; init; } =
        new Dictionary<string, int>();
    public IReadOnlyList<MakerList> Lists { get; init; } = [];
    public record MakerList(
        string Id, string Maker, string Type, string People,
        IReadOnlyList<string> Factions, IReadOnlyList<string> Any, IReadOnlyList<string> None,
        MarketClass MinClass, double Share, Social.StandingLevel? Standing,
        IReadOnlyList<string> Modules);
    public sealed class Model
    {
        public string Comment { get; set; } = null!;
        public Dictionary<MarketClass, int> TierCap { get; set; } = new();
        public int StockTierMax { get; set; } = 3;
        public Dictionary<MarketClass, double> Stock { get; set; } = new();
        public double[] TierStock { get; set; } = new[] { 1.0 };
        public Dictionary<string, double> Multipliers { get; set; } = new();
        public double ExportFactor { get; set; } = 1.3;
        /// <summary>
        /// Kept string-keyed to match the JSON. From converts it to tier numbers.
        /// </summary>
        public Dictionary<string, double> OrderHours { get; set; } = new();
        public double SourcingMarkup { get; set; } = 1.1;
        public Dictionary<string, double> GateItems { get; set; } = new();
        public double BuyBack { get; set; } = 0.2;
        public double HullBuyBack { get; set; } = 0.2;
        public Dictionary<string, int> Tiers { get; set; } = new();
        public List<ListModel> Lists { get; set; } = new();
    }
    public sealed class ListModel
    {
        public string Id { get; set; } = "";
        public string Maker { get; set; } = "";
        public string Type { get; set; } = "";
        public string People { get; set; } = "sol";
        public string[]? Factions { get; set; }
        public string[]? Any { get; set; }
        public string[]? None { get; set; }
        public MarketClass MinClass { get; set; }
        public double Share { get; set; } = 1.0;
        public Social.StandingLevel? Standing { get; set; }
        public string[] Modules { get; set; } = Array.Empty<string>();
    }
    /// <summary>
    /// Holds only the property defaults and no lists.
    /// </summary>
    public static readonly MakerCatalog Empty = new();
}
