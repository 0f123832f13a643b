using System.Text.Json;
using So.Catalog;
using So.Sim.Fitting;
using So.Sim.History;

namespace So.Sim.Economy;

/// The People language reaching an origin's market, through its named slots and nothing else: a
/// Formation speaks through unrefined billets — a planet's line is the refined billet of the real
/// outputs those billets resolve to — a Temperament changes how the society trades, and an empty
/// slot keeps the frame's own line. Nothing is keyed by people.
public static class PeopleMarkets
{
    /// Reprices the market's lines for the people living there: a specialty scales a line's prices
    /// and names its variant, and a premium tier raises the bid. An empty slot asks nothing of the frame.
    public static MarketSpec Apply(MarketSpec spec, HistorySpecies people)
    {
        // Returning early when this people is already applied keeps a second Apply from
        // compounding the multipliers.
        if (people is null || spec.PeopleId == people.Id) return spec;
        var traits = people.Traits;
        var lines = new List<MarketLineSpec>(spec.Lines.Count);
        foreach (var line in spec.Lines)
        {
            var refined = line;
            // Only the first specialty whose slot equals the commodity id is used.
            var specialty = people.Specialties.FirstOrDefault(s => s.Slot == line.Commodity.Id);
            // A planet sells the real outputs of the refiners it has (spec §5.6): its own line is
            // the refined billet those outputs resolve to, pure bulk-material money over its basis.
            if (specialty is not null && line.Variant.Length == 0)
                refined = refined with
                {
                    Ask = Math.Round(refined.Ask * specialty.PriceMult, 4),
                    BidRef = Math.Round(refined.BidRef * specialty.PriceMult, 4),
                    Variant = people.Id + "." + specialty.Formation,
                };
            // This runs after the specialty, so the two compound. For example, a bid of 10 with a
            // 1.5 multiplier gives 15, then 16.5. Lines with no bid are never raised.
            if (refined.BidRef > 0 && traits.BuysPremium.Length > 0 && Premium(traits, refined.Commodity))
                refined = refined with { BidRef = Math.Round(refined.BidRef * 1.10, 4) };
            lines.Add(refined);
        }
        // Recording PeopleId here is what the early return checks.
        return spec with { Lines = lines, PeopleId = people.Id, ExactDayPremium = traits.ExactDayPremium,
            Makers = WithOpenTranslator(spec.Makers, people) };
    }

    /// The translator is the one module that is legal in every fit: a steward hull's only answer,
    /// an organic hull's undependable one (§2.9), present by default on every Open-Temperament
    /// origin's markets. A people whose temperament is wary or proud makes its own and deals that
    /// to its own people only, so no open-temperament market carries it.
    static IReadOnlyList<MakerLineSpec> WithOpenTranslator(IReadOnlyList<MakerLineSpec> makers, HistorySpecies people)
    {
        var translator = Modules.TranslatorMk1Open;
        // Wary or proud peoples get no added translator, and it is never added twice.
        if (!IsOpen(people) || makers.Any(m => m.Module == translator.Id)) return makers;
        // A new array is built so the caller's list is never mutated.
        var named = new MakerLineSpec[makers.Count + 1];
        var index = 0;
        foreach (var maker in makers) named[index++] = maker;
        named[index] = new MakerLineSpec(translator.Id, 0, ModuleMakers.Reference(translator),
            4, false, "Local makers", default, "independent", true);
        return named;
    }

    public static bool IsOpen(HistorySpecies people) =>
        people.Temperament is not ("wary" or "proud");

    /// <summary>
    /// An R2 entry in BuysPremium also covers M2 commodities.
    /// </summary>
    static bool Premium(PeopleTraits traits, Commodity c) =>
        c.IsMaterial && traits.BuysPremium.Any(t => t == c.Tier || (t == "R2" && c.Tier == "M2"));

    /// What the people pay for a unit of fuel at a planet.
    public static long FuelPrice(long unitPrice, HistorySpecies people)
    {
        if (people is null || people.Traits.FuelPriceMult == 1.0) return unitPrice;
        // Subtracting 1e-9 keeps float noise from adding a credit: 100 × 1.1 gives 110, not 111.
        // The price never drops below 1.
        return Math.Max(1, (long)Math.Ceiling(unitPrice * people.Traits.FuelPriceMult - 1e-9));
    }
}
