using So.Sim.Encounters;
using So.Sim.Territory;
using So.Sim.World;

namespace So.Sim.Science;

/// <summary>Where on a body a find sits.</summary>
public enum WorldSiteKind : byte
{
    /// <summary>Open ground, or the open field — some of these find something.</summary>
    Grid,
    /// <summary>Bag the remains of an earlier find.</summary>
    Preserve,
    /// <summary>Dig it out.</summary>
    Dig,
    /// <summary>Study the thing.</summary>
    Anomaly,
    /// <summary>Still under UC seal. Needs a Space Work Order at full rank.</summary>
    Sealed,
}

/// <summary>A visited world that opens up sites: its system, its anchor body, its sites.</summary>
public sealed record ScienceWorld(uint System, uint Body, IReadOnlyList<WorldSite> Sites);

/// <summary>One site: its index on the world and its kind.</summary>
public sealed record WorldSite(int Index, WorldSiteKind Kind);

/// <summary>Science Worlds — visited bodies open up bag/dig/anomaly/sealed sites.</summary>
public static class ScienceWorlds
{
    /// <summary>Body, site and variant packed into one object id.</summary>
    public static uint ObjectId(uint body, int site, int variant) =>
        body * 64u + (uint)(site * 4) + (uint)variant;
    /// <summary>
    /// Decode inverts ObjectId only while site is 0..15 and variant is 0..3; outside those ranges
    /// the fields bleed into each other. Example: body 3, site 2, variant 1 packs to 3*64 + 8 + 1 =
    /// 201, and 201 decodes back to (3, 2, 1).
    /// </summary>
    public static (uint Body, int Site, int Variant) Decode(uint id) =>
        (id / 64u,
         (int)(id % 64u / 4u),
         (int)(id % 4u));

    /// <summary>
    /// Both the placement draw and the site list draw from this salt, so changing it moves every
    /// world and reshuffles every site list.
    /// </summary>
    private const ulong Salt = 5999719767929408580UL;

    /// <summary>
    /// Keyed by the Galaxy instance, so an entry lasts only as long as that object. Only the
    /// default numbers are ever cached here.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Galaxy, IReadOnlyList<ScienceWorld>> Cache = new();

    /// <summary>The galaxy's Science Worlds, derived every load.</summary>
    public static IReadOnlyList<ScienceWorld> Of(Galaxy galaxy, ScienceWorldNumbers? numbers = null)
    {
        var n = numbers ?? ScienceCatalog.Default.Worlds;
        // A probed galaxy shapes its budgets to its own counts — never the one cached forever.
        return numbers != null ? Place(galaxy, n) : Cache.GetValue(galaxy, g => Place(g, n));
    }

    /// <summary>
    /// Uses the default numbers, so this always reads the cached list and never a probed one.
    /// </summary>
    public static ScienceWorld? In(Galaxy galaxy, uint system) => Of(galaxy).FirstOrDefault(w => w.System == system);

    /// <summary>The budgeted placement, capped per hood where the board is uneven.</summary>
    private static List<ScienceWorld> PlaceBudget(Galaxy galaxy, ScienceWorldNumbers n)
    {
        // Two trials: the counting pass fixes each hood's cap; the placing pass then runs against
        // those caps. One pass when the board is even.
        var once = PlaceBudget(galaxy, n, null);
        // Caps gives null on an even board, and then the first pass is the answer.
        var capped = HoodParity.Caps(galaxy, once.Select(w => w.System));
        return capped == null ? once : PlaceBudget(galaxy, n, capped);
    }

    private static List<ScienceWorld> PlaceBudget(Galaxy galaxy, ScienceWorldNumbers n, int[]? caps)
    {
        var tally = new HoodParity.Tally(galaxy, caps);
        var budget = PlanSketch.Scaled(800, galaxy.AllCount);
        var ranked = new List<(uint Id, double Rank)>();
        foreach (var id in galaxy.OpenSpace)
        {
            if (galaxy.OpenBand(id) < n.MinBand || id == galaxy.Frontier.UndertowNode) continue;
            var region = EncounterRegions.Placement(galaxy, id);
            var weight = region is EncounterRegion.Cache or EncounterRegion.Archive ? n.DeepWeight : 1.0;
            // The same stream that gated it before ranks it now — no second draw, no gap moved.
            var rank = new SplitMix(SplitMix.Mix(galaxy.Seed ^ Salt, id)).NextDouble();
            // Raising the draw to 1/weight pushes weighted systems toward the top. Example: 0.25
            // at weight 2 ranks 0.5. The 1e-12 floor keeps a zero draw ranked above zero.
            ranked.Add((id, Math.Pow(Math.Max(rank, 1e-12), 1.0 / weight)));
        }
        var taken = new HashSet<uint>();
        var placed = new List<ScienceWorld>();
        // Ties fall back to id order, so the same seed always places the same worlds.
        foreach (var pick in ranked.OrderByDescending(r => r.Rank).ThenBy(r => r.Id))
        {
            if (placed.Count >= budget) break;
            var id = pick.Id;
            // taken holds placed worlds and every system within spacing of them.
            if (taken.Contains(id)) continue;
            var sys = galaxy.Find(id);
            if (sys == null) continue;
            var body = sys.Bodies.Where(b => b.Kind is BodyKind.Star or BodyKind.Planet
                && TerritoryRules.Claimable(b) && !b.Restricted)
                .OrderBy(b => b.Kind != BodyKind.Planet)
                .ThenBy(b => b.Id).FirstOrDefault();
            if (body == null) continue;
            // A hood already bearing its cap's worth is skipped.
            if (!tally.Take(id)) continue;
            placed.Add(new(id, body.Id, Sites(galaxy.Seed, id, n)));
            // Spacing is by jumps, not metres: a Science World is reached by jump, and a gap in jumps
            // is a gap you can see on the chart.
            var reach = new List<uint> { id };
            taken.Add(id);
            // Each pass marks one more ring of neighbours as taken. With MinSpacing 3, rings 1 and
            // 2 are blocked, so the next world is at least 3 jumps away. taken.Add skips systems
            // already seen, so each ring holds only new ones.
            for (var hop = 1; hop < n.MinSpacing; hop++)
            {
                var near = new List<uint>();
                foreach (var from in reach)
                    foreach (var to in galaxy.Neighbours(from))
                        if (taken.Add(to)) near.Add(to);
                reach = near;
            }
        }
        // Sorted by system id, so the result does not follow rank order.
        return placed.OrderBy(w => w.System).ToList();
    }

    private static List<ScienceWorld> Place(Galaxy galaxy, ScienceWorldNumbers n)
    {
        if (RegionTag.Active) return PlaceBudget(galaxy, n);
        var placed = new List<ScienceWorld>();
        var hops = new List<int[]>();
        foreach (var id in galaxy.OpenSpace)
        {
            if (galaxy.OpenBand(id) < n.MinBand || id == galaxy.Frontier.UndertowNode) continue;
            // Deep space weights up through the same stream.
            var region = EncounterRegions.Placement(galaxy, id);
            var weight = region is EncounterRegion.Cache or EncounterRegion.Archive ? n.DeepWeight : 1.0;
            // This is the same first draw that PlaceBudget ranks by, so both paths agree on each
            // system's luck. Share * weight is the chance of passing.
            if (new SplitMix(SplitMix.Mix(galaxy.Seed ^ Salt, id)).NextDouble() >= n.Share * weight) continue;
            // Spaced: no two Science Worlds closer than MinSpacing jumps, so each opening is discovered, not adjacent.
            if (hops.Any(h => id < (ulong)h.Length && h[(int)id] >= 0 && h[(int)id] < n.MinSpacing)) continue;
            var sys = galaxy.Find(id);
            if (sys == null) continue;
            // The anchor is the system's good visit point: a planet first, else a star, and only
            // claimable, unrestricted bodies.
            var body = sys.Bodies.Where(b => b.Kind is BodyKind.Star or BodyKind.Planet
                && TerritoryRules.Claimable(b) && !b.Restricted)
                .OrderBy(b => b.Kind != BodyKind.Planet)
                .ThenBy(b => b.Id).FirstOrDefault();
            if (body == null) continue;
            placed.Add(new(id, body.Id, Sites(galaxy.Seed, id, n)));
            // Jump distances are indexed by system id. A negative entry counts as unreachable and
            // never blocks.
            hops.Add(galaxy.JumpHops(id));
        }
        return placed;
    }

    /// <summary>The site list on one world: a shuffled mix of the kinds, with a seal last when there is room.</summary>
    public static IReadOnlyList<WorldSite> Sites(ulong seed, uint system, ScienceWorldNumbers n)
    {
        var rng = new SplitMix(SplitMix.Mix(seed ^ Salt, system, 0x51735));
        // The count is uniform over Sites[0]..Sites[1]. Example: [2, 5] gives 2 + r % 4, so 2..5.
        // An inverted range leaves the modulus at 1, so the count is just Sites[0].
        var count = n.Sites[0] + (int)(rng.Next() % (ulong)Math.Max(1, n.Sites[1] - n.Sites[0] + 1));
        var kinds = new List<WorldSiteKind>
        {
            WorldSiteKind.Grid, WorldSiteKind.Preserve, WorldSiteKind.Dig, WorldSiteKind.Anomaly,
        };
        for (var i = kinds.Count - 1; i > 0; i--)
        {
            var j = (int)(rng.Next() % (ulong)(i + 1));
            (kinds[i], kinds[j]) = (kinds[j], kinds[i]);
        }
        // A world that can take a seal takes one: the seal is the world's mystery, and the rest of
        // its sites are the finds.
        var seal = count >= 4;
        // There are only four kinds, so a world has at most five sites. A count of 4 gives three
        // kinds plus the seal, and a count of 3 gives three kinds and no seal.
        var picked = kinds.Take(seal ? count - 1 : count).ToList();
        if (seal) picked.Add(WorldSiteKind.Sealed);
        return picked.Select((k, i) => new WorldSite(i, k)).ToList();
    }

    /// <summary>Which sub-template a site kind draws from, by its catalog variant.</summary>
    public static string? Source(WorldSiteKind kind, int variant) => (kind, variant) switch
    {
        (WorldSiteKind.Grid, 0) => "world:grid",
        (WorldSiteKind.Preserve, 0) => "world:preserve",
        (WorldSiteKind.Preserve, 1) => "world:specimen",
        (WorldSiteKind.Dig, 0) => "world:dig_relic",
        (WorldSiteKind.Dig, 1) => "world:dig_biology",
        (WorldSiteKind.Dig, 2) => "world:dig_machine",
        (WorldSiteKind.Anomaly, 0) => "world:anomaly",
        (WorldSiteKind.Sealed, 0) => "world:sealed",
        _ => null,
    };

    /// <summary>How many catalog rows a site kind draws from.</summary>
    public static int Variants(WorldSiteKind kind) => kind switch
    {
        WorldSiteKind.Preserve => 2,
        WorldSiteKind.Dig => 3,
        _ => 1,
    };

    /// <summary>Whether this captain may run one site.</summary>
    public static bool Workable(WorldSite site, bool heldByPlayer, bool ownerSide, int swoRank, ScienceWorldNumbers n)
    {
        // A world the player does not hold: every site but the seal.
        if (!heldByPlayer) return site.Kind != WorldSiteKind.Sealed;
        if (!ownerSide) return false;
        // Clamped because SwoSites is indexed 0..3 and must hold four entries.
        var rank = Math.Clamp(swoRank, 0, 3);
        // The seal takes a work order at full rank.
        if (site.Kind == WorldSiteKind.Sealed) return rank >= 3;
        // Rank opens the first SwoSites[rank] sites, counted by index.
        return site.Index < n.SwoSites[rank];
    }
}
