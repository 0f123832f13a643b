using So.Sim.Encounters;
using So.Sim.Survey;
using So.Sim.Territory;
using So.Sim.World;

namespace So.Sim.History;

/// <summary>Where the fourteen quest lines sit in a galaxy, and the hidden sites the hidden lines leave.</summary>
public static class QuestSites
{
    public const uint HiddenSlot = 7;
    /// <summary>
    /// XORed with the caller's salt both in Place's Seed and in PlantedHerds' tie-break, so both
    /// draw from the same mixed base.
    /// </summary>
    const ulong Salt = 5850265342631433265UL;
    public const int LodgerRingJumps = 16;

    /// <summary>
    /// Band sets shared by the line table; a line is only seated where EncounterRegions.Placement
    /// puts the system in one of its listed regions, and Graveyard always travels with Deep.
    /// </summary>
    static readonly EncounterRegion[] Near = [EncounterRegion.Near];
    static readonly EncounterRegion[] Middle = [EncounterRegion.Middle];
    static readonly EncounterRegion[] Deep = [EncounterRegion.Deep, EncounterRegion.Graveyard];
    static readonly EncounterRegion[] NearMiddle = [EncounterRegion.Near, EncounterRegion.Middle];
    static readonly EncounterRegion[] MiddleDeep = [EncounterRegion.Middle, EncounterRegion.Deep, EncounterRegion.Graveyard];
    static readonly EncounterRegion[] Open = [EncounterRegion.Near, EncounterRegion.Middle, EncounterRegion.Deep, EncounterRegion.Graveyard];

    /// <summary>The quest lines, by number.</summary>
    public static readonly IReadOnlyList<QuestSiteDef> Lines =
    [
        new(1, "q1_hull_came_back", "The Hull That Came Back", 20, MiddleDeep, PerWorld: 12),
        new(2, "q2_unsated", "The Unsated", 25, NearMiddle, PerWorld: 12),
        new(3, "q3_trophy_road_hall", "The Trophy Road (Hunt Hall)", 33, NearMiddle, Webs: [2], Hidden: true, PerWorld: 8),
        new(4, "q4_depreciation", "Depreciation", 10, Middle, PerWorld: 12),
        new(5, "q5_overwinter", "Overwinter", 17, Middle, PerWorld: 12),
        new(6, "q6_auditor", "The Auditor of Dead Cycles", 20, Middle, Webs: [1], PerWorld: 0),
        new(7, "q7_second_sour", "The Second Sour", 20, Near, Webs: [2], PerWorld: 12),
        new(8, "q8_bell", "The Bell That Rings Late", 0, Deep, Roster: 2),
        new(9, "q9_sundered_standard", "The Sundered Standard", 12, Deep, PerWorld: 6),
        new(10, "q10_unshared_cell", "The Unshared (the cell)", 25, NearMiddle, Webs: [1, 2], Hidden: true, PerWorld: 12),
        new(11, "q11_crown_of_hulls", "Crown of Hulls", 0, Open, Roster: 3, PerWorld: 8),
        new(12, "q12_lodger", "The Lodger", 0, Deep, Roster: 1),
        new(13, "q13_choir", "The Choir in the Dead Air", 15, MiddleDeep),
        new(14, "q14_wake_garden", "The Wake Garden", 40, Open),
    ];

    /// <summary>The order the lines are placed in.</summary>
    static readonly int[] Order = [12, 8, 9, 13, 14, 1, 3, 10, 2, 5, 4, 6, 7, 11];

    /// <summary>
    /// The one gate object attached to every hidden site HiddenIn builds.
    /// </summary>
    public static readonly HiddenGate HoldGate = new("survey.deep_scanning", 3, null, 0, null, 0);

    /// <summary>
    /// Lines are numbered from 1 and stored in number order, so line n sits at index n - 1.
    /// </summary>
    public static QuestSiteDef Def(int number) => Lines[number - 1];

    /// <summary>
    /// Scales a per-100,000 rate to a web's size, never below 1: Target(20, 40000) = 8, while
    /// Target(20, 1000) rounds 0.2 to 0 and is lifted to 1.
    /// </summary>
    public static int Target(double per100k, int systems) =>
        Math.Max(1, (int)Math.Round(per100k * systems / 100000.0));

    /// <summary>Seats each line in placing order; a system that holds one line takes no other.</summary>
    public static IReadOnlyList<QuestSite> Place(Galaxy g, HistoryRecord history, ulong salt, Func<uint, int>? hiddenCount = null)
    {
        // Every seated system goes here, so Available rejects it for every later line.
        var used = new HashSet<uint>();
        var placed = new List<QuestSite>();
        // Station counts are read once per system index, so the grazer check in case 2 can sum
        // them cheaply over wide neighbourhoods; unknown systems count as 0.
        var stations = new int[g.AllCount];
        for (uint i = 0; i < g.AllCount; i++)
        {
            var s = g.Find(i);
            stations[i] = s == null ? 0 : s.Bodies.Count(b => b.Kind == BodyKind.Station);
        }
        // Counts all systems in each web, open or not, as the size that Target scales from.
        var websSystems = Enumerable.Range(0, g.Webs).Select(w => Enumerable.Range(0, g.AllCount).Count(i => g.WebOf((uint)i) == w)).ToArray();
        bool PhenomenaIn(uint s, string id) => g.Find(s)?.Phenomena.Contains(id) == true;
        EncounterRegion Region(uint s) => EncounterRegions.Placement(g, s);
        // A hidden line is refused where the caller already reports three or more hidden entries;
        // with no counter the count is taken as 0.
        bool Available(QuestSiteDef d, uint s) => g.IsOpenSpace(s) && !used.Contains(s)
            && d.Bands.Contains(Region(s))
            && (d.Webs is null || d.Webs.Contains(g.WebOf(s)))
            && (!d.Hidden || (hiddenCount?.Invoke(s) ?? 0) < 3);
        // Sorting by this value instead of by input order keeps ties from depending on how
        // candidates were listed.
        ulong Seed(int line, uint s) => SplitMix.Mix(salt ^ Salt, (ulong)line, s);
        uint? Named(string name) => g.Origins.SelectMany(r => r.Systems).FirstOrDefault(s => s.Name == name)?.Id;

        // Records the seat and blocks the system, storing the line's seed so HiddenIn can rebuild
        // the same position later.
        void Seat(QuestSiteDef d, uint s, int anchor)
        {
            used.Add(s);
            placed.Add(new(d.Number, d.Id, s, g.WebOf(s), Region(s), d.Hidden, anchor, Seed(d.Number, s)));
        }
        void Fill(QuestSiteDef d, IEnumerable<(uint System, int Anchor, int Cluster)> candidates)
        {
            // The first availability filter only trims the list; each seat is checked again below,
            // because the same system can appear more than once and an earlier seat in this call
            // takes it.
            var ordered = candidates.Where(c => Available(d, c.System)).ToList();
            foreach (int web in Enumerable.Range(0, g.Webs))
            {
                // Each web gets its own quota from its size, counting only seats of this line in
                // this web.
                int target = Target(d.Per100k, websSystems[web]);
                var clusters = new HashSet<int>();
                foreach (var c in ordered.Where(c => g.WebOf(c.System) == web).OrderBy(c => Seed(d.Number, c.System)))
                {
                    if (placed.Count(p => p.Line == d.Number && p.Web == web) >= target) break;
                    // Candidates with a cluster of 0 or more take at most one seat per cluster in
                    // each web; -1 opts out of that limit.
                    if (c.Cluster >= 0 && !clusters.Add(c.Cluster)) continue;
                    if (!Available(d, c.System)) continue;
                    Seat(d, c.System, c.Anchor);
                }
            }
        }

        // True when a system's eight-jump neighbourhood, itself included, holds four or more
        // stations in total.
        Func<uint, bool> GrazerClusterStation = s => Within(g, s, 8).Sum(x => stations[x]) >= 4;
        Func<uint, bool> Grazers = s => PhenomenaIn(s, "grazers");
        Func<uint, bool> NullZoneOutpost = s => PhenomenaIn(s, "null_zone") && g.Find(s)!.Bodies.Any(OutpostWorld);
        Func<uint, bool> Moon = s => g.Find(s)!.Bodies.Any(b => b.Kind == BodyKind.Moon);
        Func<uint, bool> TimePocket = s => PhenomenaIn(s, "time_pocket");

        foreach (int number in Order)
        {
            var d = Def(number);
            if (!d.Placed) continue;
            switch (number)
            {
                case 1: // The Hull That Came Back: the gate rings, one per cluster.
                    var rings = history.Sites.Where(s => s.Kind == SiteKind.GateRing).ToList();
                    // Gate rings up to three jumps apart, directly or through a chain of other
                    // rings, share a cluster id, so Fill seats at most one per group in each web.
                    var cluster = Clusters(g, rings.Select(r => (uint)r.System).Distinct().ToList(), 3);
                    Fill(d, rings.Select(r => ((uint)r.System, r.Id, Cluster: cluster[(uint)r.System])));
                    break;
                case 2: // The Unsated: station clusters with grazers, then feeding grounds in webs that have none.
                    var clustered = Systems(g).Where(GrazerClusterStation).ToList();
                    var grazing = clustered.Where(Grazers).ToList();
                    // Webs that already have a grazing candidate are left out of the fallback pass
                    // below, so a web is served either by grazing systems or by feeding grounds,
                    // never both.
                    var herded = grazing.Select(g.WebOf).ToHashSet();
                    Fill(d, grazing.Concat(clustered.Where(s => !herded.Contains(g.WebOf(s)) && FeedingGround(g.Find(s)!)))
                        .Select(s => (s, -1, -1)));
                    break;
                case 3: // The Trophy Road: six jumps around Bonfire.
                    // Without a system of that name the line gets no seats.
                    if (Named("Bonfire") is not uint bonfire) break;
                    Fill(d, Within(g, bonfire, 6).Select(s => (s, -1, -1)));
                    break;
                case 4: // Depreciation: three wrecks within a jump.
                    // Wreck sites are counted per system; a system qualifies when it and its
                    // one-jump neighbours hold three or more, for example two wrecks at home and
                    // one next door.
                    var wrecks = history.Sites.Where(s => s.Kind is SiteKind.WreckParaphrase or SiteKind.WreckDetail)
                        .GroupBy(s => (uint)s.System).ToDictionary(x => x.Key, x => x.Count());
                    Fill(d, Systems(g).Where(s => Within(g, s, 1).Sum(y => wrecks.GetValueOrDefault(y)) >= 3)
                        .Select(s => (s, -1, -1)));
                    break;
                case 5: // Overwinter: an outpost world in a null zone.
                    Fill(d, Systems(g).Where(NullZoneOutpost).Select(s => (s, -1, -1)));
                    break;
                case 6: // The Auditor: any open system.
                    Fill(d, Systems(g).Select(s => (s, -1, -1)));
                    break;
                case 7: // The Second Sour: a system with a moon.
                    Fill(d, Systems(g).Where(Moon).Select(s => (s, -1, -1)));
                    break;
                case 8: // The Bell: beacon systems with three other beacons in their web, densest first, three jumps apart.
                    // A system with several beacon sites appears several times here, which raises
                    // its count in the density sum.
                    var beacons = history.Sites.Where(s => s.Kind == SiteKind.ElderBeacon).Select(s => (uint)s.System).ToList();
                    var count = beacons.GroupBy(b => b).ToDictionary(x => x.Key, x => x.Count());
                    // Keeps beacon systems whose web holds at least three other distinct beacon
                    // systems, scores each by beacon sites within three jumps, and takes the
                    // highest score first, ties broken by seed.
                    foreach (var c in beacons.Distinct()
                        .Where(s => Available(d, s) && beacons.Distinct().Count(b => b != s && g.WebOf(b) == g.WebOf(s)) >= 3)
                        .Select(s => (s, Sum: Within(g, s, 3).Sum(count.GetValueOrDefault)))
                        .OrderByDescending(c => c.Sum).ThenBy(c => Seed(d.Number, c.s)).ToList())
                    {
                        // This line bypasses Fill, so PerWorld alone caps it across the whole
                        // galaxy rather than per web.
                        if (placed.Count(p => p.Line == 8) >= d.PerWorld) break;
                        // A candidate within three jumps of an earlier seat of this line is
                        // skipped.
                        if (placed.Where(p => p.Line == 8).Any(p => Within(g, p.System, 3).Contains(c.s))) continue;
                        // The anchor is the first beacon site listed for the chosen system.
                        Seat(d, c.s, history.Sites.First(s => s.Kind == SiteKind.ElderBeacon && s.System == c.s).Id);
                    }
                    break;
                case 9: // The Sundered Standard: time pockets within four jumps of a locked archive.
                    var archives = history.Sites.Where(s => s.Form == ElderForm.LockedArchive).ToList();
                    // Each time pocket is anchored to the first locked archive within four jumps;
                    // pockets with none get -1 and are dropped.
                    Fill(d, Systems(g).Where(TimePocket)
                        .Select(s => (System: s,
                            Anchor: archives.FirstOrDefault(a => Within(g, s, 4).Contains((uint)a.System))?.Id ?? -1, Cluster: -1))
                        .Where(c => c.Anchor >= 0));
                    break;
                case 10: // The Unshared: web 2, or six jumps around Splitrock.
                    HashSet<uint> hush = Named("Splitrock") is uint h ? Within(g, h, 6) : [];
                    // The line's web limit still applies through Available, so systems near
                    // Splitrock only count in webs 1 or 2.
                    Fill(d, Systems(g).Where(s => g.WebOf(s) == 2 || hush.Contains(s)).Select(s => (s, -1, -1)));
                    break;
                case 12: // The Lodger: a work of the lodging elder within reach of a gate ring, away from species homes first.
                    // Only the first elder flagged as lodging is used; with none the line is
                    // skipped.
                    var lodgers = history.Elders.FirstOrDefault(e => e.Lodgers);
                    if (lodgers is null) break;
                    var ringSystems = history.Sites.Where(s => s.Kind == SiteKind.GateRing).Select(s => (uint)s.System).ToHashSet();
                    var homes = history.Species.Where(sp => sp.Showcase > 0).Select(sp => sp.Home).ToHashSet();
                    bool NearLodgerRing(HistorySite s) => s.Elder == lodgers.Id && s.Kind == SiteKind.ElderWork
                        && Available(d, (uint)s.System) && Within(g, (uint)s.System, LodgerRingJumps).Any(ringSystems.Contains);
                    // Sites in a home system of a species with a positive Showcase score sort
                    // first, because they map to 0.
                    int WithSpecies(HistorySite s) => homes.Contains(s.System) ? 0 : 1;
                    // At most one Lodger seat is made for the whole galaxy, the best-ranked
                    // qualifying work.
                    if (history.Sites.Where(NearLodgerRing).OrderBy(WithSpecies)
                        .ThenBy(s => Seed(d.Number, (uint)s.System)).FirstOrDefault() is { } lodger)
                        Seat(d, (uint)lodger.System, lodger.Id);
                    break;
                case 13: // The Choir: null zones within three jumps of the breakers' works.
                    var breakers = history.Elders.Where(e => e.Template == ElderTemplate.Breakers).Select(e => e.Id).ToHashSet();
                    var breakerSites = history.Sites.Where(s => breakers.Contains(s.Elder) && s.Kind == SiteKind.ElderWork).ToList();
                    // Candidates use the breaker work's id as both anchor and cluster, so each
                    // work yields at most one seat per web, while a null zone near two works is
                    // offered twice.
                    Fill(d, breakerSites.SelectMany(w => Within(g, (uint)w.System, 3).Where(s => PhenomenaIn(s, "null_zone"))
                        .Select(s => (s, w.Id, w.Id))));
                    break;
                case 11: // Crown of Hulls: one stronghold per power, the middle region first.
                    // Powers are visited in ordinal order of their key, so the order in which
                    // strongholds are claimed does not depend on grouping order.
                    foreach (var power in NpcForts.Of(g, history, null).Where(f => f.Rule == NpcFortRule.PirateStronghold)
                        .GroupBy(f => f.Power).OrderBy(p => p.Key, StringComparer.Ordinal))
                    {
                        // Each power gets at most one stronghold, one in the Middle region before
                        // any other, with no anchor site.
                        var pick = power.Where(f => Available(d, f.System))
                            .OrderBy(f => Region(f.System) == EncounterRegion.Middle ? 0 : 1)
                            .ThenBy(f => Seed(d.Number, f.System)).FirstOrDefault();
                        if (pick is not null) Seat(d, pick.System, -1);
                    }
                    break;
                case 14: // The Wake Garden: seed vaults a jump from grazers or a planted herd.
                    var vaults = history.Sites.Where(s => s.Form == ElderForm.SeedVault).ToList();
                    // Uses the same salt as callers of PlantedHerds, so the herds that qualify a
                    // vault here match those computed elsewhere.
                    var herds = PlantedHerds(g, history, salt);
                    Fill(d, vaults.Where(v => Within(g, (uint)v.System, 1).Any(s => PhenomenaIn(s, "grazers") || herds.Contains(s)))
                        .Select(v => ((uint)v.System, v.Id, v.Id)));
                    break;
            }
        }

        // Seats are returned grouped by line number and then system id, independent of placing
        // order.
        return placed.OrderBy(p => p.Line).ThenBy(p => p.System).ToList();
    }

    /// <summary>The hidden sites in one system: a bearing and distance drawn from each site's seed.</summary>
    public static IReadOnlyList<HiddenSite> HiddenIn(IReadOnlyList<QuestSite> sites, Galaxy g, uint system)
    {
        var list = new List<HiddenSite>();
        foreach (var s in sites)
        {
            if (!s.Hidden || s.System != system) continue;
            var star = g.Find(system);
            if (star is null) continue;
            // Rebuilding the generator from the site's stored seed gives the same bearing and
            // distance on every call.
            var rng = new SplitMix(SplitMix.Mix(s.Seed, 0x4001UL, 0));
            double bearing = rng.NextDouble() * Math.PI * 2;
            // The distance lies between 0.35 and 0.65 of the sector radius; with a radius of 1000
            // and a draw of 0.5 it is 500.
            double distance = star.SectorRadius * (0.35 + 0.3 * rng.NextDouble());
            list.Add(new(s.HiddenId, HiddenKind.Site, system, 0,
                new(Math.Round(Math.Cos(bearing) * distance), Math.Round(Math.Sin(bearing) * distance)),
                2, HiddenScan.Distance, HoldGate, 0));
        }
        return list;
    }

    /// <summary>A seed vault with no grazers within a jump gets a herd planted in one open neighbour,
    /// feeding grounds first.</summary>
    public static IReadOnlySet<uint> PlantedHerds(Galaxy g, HistoryRecord history, ulong salt)
    {
        var planted = new SortedSet<uint>();
        // Without a galaxy plan no herds are planted.
        if (g.Plan == null) return planted;
        // Vaults are handled in id order, and a herd planted for one vault also counts as grazers
        // for any later vault within a jump of it.
        foreach (var v in history.Sites.Where(s => s.Form == ElderForm.SeedVault).OrderBy(s => s.Id))
        {
            var near = Within(g, (uint)v.System, 1);
            if (near.Any(s => g.Find(s)?.Phenomena.Contains("grazers") == true || planted.Contains(s))) continue;
            // The vault's own system is excluded; feeding grounds come first, then a salted
            // per-system value breaks ties, and the nullable cast yields null when no neighbour
            // qualifies.
            uint? herd = near.Where(s => (int)s != v.System && g.IsOpenSpace(s) && g.Find(s) != null)
                .OrderBy(s => FeedingGround(g.Find(s)!) ? 0 : 1)
                .ThenBy(s => SplitMix.Mix(salt ^ Salt, 28333UL, s))
                .Cast<uint?>().FirstOrDefault();
            if (herd is uint h) planted.Add(h);
        }
        return planted;
    }

    public static bool FeedingGround(StarSystem s) =>
        s.Phenomena.Contains("grazers") || s.Fields.Any(f => f.Kind is FieldKind.Nebula or FieldKind.Gas);

    public static bool OutpostWorld(SystemBody b) =>
        (b.Kind is BodyKind.Planet or BodyKind.Moon)
        && (b.Class is PlanetClass.Rock or PlanetClass.Barren or PlanetClass.Desert or PlanetClass.Ice);

    static IEnumerable<uint> Systems(Galaxy g) =>
        Enumerable.Range(0, g.AllCount).Select(i => (uint)i).Where(g.IsOpenSpace);

    /// <summary>
    /// Breadth-first search up to the given number of jumps; the result always includes the start,
    /// so zero jumps returns just that system.
    /// </summary>
    public static HashSet<uint> Within(Galaxy g, uint from, int jumps)
    {
        var seen = new HashSet<uint> { from };
        var frontier = new List<uint> { from };
        for (int step = 0; step < jumps && frontier.Count > 0; step++)
        {
            var next = new List<uint>();
            foreach (uint f in frontier)
                foreach (uint n in g.JumpNeighbours(f))
                    if (seen.Add(n)) next.Add(n);
            frontier = next;
        }
        return seen;
    }

    /// <summary>
    /// Assigns cluster ids in ascending system order; a cluster grows by repeatedly adding listed
    /// systems within the given jumps of any member, and duplicate inputs keep their first id.
    /// </summary>
    public static Dictionary<uint, int> Clusters(Galaxy g, IReadOnlyList<uint> systems, int jumps)
    {
        var cluster = new Dictionary<uint, int>();
        var members = systems.ToHashSet();
        int next = 0;
        foreach (uint s in systems.OrderBy(x => x))
        {
            if (cluster.ContainsKey(s)) continue;
            var queue = new Queue<uint>([s]);
            cluster[s] = next;
            while (queue.Count > 0)
                foreach (uint t in Within(g, queue.Dequeue(), jumps))
                    if (members.Contains(t) && cluster.TryAdd(t, next)) queue.Enqueue(t);
            next++;
        }
        return cluster;
    }
}
