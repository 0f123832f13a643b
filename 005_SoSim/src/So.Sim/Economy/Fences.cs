using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using So.Sim.Social;
using So.Sim.World;

namespace So.Sim.Economy;

/// <summary>§4: per-spawn fence placement and pricing. Each eligible market body
/// gets one deterministic roll, and the galaxy's <c>FenceMap</c> is built once
/// per (galaxy, catalog) pair. A fence carries hidden, fence-marked lines for
/// contraband goods the market itself does not stock.</summary>
public static class Fences
{
    /// <summary>
    /// The salt gives the fence roll its own stream for each (system, body) pair. Changing it
    /// reshuffles every fence placement.
    /// </summary>
    private const ulong Salt = 0x46454E4345UL;

    /// <summary>The shared per-spawn probability ceiling (§23.9 constant).</summary>
    public const double Cap = 0.75;

    /// <summary>Sting gap-fill reach: hops to the nearest existing fence.</summary>
    public const int Reach = 3;

    /// <summary>A sting's fine payout, 30% of the fine paid.</summary>
    public const double StingFineShare = 0.3;

    /// <summary>Fencing-skill bonus to the fenced-goods bid.</summary>
    public const double FencingBidBonus = 0.05;

    /// <summary>The fencing service id.</summary>
    public const string FencingId = "commerce.fence";

    /// <summary>The ban length after a sting.</summary>
    public static readonly TimeSpan StingBan = TimeSpan.FromDays(7);

    /// <summary>
    /// Keyed by catalog, then by galaxy, so a map lives only as long as both keys. A new catalog or
    /// galaxy instance gets a fresh build.
    /// </summary>
    private static readonly ConditionalWeakTable<EconomyCatalog, ConditionalWeakTable<Galaxy, FenceMap>> Built = new();

    /// <summary>The galaxy's fence map — built once per (galaxy, catalog) pair.</summary>
    public static FenceMap Of(Galaxy galaxy, EconomyCatalog catalog)
        => Built.GetValue(catalog, _ => new()).GetValue(galaxy, g => Build(g, catalog));

    /// <summary>The base chance a market's class carries (§4.2); the cap is
    /// applied in <see cref="Chance"/>.</summary>
    public static double BaseChance(MarketClass cls) => cls switch
    {
        MarketClass.Outpost => 0.10,
        MarketClass.Colony => 0.20,
        MarketClass.Port => StingFineShare,
        MarketClass.Hub => 0.45,
        _ => 0.60,
    };

    /// <summary>The people channel by origin: AI and organic markets scale the
    /// chance down, any other origin leaves it as it is.</summary>
    public static double PeopleFactor(string origin) => origin switch
    {
        "ai" => 0.7,
        "organic" => 0.85,
        _ => 1.0,
    };

    /// <summary>The §4.3 target mix per people-set.</summary>
    public static double TargetShare(string origin) => origin switch
    {
        "ai" => 0.20,
        "organic" => 0.25,
        _ => 1.0 / 3.0,
    };

    /// <summary>The fence chance for one spawn: class base, station × tag ×
    /// quiet × high-security factors, then the people channel — all under the
    /// shared cap.</summary>
    public static double Chance(StarSystem system, SystemBody body, MarketClass cls, string origin)
    {
        var tags = MarketBuilder.Tags(system, body, cls);
        var chance = BaseChance(cls);
        if (body.Kind == BodyKind.Station) chance *= 1.25;
        if (tags.Contains("mining") || tags.Contains("industrial")) chance *= 1.2;
        if (MarketBuilder.IsQuiet(system.Archetype)) chance *= 1.3;
        // The 1e-9 slack lets a security stored just under 0.9 still count as high. Cap doubles
        // here as the multiplier.
        if (system.Security >= 0.9 - 1e-9) chance *= Cap;
        // The cap applies after the people factor. A Hub station with a mining tag in a quiet
        // system gives 0.45×1.25×1.2×1.3 = 0.8775, which caps to 0.75 for other origins; for "ai"
        // it gives 0.8775×0.7 ≈ 0.614, under the cap.
        return Math.Min(Cap, chance * PeopleFactor(origin));
    }

    /// <summary>The spawn roll: <c>SplitMix(system, body, Salt)</c> — one draw,
    /// the comparison happens in the build.</summary>
    public static double Roll(uint system, uint body)
        => new SplitMix(SplitMix.Mix(system, body, Salt)).NextDouble();

    /// <summary>§4.5 place multiplier for the fenced-goods bid.</summary>
    public static double Premium(PicketPlace place) => place switch
    {
        PicketPlace.InnerCore => 1.15,
        PicketPlace.Capital => 1.35,
        _ => 1.0,
    };

    /// <summary>The place multiplier for a good's class: only classes the law
    /// confiscates carry the premium, all others stay at one.</summary>
    public static double Premium(PicketPlace place, int contrabandClass)
        => LawRules.Confiscated(contrabandClass) ? Premium(place) : 1.0;

    /// <summary>The sting base chance by place (§4.6).</summary>
    public static double StingBase(PicketPlace place) => place switch
    {
        PicketPlace.InnerCore => 0.04,
        PicketPlace.Capital => 0.06,
        _ => 0.02,
    };

    /// <summary>The §4.6 sting chance: base by place, scaled up to three times
    /// as demand falls, cut by a quarter per fencing rank (up to two).</summary>
    public static double StingChance(PicketPlace place, double demand, int fencingRank)
        => Math.Clamp(
            StingBase(place) * (1 + 2 * (1 - Math.Clamp(demand, 0, 1)))
            * (1 - 0.25 * Math.Clamp(fencingRank, 0, 2)), 0, 1);

    /// <summary>§4.11 fence room name by origin.</summary>
    public static string RoomName(string origin) => origin switch
    {
        "ai" => "lag clerk",
        "organic" => "Sour Cellar",
        _ => "fence",
    };

    /// <summary>Every fenceable good for an origin: contraband-class goods with
    /// a class in that origin, minus materials and ammo.</summary>
    public static IEnumerable<Commodity> Buys(EconomyCatalog catalog, string origin)
        => catalog.Commodities.Where(c => c is not null && !c.IsMaterial && !c.Ammo
            && c.Class == GoodClass.Contraband && c.ClassIn(origin).Length > 0);

    /// <summary>The hidden line list for one spawn: every fenceable good the
    /// market does not carry and that is not retired, bid at the contraband
    /// consumer band × price × place premium, with the market class's Qh. Each
    /// line carries the <c>Fence</c> mark.</summary>
    public static IReadOnlyList<MarketLineSpec> LinesFor(Galaxy galaxy, EconomyCatalog catalog, MarketSpec spec)
    {
        var site = Of(galaxy, catalog).At(spec.SystemId, spec.BodyId);
        // A body without a fence gets no hidden lines.
        if (site is null) return Array.Empty<MarketLineSpec>();
        var qh = catalog.Classes[spec.Class].Qh * catalog.ProtectedCoreQh;
        var retired = RetiredRows.Current;
        var lines = new List<MarketLineSpec>();
        foreach (var commodity in Buys(catalog, site.Origin))
        {
            // Fence lines only add goods the market lacks, so no commodity id appears twice in a
            // spec.
            if (spec.IndexOf(commodity.Id) >= 0) continue;
            if (retired.Is(CatalogKind.Item, commodity.Id)) continue;
            // Ask and StockMax of zero make these buy-only lines. For example, a price of 1000
            // with a 0.8 consumer band and a confiscated class at a Capital bids 1000×0.8×1.35 =
            // 1080.
            lines.Add(new MarketLineSpec(commodity,
                Ask: 0, catalog.ContrabandBand.Consumer
                    * commodity.Price * Premium(site.Place, EconomyCatalog.ClassNumber(commodity.ClassIn(site.Origin))),
                Qh: catalog.GoodsQhValue / commodity.Price * qh,
                Floor: catalog.GoodsFloor, Beta: catalog.GoodsBeta, StockMax: 0)
            { Fence = true });
        }
        return lines;
    }

    /// <summary>The spec with its fence lines appended; the spec itself when
    /// there are none.</summary>
    public static MarketSpec WithLines(Galaxy galaxy, EconomyCatalog catalog, MarketSpec spec)
    {
        var added = LinesFor(galaxy, catalog, spec);
        // The `with` copy gets a new Lines array, so the passed spec keeps its own lines.
        return added.Count == 0 ? spec : spec with
        {
            Lines = spec.Lines.Concat(added).ToArray(),
        };
    }

    /// <summary>The fence-line commodity ids at one body (§4.13); empty where
    /// no fence stands or no market is cached.</summary>
    public static IReadOnlySet<string> BackRoom(Galaxy galaxy, EconomyCatalog catalog, uint system, uint body)
    {
        // Checking the fence map first skips the market scan where no fence stands.
        if (Of(galaxy, catalog).At(system, body) is null) return new HashSet<string>();
        var market = MarketBuilder.Cached(galaxy, catalog)
            .FirstOrDefault(m => m.SystemId == system && m.BodyId == body);
        return market is null
            ? new HashSet<string>()
            : LinesFor(galaxy, catalog, market).Select(l => l.Commodity.Id).ToHashSet(StringComparer.Ordinal);
    }

    private static FenceMap Build(Galaxy galaxy, EconomyCatalog catalog)
    {
        // Eligible bodies per system: law places only (§12.1), each with its
        // chance and its spawn roll (§4.2).
        var bySystem = new Dictionary<uint, List<(MarketSpec Spec, double Chance, double Roll)>>();
        foreach (var spec in MarketBuilder.Cached(galaxy, catalog))
        {
            // Only law places are eligible; every other system never gets a fence.
            if (LawRules.PlaceOf(galaxy, spec.SystemId) == PicketPlace.None) continue;
            var system = galaxy.Find(spec.SystemId);
            if (system is null) continue;
            var body = system.Bodies.FirstOrDefault(b => b.Id == spec.BodyId);
            if (body is null) continue;
            var origin = galaxy.WebOrigin(galaxy.WebOf(spec.SystemId));
            if (!bySystem.TryGetValue(spec.SystemId, out var list)) bySystem[spec.SystemId] = list = new();
            // Chance and roll are fixed per spawn here, so later passes sort on the same numbers.
            list.Add((spec, Chance(system, body, spec.Class, origin), Roll(spec.SystemId, spec.BodyId)));
        }

        var capital = new Dictionary<uint, FenceSite>();
        var chances = new Dictionary<(uint System, uint Body), double>();

        FenceSite mkSite(MarketSpec m, string rule) => new(m.SystemId, m.BodyId,
            LawRules.PlaceOf(galaxy, m.SystemId), galaxy.WebOrigin(galaxy.WebOf(m.SystemId)), rule);

        // §4.2 capital floor first: every web capital with an eligible market
        // gets a fence at its best market (highest class, stations first, then
        // lowest body id).
        foreach (var (id, _) in bySystem.Where(kv => galaxy.IsWebCapital(kv.Key)))
        {
            var sys = galaxy.Find(id);
            // Enum order ranks the class, and `true` sorts first under descending, so stations
            // lead. Every spec in bySystem already matched a body above, so `First` finds one.
            var pick = bySystem[id].OrderByDescending(x => x.Spec.Class)
                .ThenByDescending(x => sys.Bodies.First(b => b.Id == x.Spec.BodyId).Kind == BodyKind.Station)
                .ThenBy(x => x.Spec.BodyId).First();
            capital[id] = mkSite(pick.Spec, "capital");
        }

        if (bySystem.Count > 0)
        {
            // Per-web coverage: in descending roll^(1/chance) order take spawns
            // while the web's fences are below round(share × the web's
            // eligible-spawn count), one fence per system.
            foreach (var web in bySystem.Values.SelectMany(l => l).GroupBy(x => galaxy.WebOf(x.Spec.SystemId)).OrderBy(w => w.Key))
            {
                var list = web.ToList();
                // Chances are kept for every eligible spawn, not only the ones that get a fence.
                foreach (var x in list) chances[(x.Spec.SystemId, x.Spec.BodyId)] = x.Chance;
                // Math.Round rounds half to even by default. For example, 0.25×10 = 2.5 becomes 2,
                // and 0.2×12 = 2.4 becomes 2.
                var target = (int)Math.Round(TargetShare(galaxy.WebOrigin(web.Key)) * list.Count);
                // Capital fences count toward the web's target, so a web whose capitals already
                // meet it takes no roll fences.
                var owned = capital.Values.Count(f => galaxy.WebOf(f.System) == web.Key);
                // Raising the roll to 1/chance favours likelier spawns. A roll of 0.5 keys 0.25 at
                // chance 0.5, but 0.0625 at chance 0.25.
                foreach (var pick in list.OrderByDescending(x => Math.Pow(x.Roll, 1 / x.Chance)).ThenBy(x => x.Spec.SystemId).ThenBy(x => x.Spec.BodyId))
                {
                    if (owned >= target) break;
                    // One fence per system: a taken system is skipped without using up the target.
                    if (capital.ContainsKey(pick.Spec.SystemId)) continue;
                    capital[pick.Spec.SystemId] = mkSite(pick.Spec, "roll");
                    owned++;
                }
            }

            // Gap fill: a law-place system with no fence within Reach hops gets
            // one at the nearest system with an eligible market and no fence,
            // on its highest-chance body; the per-web target is waived here.
            for (var from = 0U; from < (uint)galaxy.AllCount; from++)
            {
                if (!galaxy.Exists(from) || LawRules.PlaceOf(galaxy, from) == PicketPlace.None) continue;
                // The key set is rebuilt for each system, so a gap fence placed for a lower id
                // already covers later systems.
                if (Near(galaxy, from, capital.Keys.ToHashSet(), Reach)) continue;
                var seen = new HashSet<uint> { from };
                var frontier = new List<uint> { from };
                MarketSpec? found = null;
                // Hop 0 tests the system itself. The search stops at 64 hops, on an empty
                // frontier, or at the first find.
                for (var hop = 0; hop <= 64 && frontier.Count > 0 && found is null; hop++)
                {
                    // Ascending ids pick the same system each run. The `break` leaves only this
                    // scan; the loop condition then stops the search.
                    foreach (var id in frontier.OrderBy(x => x))
                        if (!capital.ContainsKey(id) && bySystem.TryGetValue(id, out var l) && l.Count > 0)
                        { found = l.OrderByDescending(x => x.Chance).ThenBy(x => x.Spec.BodyId).First().Spec; break; }
                    var next = new List<uint>();
                    foreach (var id in frontier) foreach (var n in galaxy.JumpNeighbours(id)) if (seen.Add(n)) next.Add(n);
                    frontier = next;
                }
                // When nothing is found within the bound, the system stays without a fence.
                if (found is not null) capital[found.SystemId] = mkSite(found, "gap");
            }
        }

        return new FenceMap(capital.Values.OrderBy(f => f.System).ToList(), chances);
    }

    /// <summary>Whether any target system sits inside the hop radius of <paramref name="from"/>.</summary>
    public static bool Near(Galaxy galaxy, uint from, IReadOnlySet<uint> targets, int hops)
    {
        // A target at the start counts as zero hops.
        if (targets.Contains(from)) return true;
        var seen = new HashSet<uint> { from };
        var frontier = new List<uint> { from };
        for (var hop = 1; hop <= hops; hop++)
        {
            var next = new List<uint>();
            foreach (var id in frontier)
                foreach (var n in galaxy.JumpNeighbours(id))
                {
                    if (!seen.Add(n)) continue;
                    if (targets.Contains(n)) return true;
                    next.Add(n);
                }
            frontier = next;
        }
        return false;
    }

    /// <summary>Hops from a system to the nearest fence system by BFS over the
    /// jump graph; 0 if it is one, -1 beyond the reach cap.</summary>
    public static int JumpsToFence(Galaxy galaxy, FenceMap map, uint from, int max = 64)
    {
        // A system holding a fence is 0 hops away. Breadth-first order makes the first hop that
        // finds one the shortest.
        if (map.InSystem(from) is not null) return 0;
        var seen = new HashSet<uint> { from };
        var frontier = new List<uint> { from };
        for (var hop = 1; hop <= max && frontier.Count > 0; hop++)
        {
            var next = new List<uint>();
            foreach (var id in frontier)
                foreach (var n in galaxy.JumpNeighbours(id))
                {
                    if (!seen.Add(n)) continue;
                    if (map.InSystem(n) is not null) return hop;
                    next.Add(n);
                }
            frontier = next;
        }
        // This is also returned when the frontier empties before max hops, meaning no fence is
        // reachable.
        return -1;
    }
}
