using So.Sim.Mining;

namespace So.Sim.Crafting;

/// <summary>Tier lines: a price in units of a tier, paid from any of that tier's raw materials.</summary>
public static class TierLines
{
    /// <summary>
    /// An unknown item is tier 0, whose raw list is empty.
    /// </summary>
    public static int TierOf(string item) => ExoticMaterials.Find(item)?.Tier ?? RelicMaterials.Find(item)?.Tier ?? 0;

    /// <summary>A tier's raw materials, cheapest first: exotics for T3 and T4, relics for T5 and T6.</summary>
    public static IReadOnlyList<string> RawOf(int tier) => tier switch
    {
        3 or 4 => ExoticMaterials.All.Where(m => m.Tier == tier).OrderBy(m => m.PricePerUnit).ThenBy(m => m.Id, StringComparer.Ordinal).Select(m => m.Id).ToArray(),
        5 or 6 => RelicMaterials.OfTier(tier).OrderBy(m => m.PricePerUnit).ThenBy(m => m.Id, StringComparer.Ordinal).Select(m => m.Id).ToArray(),
        _ => [],
    };

    public static string Name(int tier) => $"M{tier}";

    /// <summary>Tier units you can pay: the sum of everything you hold of the tier's raws.</summary>
    public static double Count(int tier, Func<string, double> have) => RawOf(tier).Sum(i => Math.Max(0, have(i)));

    /// <summary>Which raws pay the units out of your hold, cheapest first. <c>null</c> = short. Lines come in stable order so a save reproduces.</summary>
    public static IReadOnlyList<(string Item, double Units)>? Resolve(int tier, double units, Func<string, double> have)
    {
        // Zero, negative and NaN amounts need nothing and give an empty list, not null.
        if (!(units > 0)) return [];
        var need = units;
        var lines = new List<(string Item, double Units)>();
        foreach (var item in RawOf(tier))
        {
            // Negative holdings count as zero.
            var take = Math.Min(need, Math.Max(0, have(item)));
            // The 1e-9 tolerance absorbs rounding: needing 3 with 2.5 and 1 held takes 2.5, then
            // 0.5.
            if (take <= 1e-9) continue;
            lines.Add((item, take));
            need -= take;
            if (need <= 1e-9) return lines;
        }
        // Lines gathered before running short are dropped.
        return null;
    }

    /// <summary>Pay several tiers at once. <c>null</c> = some line is short.</summary>
    public static IReadOnlyList<(string Item, double Units)>? ResolveAll(IEnumerable<(int Tier, double Units)> lines, Func<string, double> have)
    {
        var all = new List<(string Item, double Units)>();
        foreach (var (tier, units) in lines)
        {
            var got = Resolve(tier, units, have);
            // The first short tier makes the whole payment null.
            if (got is null) return null;
            all.AddRange(got);
        }
        return all;
    }
}
