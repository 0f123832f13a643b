using System.Runtime.CompilerServices;
using So.Sim.Encounters;
using So.Sim.World;

namespace So.Sim.History;

// The relic caches that stand in open space, apportioned per web across three distance bands.
public static class ElderCaches
{
    public const double PerHundredThousand = 1800d;
    public const int MinPerWeb = 3;

    public static readonly double[] BandShare = { 0.05, 0.35, 0.6 };

    const ulong Salt = 5563426862266860849;
    static readonly ConditionalWeakTable<HistoryRecord, StrongBox<Dictionary<(Galaxy, int), IReadOnlyList<ElderCache>>>> Memo = new();

    /// <summary>The content a natural site carries, by kind: the item and its range of units.
    /// Null where the kind carries none.</summary>
    public static (string Item, int Min, int Max)? Content(SiteKind kind) => kind switch
    {
        SiteKind.BattleWrecks => ("relic.old_maker_alloy", 2, 30),
        SiteKind.AbandonedColony => ("relic.old_maker_alloy", 2, 12),
        SiteKind.LoneDerelict => ("relic.relic_core", 1, 3),
        SiteKind.ArchiveVault => ("relic.pattern_shard", 1, 5),
        SiteKind.BuriedCity => ("relic.archive_glass", 1, 10),
        SiteKind.DeadHomeworld => ("mat.ancestor_seed", 1, 4),
        _ => null,
    };

    /// <summary>The same table for a kept site — an elder-made site reads its maker's own.
    /// Null where it holds nothing.</summary>
    public static (string Item, int Min, int Max)? ContentOf(HistoryRecord history, HistorySite site) =>
        !site.ElderMade
            ? Content(site.Kind)
            : Elders.CacheOf(history, site);

    /// <summary>
    /// The target scales with the web's system count, with a floor of MinPerWeb. For 5000 systems
    /// it is 1800*5000/100000 = 90. For 100 systems it is 1.8, which rounds to 2 and is raised to
    /// 3. Math.Round sends halves to the even neighbour.
    /// </summary>
    public static int Target(int systems) =>
        Math.Max(MinPerWeb, (int)Math.Round(PerHundredThousand * systems / 100000.0));

    public static IReadOnlyList<ElderCache> Place(HistoryRecord history, Galaxy galaxy)
    {
        var list = new List<ElderCache>();
        for (var w = 0; w < galaxy.Webs; w++) list.AddRange(PlaceWeb(history, galaxy, w));
        // Ordering by site id makes the result independent of the order the webs were walked in.
        return list.OrderBy(c => c.SiteId).ToList();
    }

    /// <summary>The web's caches, apportioned across the three bands, nearest first.</summary>
    public static IReadOnlyList<ElderCache> PlaceWeb(HistoryRecord history, Galaxy galaxy, int web)
    {
        // The memo lives as long as the record, and holds one list per galaxy and web. The lock
        // makes concurrent callers share a single build.
        var memo = Memo.GetValue(history, _ => new(new()));
        lock (memo.Value)
            return memo.Value.TryGetValue((galaxy, web), out var cached) ? cached : memo.Value[(galaxy, web)] = Build(history, galaxy, web);
    }

    static IReadOnlyList<ElderCache> Build(HistoryRecord history, Galaxy galaxy, int web)
    {
        var target = Target(Enumerable.Range(0, galaxy.AllCount).Count(i => galaxy.WebOf((uint)i) == web));
        var counts = new int[3];
        var remainders = new (double Remainder, int Band)[3];
        for (var b = 0; b < 3; b++)
        {
            var share = target * BandShare[b];
            counts[b] = (int)Math.Floor(share);
            remainders[b] = (share - counts[b], b);
        }
        // Leftover units go to the largest remainders, and ties go to the farther band. For a
        // target of 7 the shares are 0.35, 2.45 and 4.2, so the floors are 0, 2 and 4. The one
        // unit left goes to band 1, giving 0, 3 and 4.
        for (var leftover = target - counts.Sum(); leftover > 0; leftover--)
        {
            var s = remainders.OrderByDescending(r => r.Remainder).ThenByDescending(r => r.Band).First();
            counts[s.Band]++;
            // Marking a used remainder -1 means no band takes more than one extra unit.
            remainders[s.Band] = (-1, s.Band);
        }

        // Sorted once. A site's weight is fixed — its id, salted by world, over the radial
        // weight of where it lies — so every band takes its picks from the same order.
        var candidates = history.Sites
            .Where(s => ContentOf(history, s) is not null && galaxy.IsOpenSpace((uint)s.System)
                && galaxy.WebOf((uint)s.System) == web
                && Band(EncounterRegions.Placement(galaxy, (uint)s.System)) >= 0)
            .OrderBy(s => galaxy.Plan is null
                ? 0d : (SplitMix.Mix(history.GalaxySeed, Salt, (ulong)s.Id) >> (s.ElderMade ? 2 : 0))
                    / World.RadialWeights.Ancient(galaxy, (uint)s.System, history.GalaxySeed, 19765ul))
            .ThenBy(s => SplitMix.Mix(history.GalaxySeed, Salt, (ulong)s.Id) >> (s.ElderMade ? 2 : 0))
            .ToList();

        // An empty band borrows from its neighbours, nearest first.
        // Bands the web cannot populate fall down the same ladder, so the quota survives a
        // sparse band rather than being silently forfeited.
        static int[] order(int band) => band switch { 0 => new[] { 0, 1, 2 }, 1 => new[] { 1, 2, 0 }, _ => new[] { 2, 1, 0 } };
        // Used is keyed by system rather than by site, so a system holds at most one cache even
        // when several sites share it.
        var used = new HashSet<int>();
        var placed = new List<ElderCache>();
        for (var b = 0; b < 3; b++)
            for (var k = 0; k < counts[b]; k++)
                foreach (var want in order(b))
                {
                    // This takes the lowest-weighted free site in the wanted band. If no band in
                    // the ladder has one, the pick places nothing, so a web can end up below its
                    // target.
                    var site = candidates.FirstOrDefault(x => !used.Contains(x.System) && Band(EncounterRegions.Placement(galaxy, (uint)x.System)) == want);
                    if (site is null) continue;
                    used.Add(site.System);
                    var (item, min, max) = ContentOf(history, site)!.Value;
                    // Size, maker stage and a salted draw pick the count within the range. The
                    // salt is the place's own, so the same site gets the same count whenever it
                    // is asked.
                    var rng = new SplitMix(SplitMix.Mix(SplitMix.Mix(history.GalaxySeed, Salt, (ulong)site.Id), 1431193940ul, 0ul));
                    // With size 3, stage 0 and a draw of 0.5, depth is 0.5 + 0 + 0.2 = 0.7. Over
                    // the range 2..30 that is 2 + floor(29*0.7) = 22.
                    var depth = Math.Clamp((site.Size - 1) / 2d * 0.5 + (byte)site.MakerStage / 9d * 0.3 + rng.NextDouble() * 0.4, 0, 1);
                    // Capping depth at 0.999 keeps the count at or below max even when depth
                    // reaches 1.
                    var kept = min + (int)Math.Floor((max - min + 1) * Math.Min(0.999, depth));
                    placed.Add(new(site.Id, site.System, site.Kind, item, kept, EncounterRegions.Placement(galaxy, (uint)site.System)));
                    break;
                }
        return placed;
    }

    /// <summary>
    /// Regions outside the three bands map to -1, which keeps their sites out of the candidates.
    /// </summary>
    internal static int Band(EncounterRegion r) => r switch
    {
        EncounterRegion.Near => 0,
        EncounterRegion.Middle => 1,
        EncounterRegion.Deep or EncounterRegion.Graveyard => 2,
        _ => -1,
    };

    /// <summary>
    /// This returns null unless the site was actually placed as a cache in its web. It builds that
    /// web if it has not been built yet.
    /// </summary>
    public static ElderCache? At(HistoryRecord history, Galaxy galaxy, int siteId)
    {
        var site = history.Sites.FirstOrDefault(s => s.Id == siteId);
        return site is null || ContentOf(history, site) is null || !galaxy.IsOpenSpace((uint)site.System)
            ? null
            : PlaceWeb(history, galaxy, galaxy.WebOf((uint)site.System)).FirstOrDefault(c => c.SiteId == siteId);
    }

    /// <summary>
    /// Items not listed here need rank 1.
    /// </summary>
    public static int RankNeeded(string item) => item switch
    {
        "relic.old_maker_alloy" => 1,
        "relic.relic_core" => 2,
        "relic.pattern_shard" or "relic.archive_glass" => 3,
        "mat.ancestor_seed" => 5,
        _ => 1,
    };

    /// <summary>
    /// Loss is clamped to 0..1; for example, 10 units at 0.3 loss keeps 7. The 1e-9 stops a product
    /// that lands just under a whole number from losing a unit.
    /// </summary>
    public static int Kept(int units, double loss) => (int)Math.Floor(units * (1 - Math.Clamp(loss, 0, 1)) + 1e-9);
}
