using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Crafting;
using So.Sim.Economy;
using So.Sim.Fitting;
using So.Sim.Mining;

namespace So.Sim.Fleet;

/// <summary>A hull's yard-gate line: its ITEMS and its UNIT total, carried together.</summary>
/// <param name="Items">Every ore that counts toward the gate.</param>
/// <param name="Units">The hull tier's gate units × the hull class factor.</param>
/// <param name="Label">The ore family named on the badge.</param>
public sealed record HullGateLine(IReadOnlyList<string> Items, double Units, string Label);

/// <summary>
/// The hull YARD GATE. A new hull costs
/// <c>credits = max(price/2, price − gateValue)</c>. The ITEMS come off the hull's tier
/// (hull tiers 3 to 5).
///
/// Worn hulls and hulls outside tiers 3 to 5 build WITHOUT the gate. The <c>Math.Max(price/2, …)</c>
/// floor always binds.
/// </summary>
public static class YardGate
{
    /// <summary>
    /// Indexed directly by hull tier, so entries 0 to 2 are placeholders; only tiers 3 to 5 are
    /// read, after UnitsOf's range check.
    /// </summary>
    private static readonly double[] GateUnits = { 0, 0, 0, 80, 24, 40 };

    public const double YardFactor = 1.0;

    /// <summary>
    /// Used by SourcingCost: price 10, quantity 1 gives 11.000000000000002 in floating point, and
    /// subtracting 1e-6 before the ceiling keeps the cost at 11 rather than 12.
    /// </summary>
    public const double SourcingMarkup = 1.1;

    /// Whether the hull is built to order: a hull of tier 3 to 5 that is not worn.
    public static bool BuiltToOrder(HullDef hull) =>
        !WornHulls.IsWorn(hull) && hull.Tier is >= 3 and <= 5;

    /// <summary>The hull tier's gate depth: hull tier 3 → 2, 4 → 3, 5 → 4, otherwise 0.</summary>
    public static int GateTier(int hullTier) => hullTier switch { 3 => 2, 4 => 3, 5 => 4, _ => 0 };

    /// <summary>The items of the gate depth. At depth 2 these are the makers' gate items, ordered by
    /// price and then by name; otherwise the raw ores of that tier.</summary>
    public static IReadOnlyList<string> ItemsOf(int gateTier, MakerCatalog makers) =>
        gateTier == 2
            ? makers.GateItems.OrderBy(i => i.Value).ThenBy(i => i.Key, StringComparer.Ordinal).Select(i => i.Key).ToArray()
            : TierLines.RawOf(gateTier);

    /// The ore family's display name.
    public static string LabelOf(int gateTier) => gateTier == 2 ? "R2" : TierLines.Name(gateTier);

    /// <summary>The gate's UNIT total for a hull: <c>Round(GateUnits[tier] × class factor, 1)</c>, 0 where
    /// the gate does not apply. The class factor comes from <c>HullCatalog.ClassK</c> (1 when absent).</summary>
    public static double UnitsOf(HullDef hull)
    {
        // Returns before indexing, since GateUnits has no entry past tier 5.
        if (hull.Tier is < 3 or > 5) return 0;
        double k = HullCatalog.ClassK.GetValueOrDefault(hull.ClassName, 1.0);
        // Tier 4 with class factor 1.5 gives 24 × 1.5 = 36.0; tier 3 with no class entry gives
        // 80.0.
        return Math.Round(GateUnits[hull.Tier] * k, 1);
    }

    /// <summary>The full badge: the ITEMS and the UNITS, together.</summary>
    public static HullGateLine? LineOf(
        HullDef hull,
        MakerCatalog makers)
    {
        // Null rather than an empty line outside tiers 3 to 5, so callers must handle it.
        if (hull.Tier is < 3 or > 5) return null;
        int tier = GateTier(hull.Tier);
        return new HullGateLine(ItemsOf(tier, makers), UnitsOf(hull), LabelOf(tier));
    }

    /// <summary>The reference price of a gate item: the makers' gate price, else the exotic or relic
    /// material's price per unit, else 0.</summary>
    public static double Reference(string item, MakerCatalog makers)
    {
        // The makers' gate price wins over any exotic or relic price for the same item name.
        if (makers.GateItems.TryGetValue(item, out var p)) return p;
        var ex = ExoticMaterials.Find(item);
        return ex?.PricePerUnit ?? RelicMaterials.Find(item)?.PricePerUnit ?? 0;
    }

    /// <summary>The gate's CREDIT VALUE: its units priced at the cheapest item's reference price.
    /// Returns 0 when the line has no items.</summary>
    public static long Value(
        HullGateLine line,
        MakerCatalog makers) =>
        line.Items.Count == 0
            ? 0L
            : (long)Math.Round(line.Units * line.Items.Min(i => Reference(i, makers)),
                MidpointRounding.AwayFromZero);

    /// <summary>What is DUE at hire — <c>max(price/2, price − gateValue)</c>, one floor.</summary>
    public static long Credits(long price, long gateValue) => Math.Max(price / 2, price - gateValue);

    /// <summary>The SOURCING COST of a feed line: <c>⌈price × units × 1.1⌉</c>,
    /// float-tolerant.</summary>
    public static long SourcingCost(double quantity, double price) =>
        (long)Math.Ceiling(price * quantity * SourcingMarkup - 1e-6);

    /// <summary>The yard's BUILD TIME for a hull: the hull's recipe seconds × the yard factor
    /// (<see cref="YardFactor"/>) × the rule (<see cref="IndustryRules.RootK"/>), rounded up. A hull with
    /// no recipe takes <c>3.1^(tier − 1)</c> hours × the yard factor.</summary>
    public static TimeSpan BuildTime(HullDef hull)
    {
        var r = CraftingCatalog.Default.HullRecipe(WornHulls.RootId(hull.Id));
        // Recipe time rounds up to whole seconds. Without a recipe, tier 3 takes 3.1² = 9.61
        // hours; the Max keeps tiers 0 and 1 at one hour.
        return r != null ? TimeSpan.FromSeconds(Math.Ceiling(r.Seconds * YardFactor * IndustryRules.RootK(r)))
            : TimeSpan.FromHours(Math.Pow(3.1, Math.Max(0, hull.Tier - 1)) * YardFactor);
    }

    /// The delay before a hull can be replaced: 24 hours from tier 5 up, otherwise none.
    public static TimeSpan ReplacementDelay(int hullTier) =>
        hullTier >= 5 ? TimeSpan.FromHours(24) : TimeSpan.Zero;
}
