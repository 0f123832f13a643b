using System.Runtime.CompilerServices;
using So.Sim.History;
using So.Sim.World;

namespace So.Sim.Mining;

/// <summary>Drift deposits — a third mine beside belts and pools. Slots sit at
/// elder sites, megasites and deep hazard pockets, each poured as a pool of the
/// drift metal. Slot positions are pure functions of the galaxy seed and the
/// history, so the same galaxy always yields the same table.</summary>
public static class DriftDeposits
{
    /// <summary>The anchor word for drift deposits.</summary>
    public const string Anchor = "drift_deposit";

    /// <summary>How far from a seam site its pools reach — the "along this seam".</summary>
    public const double SeamReach = 2500;
    // Mixed into the galaxy seed; changing this reshuffles the whole population,
    // a reseed in miniature.
    private const ulong Salt = 0x4452_4946_5453_4C54;

    // Launch presets — the open bands the elder and hazard populations start at.
    /// <summary>Elder band — the open band elder sites must reach.</summary>
    public const int LaunchElderBand = 7;

    /// <summary>Hazard band — the open band hazard pockets must reach.</summary>
    public const int LaunchHazardBand = 15;

    /// <summary>
    /// Entries do not keep a galaxy alive. Installing again replaces the entry.
    /// </summary>
    private static readonly ConditionalWeakTable<Galaxy, Installed> Live = new();

    /// <summary>Attaches a built table and its history to a galaxy.</summary>
    public static void Install(Galaxy galaxy, DriftTable table, HistoryRecord history)
        => Live.AddOrUpdate(galaxy, new Installed(table, history));

    /// <summary>The installed table, or null when none is installed.</summary>
    public static DriftTable? TableOf(Galaxy galaxy)
        => Live.TryGetValue(galaxy, out var i) ? i.Table : null;

    /// <summary>A per-100,000-holds density scaled to this galaxy's hold count,
    /// rounded half to even — the one shared formula.</summary>
    public static int Scale(Galaxy galaxy, int per100k)
        => (int)Math.Round(per100k * galaxy.AllCount / 1e5);

    /// <summary>The plan row of a system (<see cref="BeltOres.RowOf"/>), or -1
    /// without a plan or out of its range.</summary>
    public static int Row(Galaxy galaxy, uint id)
    {
        var plan = galaxy.Plan;
        if (plan == null || id >= (uint)plan.Count) return -1;
        return BeltOres.RowOf((int)plan.Band[(int)id], (int)plan.Danger[(int)id], plan.RimDepth((int)id));
    }

    /// <summary>The per-web launch bands: half the web's outermost open band,
    /// rounded up and at least one, capped by the presets.</summary>
    public static (int Elder, int Hazard) LaunchBands(Galaxy galaxy, int web)
    {
        // DefaultIfEmpty keeps Max from throwing on a web with no open space.
        var outermost = galaxy.OpenSpaceOf(web).Select(galaxy.OpenBand).DefaultIfEmpty(0).Max();
        // This is the ceiling of half. Example: an outermost band of 9 gives 5, and 0 gives 1.
        var seam = Math.Max(1, (outermost + 1) / 2);
        return (Math.Min(LaunchElderBand, seam), Math.Min(LaunchHazardBand, seam));
    }

    /// <summary>Elder eligibility: open space at or beyond
    /// <paramref name="launchBand"/> without a plan; the plan row ≥ 4 with one.</summary>
    public static bool ElderEligible(Galaxy galaxy, uint id, int launchBand = LaunchElderBand)
        => galaxy.IsOpenSpace(id) && (galaxy.Plan != null ? Row(galaxy, id) >= 4 : galaxy.OpenBand(id) >= launchBand);

    /// <summary>Hazard eligibility: open space at or beyond
    /// <paramref name="launchBand"/> without a plan; the plan row ≥ 5 with one.</summary>
    public static bool HazardDeep(Galaxy galaxy, uint id, int launchBand = LaunchHazardBand)
        => galaxy.IsOpenSpace(id) && (galaxy.Plan != null ? Row(galaxy, id) >= 5 : galaxy.OpenBand(id) >= launchBand);

    /// <summary>The phenomenon a hazard pocket anchors on: under a plan, a
    /// sinkhole's accreting black hole, else the frontier node's remnant, then its
    /// later phenomenon; otherwise the first of the system's phenomena that
    /// qualifies. Only non-elder catalogue phenomena at or above the search tier
    /// count, never the undertow. Null when nothing qualifies.</summary>
    public static string? HazardAnchor(Galaxy galaxy, uint id)
    {
        // The search tier is 3 under a plan and 2 without one.
        var tier = galaxy.Plan != null ? 3 : 2;
        string? Word(string t)
            => t != "the_undertow"
               && Phenomena.Catalogue.FirstOrDefault(p => p.Id == t) is { Elder: false } ph
               && ph.Tier >= tier
                ? t : null;
        if (galaxy.Plan != null && galaxy.Frontier.Node(id) is { } node)
            return galaxy.Frontier.SinkholeNodes.Contains(id) ? "accreting_black_hole" : Word(node.Remnant ?? "") ?? Word(node.Later ?? "");
        return galaxy.Find(id) is { } s ? s.Phenomena.Select(t => Word(t)).FirstOrDefault(w => w != null) : null;
    }

    /// <summary>The table for a history and galaxy, built once per pair and
    /// memoised.</summary>
    private static readonly ConditionalWeakTable<HistoryRecord, StrongBox<Dictionary<Galaxy, DriftTable>>> Memo = new();

    public static DriftTable Built(HistoryRecord history, Galaxy galaxy)
    {
        // Memo entries live only as long as their history.
        var box = Memo.GetValue(history, _ => new StrongBox<Dictionary<Galaxy, DriftTable>>(
            new Dictionary<Galaxy, DriftTable>()));
        lock (box.Value)
            return box.Value.TryGetValue(galaxy, out var t) ? t : box.Value[galaxy] = Build(history, galaxy);
    }

    /// <summary>The pure formation, callable on a forming galaxy before Install:
    /// per web, the elder and megasite sites ranked by guard then a roll, and the
    /// hazard pockets ranked by roll; then the slots — megasites first, then each
    /// web's share of the 200 elder and 60 hazard slots per 100,000 holds.</summary>
    public static DriftTable Build(HistoryRecord history, Galaxy galaxy)
    {
        var seed = SplitMix.Mix(history.GalaxySeed, Salt, 0);
        var webs = galaxy.Webs;
        var seam = new IReadOnlyList<DriftSite>[webs];
        var reach = new IReadOnlyList<DriftSite>[webs];
        var embedded = new List<DriftSite>[webs];
        var dust = new int[webs];
        for (var w = 0; w < webs; w++) embedded[w] = [];
        var ranked = new List<(DriftSite Site, double Score)>[webs];
        for (var w = 0; w < webs; w++) ranked[w] = [];
        // The pick clamp's launch preset per web — computed once, not per site.
        var bands = Enumerable.Range(0, webs).Select(w => galaxy.Plan == null ? LaunchBands(galaxy, w) : (0, 0)).ToArray();
        foreach (var hs in history.Sites)
        {
            if (hs.Kind is not (SiteKind.ElderMegasite or SiteKind.MakerMegasite or SiteKind.GateRing)) continue;
            var sys = (uint)hs.System;
            if (!galaxy.IsOpenSpace(sys)) continue;
            var maker = hs.Kind == SiteKind.ElderMegasite;
            var w = galaxy.WebOf(sys);
            // Megasites skip the elder band test but still need open space and a web.
            if (w < 0 || !maker && !ElderEligible(galaxy, sys, bands[w].Item1)) continue;
            var guard = So.Sim.History.Elders.GuardOf(history, galaxy, hs)
                     ?? (maker && history.ElderOf(hs.Elder) is { Template: ElderTemplate.Breakers }
                         ? "pale_sovereign" : null);
            var site = new DriftSite(sys, maker ? DriftKind.Megasite : DriftKind.Elder, hs.Id, guard, "");
            // The top 53 bits times 2^-53 give an evenly spread double in [0, 1).
            var roll = (SplitMix.Mix(seed, (ulong)hs.Id, 17740) >> 11) * (1.0 / (1UL << 53));
            // Lower scores rank first. A guard subtracts 1, so guarded sites lead while the roll
            // term stays below 1; a larger AncientMul shrinks that term and moves the site forward
            // within its group.
            var score = (guard != null ? -1 : 0) + roll / RadialWeights.AncientMul(galaxy, sys) * 1e-3;
            ranked[w].Add((site, score));
            if (maker) embedded[w].Add(site);
        }
        for (var w = 0; w < webs; w++)
        {
            // GroupBy keeps groups in first-seen order, so each system keeps only its best-scored
            // site and the score order survives.
            seam[w] = ranked[w].OrderBy(p => p.Score).ThenBy(p => p.Site.Pin).GroupBy(p => p.Site.System)
                .Select(g => g.First().Site).ToArray();
            // Every deep system weighs the web; those with an anchor are ranked by roll, then system id.
            var anchors = new List<(DriftSite Site, ulong Roll)>();
            // Deep systems count toward the web's share even without an anchor, though only
            // anchored ones become hazard candidates.
            foreach (var s in galaxy.OpenSpaceOf(w))
                if (HazardDeep(galaxy, s, bands[w].Item2)) { dust[w]++; if (HazardAnchor(galaxy, s) is { } anchor) anchors.Add((new DriftSite(s, DriftKind.Hazard, 0, null, anchor), SplitMix.Mix(seed, s, 18522))); }
            reach[w] = anchors.OrderBy(x => x.Roll).ThenBy(x => x.Site.System).Select(x => x.Site).ToArray();
        }

        var table = new DriftTable(seed, seam, reach);
        // Each web's share of both per-100,000 lines, weighted by its deep systems.
        var counts = dust.Select(d => (double)Math.Max(1, d)).ToArray();
        var c200 = Split(Scale(galaxy, 200), counts);
        var c60 = Split(Scale(galaxy, 60), counts);
        // Slot ids run across all webs in build order.
        var id = 0;
        for (var w = 0; w < webs; w++)
        {
            var used = new HashSet<uint>();
            foreach (var m in embedded[w])
            {
                // The megasite's Site index points at whichever site won its system, which may be
                // a guarded elder site rather than the megasite itself.
                var k = seam[w].ToList().FindIndex(x => x.System == m.System);
                // The used set is per web, so one system takes at most one slot of any kind in a
                // web.
                if (k < 0 || !used.Add(m.System)) continue;
                table.Add(new DriftSlot { Id = id++, Kind = DriftKind.Megasite, Web = w, Size = 400,
                    Site = k, System = m.System, Stock = 400 });
            }
            int? Take(IReadOnlyList<DriftSite> from, Func<DriftSite, bool>? first = null)
            {
                for (var i = 0; i < from.Count; i++)
                    if (!used.Contains(from[i].System) && (first == null || first(from[i])))
                    { used.Add(from[i].System); return i; }
                return null;
            }
            for (var j = 0; j < c200[w]; j++)
            {
                // A short candidate list ends the loop early, so a web can get fewer slots than
                // its share.
                if (Take(seam[w]) is not { } k) break;
                var size = ElderSize(history, seam[w][k], seed);
                table.Add(new DriftSlot { Id = id++, Kind = DriftKind.Elder, Web = w, Size = size,
                    Site = k, System = seam[w][k].System, Stock = size });
            }
            for (var j = 0; j < c60[w]; j++)
            {
                if (Take(reach[w]) is not { } k) break;
                // The roll is keyed on the slot id, so any change to slot order changes hazard
                // sizes. Example: a roll of 0.5 gives a size of 20, and the full range is 10 to
                // 30.
                var roll = (SplitMix.Mix(seed, (ulong)id, 21315) >> 11) * (1.0 / (1UL << 53));
                var rolled = Math.Round(10 + 20 * roll);
                table.Add(new DriftSlot { Id = id++, Kind = DriftKind.Hazard, Web = w, Size = rolled,
                    Site = k, System = reach[w][k].System, Stock = rolled });
            }
        }
        return table;
    }

    /// <summary>A per-web slot count off a per-100,000 line: each web at least one,
    /// the round-down residue handed out by largest fraction, ties in web order.</summary>
    private static int[] Split(int total, double[] weights)
    {
        var sum = weights.Sum();
        // Every web gets at least one, so the counts can exceed total; give then goes negative and
        // no residue is handed out. Example: total 10 over weights 1,1,1 floors to 3,3,3; the one
        // left goes to web 0 on the tie, giving 4,3,3.
        var counts = weights.Select(x => Math.Max(1, (int)Math.Floor(total * x / sum))).ToArray();
        var give = total - counts.Sum();
        foreach (var i in Enumerable.Range(0, weights.Length)
                     .OrderByDescending(i => total * weights[i] / sum - Math.Floor(total * weights[i] / sum))
                     .ThenBy(i => i))
        {
            // The post-decrement hands out exactly give extra units.
            if (give-- <= 0) break;
            counts[i]++;
        }
        return counts;
    }

    /// <summary>An elder's slot size from its history site: half from its size,
    /// three tenths from its maker stage, four tenths a roll — from 80 up to 150.</summary>
    private static double ElderSize(HistoryRecord history, DriftSite site, ulong seed)
    {
        // Pins are 1-based. Without a history site, the size and stage terms fall to zero and only
        // the roll counts.
        var pin = history.Sites.ElementAtOrDefault(site.Pin - 1);
        var w = ((pin?.Size ?? 1) - 1) / 2.0 * .5 + (byte)(pin?.MakerStage ?? 0) / 9.0 * .3 + new SplitMix(
                    SplitMix.Mix(seed, (ulong)site.Pin, 1397316165)).NextDouble() * .4;
        // The cap at 0.999 keeps the floor at 70 or below, so sizes run from 80 to 150. Example: w
        // = 0.5 gives 80 + 35 = 115.
        return 80 + Math.Floor(71 * Math.Min(.999, Math.Clamp(w, 0, 1)));
    }

    /// <summary>The drift pool of a system holding a slot of the installed table;
    /// null when none is installed or the system holds no slot.</summary>
    public static PoolSite? Pool(Galaxy galaxy, StarSystem s, int index)
        => Live.TryGetValue(galaxy, out var i) && i.Table.At(s.Id) is { } slot
            ? PoolOf(i.Table, i.History, slot, s, index) : null;

    /// <summary>The pool for a slot, callable on a forming galaxy before Install:
    /// a volume of the drift metal sized by the slot, shaped by the hazard anchor,
    /// or placed on the history site's body or position. Null without the
    /// drift metal.</summary>
    public static PoolSite? PoolOf(DriftTable table, HistoryRecord history, DriftSlot slot, StarSystem s, int index)
    {
        if (ExoticMaterials.Find("exotic.driftmetal") is not { } mineral) return null;
        var site = table.SiteOf(slot);
        var deposit = new PoolSite(s.Id, index, mineral, PoolShape.Sphere, slot.Size, 0,
            (uint)(SplitMix.Mix(table.Seed, (ulong)slot.Id, (ulong)slot.Gen) & 0xFFFFFFFF))
        { Inner = s.StarKeepOut + 500, Outer = s.StarKeepOut + 5000 };
        if (site.Kind == DriftKind.Hazard)
            return Pools.Shaped(s, site.Anchor, deposit) ?? deposit;
        if (HistoricSites.Place(s, history).FirstOrDefault(p => p.Id == site.Pin) is { } pin)
        {
            // A BodyId of 0 means the site has no body, so it is placed by position.
            if (pin.BodyId is not 0 and var bodyId && s.Bodies.FirstOrDefault(b => b.Id == bodyId) is { } b)
                return deposit with { Centre = b.Position, Inner = b.Radius, Outer = b.Radius + SeamReach, Body = b.Id };
            return deposit with { Centre = pin.Position, Inner = 0, Outer = SeamReach };
        }
        return deposit;
    }

    private sealed class Installed
    {
        public DriftTable Table;
        public HistoryRecord History;

        public Installed(DriftTable table, HistoryRecord history)
        {
            Table = table;
            History = history;
        }
    }
}
