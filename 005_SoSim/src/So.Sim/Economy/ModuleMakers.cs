using So.Sim.Fitting;
using So.Sim.World;

namespace So.Sim.Economy;

/// <summary>
/// A market's maker lines, from the makers catalog: each list that reaches the market (its
/// class, the holder's faction, the market's tags and the list's share of markets) offers its
/// modules up to the class's tier cap; a module comes from the first list that offers it.
/// </summary>
public static class ModuleMakers
{
    /// <summary>A module's reference price: its value as the yards reckon it.</summary>
    public static long Reference(ModuleDef module) => Fleet.Shipyards.ModuleValue(module);

    /// <summary>What a maker pays for a module: its reference price at the catalog's buy-back
    /// share, which stays below every maker's multiplier.</summary>
    public static long BuyBack(ModuleDef module, MakerCatalog makers)
        => (long)Math.Round(Reference(module) * makers.BuyBack, MidpointRounding.AwayFromZero);

    /// <summary>
    /// List order matters: a module already offered by an earlier list is skipped by later ones.
    /// </summary>
    public static IReadOnlyList<MakerLineSpec> LinesFor(MakerCatalog makers, StarSystem system, SystemBody body,
        MarketClass cls, IReadOnlySet<string> tags, int makerCap = int.MaxValue, string? holder = null)
    {
        var lines = new List<MakerLineSpec>();
        var offered = new HashSet<string>(StringComparer.Ordinal);
        // A class missing from TierCap gets cap 0, so only tier-0 modules pass.
        int cap = Math.Min(makers.TierCap.GetValueOrDefault(cls, 0), makerCap);
        foreach (var list in makers.Lists)
        {
            if (cls < list.MinClass) continue;
            if (list.Factions.Count > 0 && (holder is null || !list.Factions.Contains(holder))) continue;
            if (list.Any.Count > 0 && !list.Any.Any(tags.Contains)) continue;
            if (list.None.Any(tags.Contains)) continue;
            // A share of 1 or more always passes. Below that, the same body always gets the same
            // draw for the same list id.
            if (list.Share < 1 && Roll(system.Id, body.Id, list.Id) >= list.Share) continue;
            double mult = makers.Multipliers.GetValueOrDefault(list.Type, 1);
            foreach (var id in list.Modules)
            {
                if (offered.Contains(id) || Modules.Find(id) is not { } module) continue;
                int tier = makers.Tiers.GetValueOrDefault(id, 0);
                if (tier > cap) continue;
                // Modules above StockTierMax are order-only and carry no stock.
                bool order = tier > makers.StockTierMax;
                // An empty TierStock gives full stock. Otherwise the tier is clamped into the
                // table's range.
                double share = makers.TierStock.Count == 0 ? 1
                    : makers.TierStock[Math.Clamp(tier, 0, makers.TierStock.Count - 1)];
                double stock = order ? 0 : makers.Stock.GetValueOrDefault(cls, 0) * share;
                long price = (long)Math.Round(Reference(module) * mult, MidpointRounding.AwayFromZero);
                lines.Add(new MakerLineSpec(id, tier, price, stock, order, list.Maker, list.Standing, holder,
                    list.People != "sol"));
                offered.Add(id);
            }
        }
        return lines;
    }

    /// <summary>A list's seeded draw at one body, in [0, 1).</summary>
    private static double Roll(uint system, uint body, string list)
    {
        // These are the 64-bit FNV-1a offset basis and prime, folded over the UTF-16 chars of the
        // list id.
        ulong h = 14695981039346656037UL;
        foreach (var c in list) { h ^= c; h *= 1099511628211UL; }
        return new SplitMix(SplitMix.Mix(system, body, h)).NextDouble();
    }
}
