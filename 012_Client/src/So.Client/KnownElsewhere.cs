using So.Sim.Economy;
using So.Sim.Skills;
using So.Sim.World;

namespace So.Client;

/// <summary>
/// What the pilot knows of ships, crafts and trade, away from the port that has them.
///
/// Ports file what is SOLD, not how to get it: the matter bills at Haven publish commodity
/// buy/sell prices, but every module and craft is buy-only, so neither is readable as a new
/// way to MAKE a thing. This section's whole job is to say, truthfully, that the module or
/// the hull or the commodity is also out there beyond this bulletin, and to say where and
/// at what cost. Pure reads over the markets the pilot knows of: no table a remote market
/// would need at the current system.
/// </summary>
internal static class KnownElsewhere
{
    /// <summary>One module a known marketplace fits for sale, and where.</summary>
    public sealed record ModuleSale(string Module, string Port, int Jumps, long Price, uint SystemId);

    /// <summary>One port turning a commodity, and where.</summary>
    public sealed record CommodityPlace(string Port, uint SystemId, int Jumps, double Price);

    /// <summary>
    /// Every module-maker line at a known marketplace other than the one this pilot stands in,
    /// least jumps first. One row per module: a module fitted at two exchanges is kept at the
    /// nearer, then the cheaper. Ordinal order by name makes it deterministic.
    /// </summary>
    public static IReadOnlyList<ModuleSale> Modules(Galaxy galaxy, IReadOnlyList<MarketSpec> markets,
        IReadOnlySet<uint> known, uint hereSystem, uint hereBody)
    {
        // A system outside the galaxy's count has no hop table to read, so nothing is listed.
        if (hereSystem >= galaxy.AllCount) return [];
        var hops = galaxy.Hops(hereSystem);
        var best = new Dictionary<string, ModuleSale>(StringComparer.Ordinal);
        foreach (var m in markets)
        {
            if (!known.Contains(m.SystemId)) continue;
            // Only the marketplace the pilot stands in is skipped. Another body in the same system
            // still counts, at zero jumps.
            if (m.SystemId == hereSystem && m.BodyId == hereBody) continue;
            // A negative hop count means the system is unreachable. The length test keeps the
            // index inside the hop table.
            if (m.SystemId >= hops.Length || hops[m.SystemId] < 0) continue;
            int jumps = hops[m.SystemId];
            foreach (var ml in m.Makers)
            {
                var row = new ModuleSale(ml.Module, m.Name, jumps, ml.Price, m.SystemId);
                // Tuples compare jumps first, then price. So (1, 900) beats (2, 100), and (2, 450)
                // beats (2, 500). A tie keeps the market met first.
                if (best.TryGetValue(ml.Module, out var cur) && (jumps, ml.Price).CompareTo(
                        (cur.Jumps, cur.Price)) >= 0)
                {
                    continue;
                }
                best[ml.Module] = row;
            }
        }
        return [.. best.Values.OrderBy(v => v.Jumps).ThenBy(v => v.Price)
            .ThenBy(v => v.Module, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Where a commodity line trades at other known ports, within <paramref name="reach"/>
    /// jumps. Sell role reads the bid (a hauler looking for a buyer), highest first; buy
    /// role the ask, lowest first. A price is only shown for a line the port actually has.
    /// </summary>
    public static IReadOnlyList<CommodityPlace> Commodity(Galaxy galaxy, IReadOnlyList<MarketSpec> markets,
        IReadOnlySet<uint> known, uint hereSystem, uint hereBody, string commodity, bool sell, int reach,
        int take = 3)
    {
        // A reach of zero, meaning no trade-routes rank, always gives an empty list.
        if (reach <= 0 || hereSystem >= galaxy.AllCount) return [];
        var hops = galaxy.Hops(hereSystem);
        var all = new List<CommodityPlace>();
        foreach (var m in markets)
        {
            if (!known.Contains(m.SystemId)) continue;
            if (m.SystemId == hereSystem && m.BodyId == hereBody) continue;
            if (m.SystemId >= hops.Length || hops[m.SystemId] < 0 || hops[m.SystemId] > reach) continue;
            var line = m.Lines.FirstOrDefault(l => l.Commodity.Id == commodity);
            // A missing line and a zero or negative price both fall to the price test below, so
            // such a port is never shown.
            double price = line == null ? 0 : sell ? line.BidRef : line.Ask;
            if (price > 0) all.Add(new CommodityPlace(m.Name, m.SystemId, hops[m.SystemId], price));
        }
        // Among equal prices, the nearer port comes first.
        var ordered = sell
            ? all.OrderByDescending(p => p.Price).ThenBy(p => p.Jumps)
            : all.OrderBy(p => p.Price).ThenBy(p => p.Jumps);
        // Port name settles the last ties, so `take` cuts the same rows every time.
        return [.. ordered.ThenBy(p => p.Port, StringComparer.Ordinal).Take(take)];
    }

    /// <summary>
    /// How far the pilot's trade reports reach in jumps. Zero is an honestly empty section,
    /// naming the skill those reports come from, never a fabricated line.
    /// </summary>
    public static int CommodityReach(SkillSet? skills) =>
        (skills?.LiveRank("commerce.trade_routes") ?? 0) switch { >= 3 => 20, 2 => 10, 1 => 5, _ => 0 };
}
