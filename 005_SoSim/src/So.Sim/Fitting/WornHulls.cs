using So.Sim.Combat;
using So.Sim.Fleet;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Fitting;

/// <summary>
/// Condition-marked hulls: eligible plain hulls have <see cref="Mark"/>
/// instances — 0.6× price, thrust and defenses at 0.95×. Derived once per
/// plain record; an overhaul restores the plain hull for the price difference
/// plus a surcharge.
/// </summary>
public static class WornHulls
{
    public const string Mark = "~worn";
    public const double ConditionShare = 0.6;
    public const double Wear = 0.95;
    public const double OverhaulSurcharge = 0.05;

    /// <summary>Seeded references offered per (system, body, week).</summary>
    public const int SeededLines = 2;

    /// <summary>The highest tier drawn into the seeded worn lines.</summary>
    public const int SeededTierMax = 2;

    /// <summary>
    /// Any id ending in Mark counts as worn. RootId strips exactly Mark.Length characters.
    /// </summary>
    public static bool IsWorn(string hullId) => hullId.EndsWith(Mark, StringComparison.Ordinal);

    public static bool IsWorn(HullDef hull) => IsWorn(hull.Id);

    /// <summary>The plain hull id under a worn id, or the id itself.</summary>
    public static string RootId(string hullId) => IsWorn(hullId) ? hullId[..^Mark.Length] : hullId;

    /// <summary>The plain hull under a worn record, or the hull itself.</summary>
    public static HullDef Root(HullDef hull)
        => IsWorn(hull) ? Hulls.Find(RootId(hull.Id)) ?? hull : hull;

    /// <summary>
    /// Eligibility for a condition line: a plain tier 1–5 hull that is
    /// buyable, not limited, and sold by some seller other than the tasting hall.
    /// </summary>
    public static bool Eligible(HullDef hull)
        => !IsWorn(hull)
           && hull.Tier is >= 1 and <= 5
           && Shipyards.Buyable(hull)
           && !hull.Limited
           && hull.Sellers.Any(s => s != "tasting_hall");

    /// <summary>The worn record of a plain eligible hull, or null.</summary>
    public static HullDef Of(HullDef plain)
        => Eligible(plain) ? Derived.GetOrAdd(plain, Derive) : null;

    /// <summary>Catalog lookup: worn refs resolve off <paramref name="plain"/>.</summary>
    internal static HullDef Resolve(string id, Func<string, HullDef> plain)
        => IsWorn(id) && plain(RootId(id)) is { } root ? Of(root) : null;

    /// <summary>
    /// Entries are keyed by reference, so each plain instance is derived once and later calls
    /// return the same worn instance. An equal but distinct record gets its own copy. Entries are
    /// never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<HullDef, HullDef> Derived = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// For example, price 12,345 becomes 7,407. Only the shield, armour and hull maxima wear. Other
    /// Defenses fields are copied unchanged.
    /// </summary>
    private static HullDef Derive(HullDef h) => h with
    {
        Id = h.Id + Mark,
        Name = h.Name + " (worn)",
        Price = (long)Math.Round(h.Price * ConditionShare, MidpointRounding.AwayFromZero),
        FittedThrust = h.FittedThrust * Wear,
        Defenses = h.Defenses with { ShieldMax = h.Defenses.ShieldMax * Wear, ArmourMax = h.Defenses.ArmourMax * Wear, HullMax = h.Defenses.HullMax * Wear },
    };

    /// <summary>The overhaul ledger price Δ: plain price − the hull's own price, +5% of plain.</summary>
    public static long OverhaulPrice(HullDef hull)
    {
        // A plain hull costs nothing to overhaul.
        if (!IsWorn(hull)) return 0;
        var plain = Root(hull);
        // The 1e-9 slack keeps float error on exact products from adding a whole unit. For
        // example, plain 10,000 with worn 6,000 gives 4,000 + 500 = 4,500.
        return plain.Price - hull.Price + (long)Math.Ceiling(plain.Price * OverhaulSurcharge - 1e-9);
    }

    /// <summary>
    /// One poll's worn lines for a body: up to <see cref="SeededLines"/> worn
    /// records of eligible stock up to <see cref="SeededTierMax"/>, drawn from a
    /// SplitMix hash of system, body and market week.
    /// </summary>
    public static IReadOnlyList<HullDef> Seeded(IEnumerable<HullDef> stock, uint system, uint body, long week)
    {
        // Sorting by ordinal id makes the draw independent of stock order, so the same system,
        // body and week always give the same lines.
        var pool = stock.Where(h => h.Tier <= SeededTierMax && Eligible(h)).OrderBy(h => h.Id, StringComparer.Ordinal).ToList();
        // System fills the high 32 bits and body the low 32, so distinct pairs never share a key.
        // The first argument is a fixed salt.
        var hash = new SplitMix(SplitMix.Mix(0x5553_4544, ((ulong)system << 32) | body, (ulong)week));
        var offered = new List<HullDef>(SeededLines);
        // A small or empty pool yields fewer than SeededLines offers, possibly none.
        while (offered.Count < SeededLines && pool.Count > 0)
        {
            var index = (int)(hash.Next() % (ulong)pool.Count);
            if (Of(pool[index]) is { } worn) offered.Add(worn);
            // Drawing without replacement means each hull is offered at most once.
            pool.RemoveAt(index);
        }
        return offered;
    }

    /// <summary>The market week: <c>floor(unix/604800)</c>.</summary>
    public static long WeekOf(long unix) => unix / 604800;
}
