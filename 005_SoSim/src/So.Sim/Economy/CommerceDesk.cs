using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Fleet;
using So.Sim.Strategy;

namespace So.Sim.Economy;

/// <summary>
/// Trader's desks: order and ore desks, shipping trust, cargo runs and
/// market intelligence, all server-side. These are pure policies; Sim.cs
/// supplies authored state, saved items and UI projections.
/// </summary>
public static class CommerceDesk
{
    public const string AuctionsId = "commerce.auctions";
    public const string OreTradingId = "commerce.ore_trading";
    public const string ShippingDeskId = "commerce.shipping_desk";
    public const string TradeRoutesId = "commerce.trade_routes";
    public const string RouteRiskId = "commerce.route_risk";
    public const string MarketIntelligenceId = "commerce.market_intelligence";
    public const string MaterialOrders = "market_orders_materials";
    public const int MaxWatch = 10;
    public const int MaxWatchLength = 32;
    public const long RaidWindowSeconds = 3600; // one hour
    public const double ShippingCut = 0.05; // rank 3: five percent off fees
    public const double TrendThreshold = 0.02; // 2% over the period
    public const int Legs = 3; // legs kept for a route listing
    public const double HintStep = 0.05; // cached estimates stay coarse

    public readonly record struct Seen(uint System, uint Body, string Item, double Ask, double Bid,
        long SeenHour = -1);
    public readonly record struct Leg(string Item, uint FromSystem, uint FromBody, uint ToSystem, uint ToBody,
        double Buy, double Sell, double Profit, int Jumps, long BuySeenHour = -1,
        long SellSeenHour = -1);

    /// <summary>A good is a material when the catalog marks it so or its id
    /// starts with "mat.".</summary>
    public static bool IsMaterial(string item)
    {
        var c = EconomyCatalog.Default.Find(item);
        return c is { IsMaterial: true } || item.StartsWith("mat.", StringComparison.Ordinal);
    }

    /// <summary>How many orders a new item may hold. A material item gets the
    /// whole bonus; any other item gets at most as much bonus as there are open
    /// material orders.</summary>
    public static int OrderLimit(string item, int local, int bonus,
        IEnumerable<string?> openItems)
        => bonus <= 0 ? local :
           IsMaterial(item) ? local + bonus :
           local + Math.Min(bonus, openItems.Count(i => i is not null && IsMaterial(i)));

    /// <summary>The load push as a hint: exact when asked for, otherwise
    /// rounded to the nearest HintStep.</summary>
    public static double LoadHint(Market market, int line, DemandKeys who,
        double tonnes, bool exact)
    {
        double push = LoadPush(market, line, who, tonnes);
        // Math.Round rounds halves to even. For example, 0.137 becomes 0.15, and 0.125 (2.5 steps)
        // becomes 0.10.
        return exact ? push : Math.Round(push / HintStep) * HintStep;
    }

    /// <summary>How much selling another load of this size pushes the bid down,
    /// as a fraction of the unloaded bid: 1 - bid(2 x tonnes) / bid(0), clamped
    /// to [0, 1]. Zero for empty loads or a market that does not bid.</summary>
    public static double LoadPush(Market market, int line, DemandKeys who, double tonnes)
    {
        if (tonnes <= 1e-9) return 0;
        double @base = market.BidPerTonne(line, who, 0, 1.0);
        // For example, a base bid of 200 that drops to 150 at twice the tonnage gives 0.25.
        return @base <= 0 ? 0 : Math.Clamp(1 - market.BidPerTonne(line, who, 2 * tonnes, 1.0) / @base, 0, 1);
    }

    /// <summary>The hull's reach, one tier per rank: none at rank 0, then 5,
    /// 10 and 20 jumps.</summary>
    public static int RouteJumps(int rank)
        => rank >= 3 ? 20 : rank >= 2 ? 10 : rank >= 1 ? 5 : 0;

    /// <summary>A job fill's fee under the shipping-trust trade-off: rank 3
    /// pays five percent less, through the same quote and the same ledger
    /// entry. Fees are whole cr, so a fraction of a credit rounds up.</summary>
    public static double ShippingFactor(int rank) => rank >= 3 ? Math.Max(0.8, 1 - CommerceDesk.ShippingCut) : 1;
    /// <summary>
    /// For example, a fee of 101 becomes 95.95, which rounds up to 96. The 1e-9 stops float noise
    /// above a whole number from charging one credit more.
    /// </summary>
    public static long ShippingFee(long fee, int rank)
        => rank < 3 ? fee : (long)Math.Ceiling(fee * ShippingFactor(rank) - 1e-9);

    /// <summary>Leg construction is pure history work: seen ask, seen bid, the
    /// net after sale fee and projected fuel. Most profitable first.</summary>
    public static IReadOnlyList<Leg> BestLegs(IEnumerable<Seen> seen, Func<uint, uint, int> jumps,
        int maxJumps, bool costs, double saleFee, double fuelPerTonneJump)
    {
        var legs = new List<Leg>();
        // seen is materialised once, and items are walked in ordinal order so every server builds
        // the same list.
        foreach (var group in seen.ToList().GroupBy(l => l.Item, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var buys = group.Where(l => l.Ask > 0).ToList();
            var sells = group.Where(l => l.Bid > 0).ToList();
            foreach (var from in buys)
            {
                foreach (var to in sells)
                {
                    // Only the same body is skipped; two bodies in one system can still form a
                    // leg.
                    if (from.System == to.System && from.Body == to.Body) continue;
                    int j = jumps(from.System, to.System);
                    // A negative jump count means the systems are not connected.
                    if (j < 0 || j > maxJumps) continue;
                    double profit = to.Bid - from.Ask;
                    // For example, ask 100, bid 130, fee 0.05, fuel 2 and 3 jumps give 30 - 6.5 -
                    // 6 = 17.5.
                    if (costs) profit -= to.Bid * saleFee + fuelPerTonneJump * j;
                    if (profit > 1e-9)
                        legs.Add(new Leg(group.Key, from.System, from.Body,
                            to.System, to.Body, from.Ask, to.Bid, profit, j,
                            from.SeenHour, to.SeenHour));
                }
            }
        }
        // The full tie-break order keeps equal-profit legs stable, and only the top Legs are kept.
        return legs.OrderByDescending(l => l.Profit).ThenBy(l => l.FromSystem)
                   .ThenBy(l => l.FromBody).ThenBy(l => l.ToSystem)
                   .ThenBy(l => l.ToBody).ThenBy(l => l.Item, StringComparer.Ordinal)
                   .Take(Legs).ToList();
    }

    /// <summary>Fixed, server-side price direction for media wires. A stable
    /// authored table keeps generation deterministic.</summary>
    public static IReadOnlyList<(string Item, int Sign)> HeadlineGoods(NewsKind kind)
    {
        // War goods are sorted by ordinal id so each wire lists them in the same order.
        string[] war = EconomyCatalog.Default.Commodities.Where(c => c.War)
            .Select(c => c.Id).OrderBy(i => i, StringComparer.Ordinal).ToArray();
        return kind switch
        {
            NewsKind.WarDeclared or NewsKind.FrontShifted or NewsKind.Uprising
                or NewsKind.Breakaway or NewsKind.Fallen =>
                war.Select(i => (i, 1)).ToArray(),
            NewsKind.Peace or NewsKind.Crushed or NewsKind.Concessions =>
                war.Select(i => (i, -1)).ToArray(),
            NewsKind.Colony => ColonyRuns.Upkeep.Select(i => (i, 1)).ToArray(),
            _ => System.Array.Empty<(string, int)>(),
        };
    }

    /// <summary>Trend arrow from JSONL points: at least two points, 2% move.</summary>
    public static int Trend(IReadOnlyList<PriceBook.Point> points, long nowHour)
    {
        if (points.Count < 2) return 0;
        var now = points[^1];
        // When no point is 24 hours old, the struct default (Hour 0, Bid 0) comes back and the
        // first point is used instead. A real point with hour 0 and bid 0 also falls back.
        var day = points.LastOrDefault(p => p.Hour <= nowHour - 24);
        if (day.Hour == 0 && day.Bid == 0) day = points[0];
        if (day.Bid <= 0 || now.Hour == day.Hour) return 0;
        double change = now.Bid / day.Bid - 1;
        // For example, a bid going from 100 to 102 is a change of exactly 0.02, which counts as
        // up.
        return change >= TrendThreshold ? 1 : change <= -TrendThreshold ? -1 : 0;
    }

    public static bool Matches(string filter, string title,
        IEnumerable<(string Item, string Label)> items)
    {
        string f = filter.Trim();
        // A blank filter matches nothing; otherwise this is a case-insensitive substring test on
        // the title, item ids and labels.
        return f.Length > 0 && (title.Contains(f, StringComparison.OrdinalIgnoreCase)
            || items.Any(i => i.Item.Contains(f, StringComparison.OrdinalIgnoreCase)
                || i.Label.Contains(f, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Watch-list cleaning: trimmed non-empty filters, deduplicated,
    /// up to MaxWatch, each MaxWatchLength or shorter; null when the filters do
    /// not fit, so the board keeps its stored list.</summary>
    public static string[]? CleanWatch(IEnumerable<string> filters)
    {
        // The first spelling of each case-insensitive duplicate is kept.
        var cleaned = filters.Select(f => f.Trim()).Where(f => f.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Any excess rejects the whole list rather than truncating it.
        return cleaned.Length <= MaxWatch && !cleaned.Any(f => f.Length > MaxWatchLength)
            ? cleaned : null;
    }

    /// <summary>May a shipping desk bid for a lot? You need to be docked there
    /// unless you hold rank 3 and have visited the system.</summary>
    public static bool MayBid(int rank, bool dockedThere, bool visitedSystem)
        => dockedThere || rank >= 3 && visitedSystem;
}
