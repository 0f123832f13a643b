using System.Runtime.CompilerServices;
using So.Sim.Mining;
using So.Sim.Science;
using So.Sim.Social;
using So.Sim.World;

namespace So.Sim.Economy;

/// <summary>
/// The static markets for every dockable body: one per station and one on each
/// planet or moon the catalogue names. What a market lists is derived from the
/// existing world fields (planet classes, belts, holding people, security).
/// Pure and deterministic, so the client can rebuild it.
/// </summary>
public static class MarketBuilder
{
    // Memoised per (galaxy, economy): the result is a pure function of the two, and
    // rebuilding it on every market read was a per-message cost for no gain. Entries
    // die with their galaxy, so a fresh world never sees the last one's prices.
    private static readonly ConditionalWeakTable<EconomyCatalog, ConditionalWeakTable<Galaxy, IReadOnlyList<MarketSpec>>>
        Built = new();

    /// <summary>
    /// Keyed by catalogue first, then galaxy. Every call with the same pair returns the same list
    /// instance, built once on first use.
    /// </summary>
    public static IReadOnlyList<MarketSpec> Cached(Galaxy galaxy, EconomyCatalog catalog) =>
        Built.GetValue(catalog, _ => new())
             .GetValue(galaxy, g => Build(g, catalog));

    /// <summary>
    /// Specs come out in Trading order, then body order within each system. Memoised callers see
    /// that order.
    /// </summary>
    public static IReadOnlyList<MarketSpec> Build(Galaxy galaxy, EconomyCatalog catalog)
    {
        // Every trading system needs an entry, because SourceDistance reads fields[s.Id] for each
        // one. A repeated system id would make ToDictionary throw.
        var fields = Trading(galaxy).ToDictionary(s => s.Id, s => AsteroidFieldSpec.SectorFields(s));
        // This array runs parallel to catalog.Commodities, with null for non-material goods. The
        // null-forgiving read below holds because BuildOne calls materialJumps only for material
        // commodities.
        var distance = catalog.Commodities.Select(c =>
            c.IsMaterial ? SourceDistance(galaxy, c, fields) : null).ToArray();
        var phenomenon = ScienceStations.PhenomenonJumps(galaxy);

        var specs = new List<MarketSpec>();
        foreach (var system in Trading(galaxy))
        {
            // Unnamed stations read this count before it is bumped. So the first dockable station
            // in body order sees 0, whether or not it is named.
            int stations = 0; // index within the system's station list, in body order
            foreach (var body in system.Bodies)
            {
                if (!body.Dockable) continue;
                if (!catalog.BodyClasses.TryGetValue(body.Name, out var cls))
                {
                    // A ship park or survey post the table doesn't know by name:
                    // a station still trades; anything else sells nothing.
                    if (body.Kind != BodyKind.Station) continue;
                    // The count excludes this station, so it is the number of dockable stations
                    // before it.
                    cls = StationClass(system, stations);
                }
                // Named and unnamed stations both count. This matches OpenStationClass, which
                // counts every dockable station.
                if (body.Kind == BodyKind.Station) stations++;
                // distance[i] is indexed by system id, as SourceDistance returns it.
                specs.Add(BuildOne(galaxy, catalog, system, body, cls, i => distance[i]![system.Id], null,
                    phenomenonJumps: phenomenon[system.Id]));
            }
        }
        return specs;
    }

    // Archetypes whose unnamed stations trade only as colonies.
    private static readonly Archetype[] QuietArchetypes =
    {
        Archetype.DimStar, Archetype.ColdDark, Archetype.BareSystem, Archetype.Scatter,
        Archetype.Passage
    };

    public static bool IsQuiet(Archetype a) => QuietArchetypes.Contains(a);

    /// <summary>A system whose stations may carry a protected-core quota: named
    /// Sol, and core-deep.</summary>
    public static bool InSolCore(StarSystem s) => s.CoreDepth <= 2 && s.Faction == "Sol";

    // The local group a body belongs to: its root, or the body itself when solitary.
    public static IReadOnlyList<SystemBody> LocalGroup(StarSystem s, SystemBody b)
    {
        // Climb to the topmost ancestor, at most 8 steps. If a parent id matches no body, root
        // stays on the current body.
        var root = b;
        for (int i = 0; root.Parent != 0 && i < 8; i++)
            root = s.Bodies.FirstOrDefault(x => x.Id == root.Parent) ?? root;
        // A body belongs to the group when its parent chain reaches root within 8 steps. A broken
        // chain, or one deeper than 8, leaves it out.
        return s.Bodies.Where(x =>
        {
            // Walk up until the root or a gap. Bounded: bodies are a handful with
            // a few levels of moon at most.
            for (int i = 0; i < 8; i++)
            {
                if (x.Id == root.Id) return true;
                var p = x.Parent == 0 ? null : s.Bodies.FirstOrDefault(p => p.Id == x.Parent);
                if (p is null) return false;
                x = p;
            }
            return false;
        }).ToList();
    }

    // The tags that gate which lines a market lists.
    public static HashSet<string> Tags(StarSystem s, SystemBody b, MarketClass cls)
    {
        // Null means no other people holds the system. Every "held" branch below keys off this.
        var holding = Origins.Holding(s);
        var tags = new HashSet<string>(StringComparer.Ordinal)
        {
            // No per-system override exists today: every system's people is the
            // holding-body table's.
            holding?.Id switch
            {
                "ai" => "calcine",
                "organic" => "ossari",
                _ => "human"
            }
        };
        var tg = tags;
        // Security read direct: a loaded universe keeps no generator world.
        if (holding is not null && s.Security >= 0.7) tg.Add("origin_core");
        // Hand-built systems, or any system while RegionTag.Active, read only the body's own local
        // group. Otherwise the whole system counts. Stations never contribute planet tags.
        var world = (s.HandBuilt || RegionTag.Active ? LocalGroup(s, b) : s.Bodies)
            .Where(x => x.Kind != BodyKind.Station).ToList();
        var farmed = world.Any(x => x.Class == PlanetClass.Ocean);
        if (farmed || world.Any(x => x.Class == PlanetClass.Garden)) tags.Add("farm");
        if (farmed) tags.Add("ocean");
        if (world.Any(x => x.Class == PlanetClass.Garden)) tags.Add("garden");
        // Mix[3] is only read when the mix has at least four entries. Belt mixes feed this tag
        // only in generated systems.
        if (world.Any(x => x.Class is PlanetClass.Giant or PlanetClass.IceGiant or PlanetClass.Babel) ||
            (!s.HandBuilt && s.Belts.Any(x => x.Mix.Length > 3 && x.Mix[3] > 0.0))) tags.Add("ice");
        // Worked stars buy material drawn from across the web, so they carry
        // the sink for it even where there is no field in this system's
        // cluster: the flow is a galaxy matching, not a local one.
        // A capital is industrial whatever its archetype says.
        if (s.IsWebCapital || IndustrialArchetypes.Contains(s.Archetype)) tags.Add("industrial");
        // Web capitals too, and a held Ai hub is core industry.
        if (s.IsWebCapital || s.Archetype == Archetype.Hub ||
            (holding?.Id == "ai" && s.Security >= 0.7)) tags.Add("core_industry");
        if (b.Kind == BodyKind.Station) tags.Add("station");
        if (s.Belts.Count > 0) tags.Add("mining");
        if (world.Any(x => x.Class == PlanetClass.Desert)) tags.Add("desert");
        // The comparisons are cumulative. A Hub market carries colony_plus, port_plus and
        // hub_plus.
        if (cls >= MarketClass.Colony) tags.Add("colony_plus");   // colony or better
        if (cls >= MarketClass.Port)   tags.Add("port_plus");
        if (cls >= MarketClass.Hub)    tags.Add("hub_plus");
        // Frontier follows what the generator knew: that a system is
        // core-deep, or that another race holds it. CoreDepth is a generator
        // fact, so a held system reads security directly: below 0.7 is the
        // frontier.
        var outOfFaction = holding is not null;
        // An unheld system is frontier by depth (3 or more). A held one is frontier by security
        // (below 0.7). The two rules never both apply.
        if (!outOfFaction && s.CoreDepth >= 3) tags.Add("frontier");
        if (outOfFaction && s.Security < 0.7) tags.Add("frontier");

        // The fishing coast: an ocean in the Ossari's own space.
        if (holding?.Id == "organic" && farmed) tags.Add("ossari_coast");

        // The Saltmarsh: Tau Ceti, or an ocean out on the unheld frontier.
        if (holding is null)
        {
            // Only unheld systems can carry saltmarsh.
            if (s.Name == "Tau Ceti" || (farmed && s.CoreDepth >= 3)) tags.Add("saltmarsh");
        }

        // The Sol port_plus tail: unheld core-deep systems at port or better.
        if (holding is null && s.CoreDepth <= 2 && cls >= MarketClass.Port)
            tags.Add("core_port_plus");

        // Hush on a held system: an outpost (below 0.7) at a station in a
        // quiet archetype, whatever the system's depth.
        if (outOfFaction && s.Security < 0.7 && b.Kind == BodyKind.Station && QuietArchetypes.Contains(s.Archetype))
            tags.Add("hush");

        // The frontier rule, read the same way, also gives the belts of a
        // frontier system their mining shelf. Off the held map a Hush station
        // must also be core-deep.
        bool viaFrontier = holding is null ? s.CoreDepth >= 3 : s.Security < 0.7;
        // This is the unheld counterpart of the held hush rule above. It also needs core depth 3
        // or more and security below 0.7.
        if (holding is null && s.CoreDepth >= 3 && s.Security < 0.7 &&
            b.Kind == BodyKind.Station && QuietArchetypes.Contains(s.Archetype)) tags.Add("hush");
        if (viaFrontier && s.Belts.Count > 0) tags.Add("frontier_mining");

        // A Hush shop is retail for its faction's layperson.
        if (tags.Contains("hush") && holding?.Id == "ai") tags.Add("hush_ai");
        if (tags.Contains("hush") && holding?.Id == "organic") tags.Add("hush_organic");
        return tags;
    }

    // Industrial archetypes: worked stars, the mined motherlode, hubs and crowded skies.
    private static readonly Archetype[] IndustrialArchetypes =
        { Archetype.WorkingSystem, Archetype.Motherlode, Archetype.Hub, Archetype.CrowdedSky };

    /// <summary>What a commodity belongs to: food, a rationed staple that keeps a
    /// capital alive. Decided by tier and class, so it holds whatever the
    /// catalogue calls the item.</summary>
    public static bool IsStaple(Commodity c) =>
        c.Class != GoodClass.Contraband && (c.Tier is "M0" or "M1" or "R0" or "R1"
            || (!c.IsMaterial && c.Class == GoodClass.Basic));

    /// <summary>Hop count to the nearest source, by system id; int.MaxValue off any
    /// reachable source. "Everywhere" sources are at 0.</summary>
    private static int[] SourceDistance(Galaxy galaxy, Commodity c,
        IReadOnlyDictionary<uint, IReadOnlyList<AsteroidFieldSpec>> fields)
    {
        // For an "everywhere" commodity, every trading system is a source at distance 0. The
        // length check keeps c.Ore inside the mix.
        var sampled = Trading(galaxy)
            .Where(s => c.Source == "everywhere" ||
                        fields[s.Id].Any(b => b.Mix.Length > c.Ore && b.Mix[c.Ore] > 0))
            .Select(s => s.Id);
        // A negative hop count means unreachable, and it becomes int.MaxValue.
        return Array.ConvertAll(galaxy.HopsFrom(sampled), h => h < 0 ? int.MaxValue : h);
    }

    /// <summary>The class of a station the catalogue doesn't name. Station names
    /// run in the manifest's station order, so the first station a system lists is
    /// its largest: in a hub system that one is the hub and any later one a port.
    /// A station in a quiet archetype trades as a colony, anywhere else as a
    /// port.</summary>
    public static MarketClass StationClass(StarSystem system, int stationsBefore) =>
        system.Archetype switch
        {
            Archetype.Hub =>
                // The capital's first station is its hub; later ones run alongside
                // it as ports.
                stationsBefore == 0 ? MarketClass.Hub : MarketClass.Port,
            _ => QuietArchetypes.Contains(system.Archetype) ? MarketClass.Colony : MarketClass.Port,
        };

    /// <summary>Does this station open at phase 1: a frontier system's station in
    /// a galaxy that carries a plan?</summary>
    public static bool TradesAsOpenStation(Galaxy galaxy, uint system) =>
        galaxy.Plan is not null && galaxy.IsFrontier(system);

    /// <summary>The class a given station trades at once opened: its own station
    /// position among the system's dockable stations. Null for a body with no open
    /// line.</summary>
    public static MarketClass? OpenStationClass(Galaxy galaxy, StarSystem system, uint body)
    {
        // Only a galaxy with a plan, at a frontier system, opens stations this way.
        if (!TradesAsOpenStation(galaxy, system.Id)) return null;
        int index = 0;
        foreach (var sb in system.Bodies)
        {
            // Counts dockable stations in body order, exactly as Build does. An unnamed station
            // therefore gets the same class from both paths.
            if (sb.Kind != BodyKind.Station || !sb.Dockable) continue;
            if (sb.Id == body) return StationClass(system, index);
            index++;
        }
        // Null when the body is not a dockable station of this system.
        return null;
    }

    /// <summary>
    /// The main systems come first, then each origin region's systems in region order.
    /// </summary>
    public static IEnumerable<StarSystem> Trading(Galaxy galaxy) =>
        galaxy.Systems.Concat(galaxy.Origins.SelectMany(r => r.Systems));

    /// <summary>One market under the normal table, without the protected-core
    /// quota and with the given extra tags.</summary>
    public static MarketSpec BuildFrontier(Galaxy galaxy, EconomyCatalog catalog, StarSystem system,
        SystemBody body, MarketClass cls, Func<int, int> materialJumps, IReadOnlyCollection<string>? extraTags,
        int makerCap = int.MaxValue, string? holder = null) =>
        BuildOne(galaxy, catalog, system, body, cls, materialJumps, extraTags, protectedCore: false,
            phenomenonJumps: int.MaxValue, makerCap: makerCap, holder: holder);

    /// <param name="protectedCore">True for the static markets: the protected
    /// core quota scales the class quota, and a capital's staples keep their
    /// raised floor.</param>
    private static MarketSpec BuildOne(Galaxy galaxy, EconomyCatalog catalog, StarSystem system,
        SystemBody body, MarketClass cls, Func<int, int> materialJumps, IReadOnlyCollection<string>? extraTags,
        bool protectedCore = true, int phenomenonJumps = int.MaxValue, int makerCap = int.MaxValue,
        string? holder = null)
    {
        var def = catalog.Classes[cls];
        // Static markets scale the class quota by ProtectedCoreQh. BuildFrontier markets keep the
        // class quota as it is.
        var qh = def.Qh * (protectedCore ? catalog.ProtectedCoreQh : 1.0);

        var tags = Tags(system, body, cls);
        // Extra tags join before the science kind and line gating read the set.
        if (extraTags is not null) tags.UnionWith(extraTags);

        // Science co-location: the kind derives from what the generator built
        // here, and the kind's catalog tags join the line-gating tag set. The
        // extra_tags branch keeps no kind.
        var science = ScienceCatalog.Default;
        // When extra tags are present the science kind is always empty. Only the empty kind's
        // catalogue tags are then added.
        string scienceKind = extraTags is null
            ? ScienceStations.KindOf(system, body, cls, phenomenonJumps, tags)
            : "";
        tags.UnionWith(ScienceStations.Tags(science, scienceKind));

        var lines = new List<MarketLineSpec>();
        // A hub or better, or any market in the Sol core, sells its materials
        // however far the nearest source lies.
        bool near = cls >= MarketClass.Hub || InSolCore(system);
        var demanded = new HashSet<int>();
        var made = new HashSet<int>();
        // Consumer-only demand: side lines are drawn where bought and never
        // promoted from what the market makes.
        var side = new HashSet<int>();
        // An unheld system trades as "sol".
        var people = Origins.Holding(system)?.Id ?? "sol";
        var retired = RetiredRows.Current;
        // A capital's staples keep a raised floor under the regular table.
        bool capital = protectedCore && cls == MarketClass.Capital;

        // Retired items and other peoples' private lines stay out of the
        // market, and so do goods a held people bans in its own core.
        bool Offered(Commodity c) =>
            !retired.Is(CatalogKind.Item, c.Id) &&
            (c.People is null || c.People == people) &&
            (people == "sol" || !(system.Security >= 0.7) || !c.BannedIn(people));

        // The floor is only ever raised, never lowered. This applies to staples at a static
        // capital only.
        double StapleFloor(Commodity c, double floor) =>
            capital && IsStaple(c) ? Math.Max(floor, catalog.CapitalStapleFloor) : floor;

        // The order is seeded by system, body and index. Each body gets its own order, and the
        // same one on every rebuild.
        ulong Order(int i) => SplitMix.Mix(system.Id, body.Id, (ulong)i);

        for (int ci = 0; ci < catalog.Commodities.Count; ci++)
        {
            var c = catalog.Commodities[ci];
            // Materials and ammo get their own passes below.
            if (c.IsMaterial || c.Ammo) continue;
            if (c.BannedInCore && InSolCore(system)) continue;
            if (!Offered(c)) continue;
            // A good this market both makes and buys is listed only as made.
            if (c.Made.Any(tags.Contains)) made.Add(ci);
            else if (c.Bought.Any(tags.Contains)) (c.Side ? side : demanded).Add(ci);
        }

        // Fill up to the class's minimum demand: first with basic and consumer
        // goods listed nowhere yet, then with the non-industrial goods this
        // market makes, each in a per-body seeded order.
        var priority = Enumerable.Range(0, catalog.Commodities.Count).Where(i =>
            {
                var c = catalog.Commodities[i];
                // Candidates are basic and consumer goods this market neither makes nor already
                // demands.
                return c is { IsMaterial: false, Ammo: false, Class: GoodClass.Basic or GoodClass.Consumer }
                    && Offered(c) && !made.Contains(i) && !demanded.Contains(i);
            }).OrderBy(Order).ToList();
        // Made goods other than processed or manufactured ones are promoted only after the basic
        // and consumer candidates run out.
        priority.AddRange(made.Where(i =>
                catalog.Commodities[i].Class is not (GoodClass.Processed or GoodClass.Manufactured))
            .OrderBy(Order));
        // Promotion stops at MinDemanded. A market already at or above it promotes nothing, and
        // one with too few candidates stays short. A promoted good loses its producer line.
        foreach (int i in priority)
        {
            if (demanded.Count >= def.MinDemanded) break;
            demanded.Add(i);
            made.Remove(i);
        }

        for (int i = 0; i < catalog.Commodities.Count; i++)
        {
            var c = catalog.Commodities[i];
            if (c.Ammo) continue; // appended below
            if (c.IsMaterial)
            {
                var tier = catalog.Materials[c.Tier];
                int jumps = materialJumps(i);
                // A lode material with no reachable source reads as distant,
                // the more so the nearer the system lies to the core.
                if (jumps == int.MaxValue && c.Source == "lode")
                    jumps = Math.Max(0, 6 - system.CoreDepth) + 4;
                double bid = c.Price;
                // A SellWithin of zero or less puts no range limit on selling.
                bool sells = tier.NpcSells &&
                    (tier.SellWithin <= 0 || near || jumps <= tier.SellWithin);
                // When the NPC does not sell, the ask is 0. The bid stays in either case.
                lines.Add(new MarketLineSpec(c, sells ? bid * catalog.NpcAskMarkup : 0,
                    bid * catalog.NpcBidMarkdown, tier.Qh * qh,
                    StapleFloor(c, tier.Floor), tier.Beta, 0));
                continue;
            }
            // Contraband has its own band; everything else reads the band for its price.
            var band = c.Class == GoodClass.Contraband ? catalog.ContrabandBand : catalog.BandFor(c.Price);
            if (made.Contains(i))
            {
                // An industrial product in supply is a lot the keep ships on,
                // with zero consumption: it restocks at most a lot at a time
                // instead of holding a standing stock.
                double lotQh = c.Class is GoodClass.Processed or GoodClass.Manufactured
                    ? catalog.LotValue / c.Price * def.Qh : 0;
                // A lot line holds no standing quota (Qh 0) and restocks to lotQh. A non-lot line
                // is the reverse.
                lines.Add(new MarketLineSpec(c, band.Producer * c.Price, 0,
                    lotQh > 0 ? 0 : catalog.GoodsQhValue / c.Price * qh,
                    0, 0, lotQh));
            }
            else if (So.Sim.Science.ScienceCatalog.IsData(c.Id) && (demanded.Contains(i) || side.Contains(i)))
            {
                // Storage-limited stock: a science kind's consumption line takes
                // what the lab row's cap stores, whatever the class quota asked.
                double capTonnes = ScienceStations.CapTonnes(science, cls, c.Id);
                // The quota and the cap are both the lab row's tonnes. The class quota plays no
                // part here.
                lines.Add(new MarketLineSpec(c, 0, band.Consumer * c.Price, capTonnes,
                    catalog.GoodsFloor, catalog.GoodsBeta, 0) { Cap = capTonnes });
            }
            else if (demanded.Contains(i) || side.Contains(i))
                // A listed good holds a buffer worth the goods value at the
                // class quota, bought at the consumer band.
                lines.Add(new MarketLineSpec(c, 0, band.Consumer * c.Price,
                    catalog.GoodsQhValue / c.Price * qh,
                    StapleFloor(c, catalog.GoodsFloor), catalog.GoodsBeta, 0));
        }
        // Every colony or better outside the organic people's space sells the
        // personal-defence equipment its people may buy, with no demand line.
        if (cls >= MarketClass.Colony && people != "organic")
            for (int ai = 0; ai < catalog.Commodities.Count; ai++)
            {
                var c = catalog.Commodities[ai];
                if (c is { Ammo: true } && Offered(c))
                    lines.Add(new MarketLineSpec(c, catalog.BandFor(c.Price).Producer * c.Price, 0,
                        catalog.GoodsQhValue / c.Price * qh, 0, 0, 0));
            }
        // The class's stock half-life, in market steps.
        long halfLife = (long)Math.Round(def.HalfLifeHours * 3600.0 / catalog.MarketStepSeconds);
        return new MarketSpec(system.Id, body.Id, body.Name, cls, halfLife, lines)
        {
            Makers = ModuleMakers.LinesFor(catalog.Makers, system, body, cls, tags, makerCap, holder),
            ScienceKind = scienceKind,
            ShortagePremium = catalog.ShortagePremium, CrisisPremium = catalog.CrisisPremium
        };
    }
}
