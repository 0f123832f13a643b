using So.Sim.World;

namespace So.Sim.Territory;

/// <summary>Every fort's place and role.</summary>
public static class NpcForts
{
    /// <summary>
    /// Ids at or above 2^30 (1,073,741,824) count as NPC ids. Gate forts take IdBase OR'd with
    /// their gate id as the body id, so they land in this range.
    /// </summary>
    public const uint IdBase = 1u << 30;

    /// <summary>Jumps a pirate Stronghold reaches, measured from the web's seat.</summary>
    public const int StrongholdJumps = 6;

    /// <summary>Pirate systems per founded Stronghold, between the floor and the top.</summary>
    public const int SystemsPerStronghold = 15;
    /// <summary>
    /// The Stronghold count is kin.Count / SystemsPerStronghold, clamped to these bounds. With 40
    /// systems in reach, 40/15 = 2; with 120, 8 is clamped to 6. This count is only a ceiling:
    /// fewer are placed when candidates run out.
    /// </summary>
    public const int StrongholdsMin = 2;
    public const int StrongholdsMax = 6;

    /// <summary>
    /// StarForts.ModelOf compares against this exact text, so the two must change together.
    /// </summary>
    public const string Tithers = "the Tithers";
    public const string HushTrade = "the Hush Trade";
    public const string Glints = "the Glints";

    /// <summary>
    /// XOR'd with the seed only for the Stronghold ordering. Changing it reshuffles which systems
    /// get Strongholds.
    /// </summary>
    private const ulong Salt = 0x4E50_4346_4F52_5453UL; // "NPCFORTS"

    public const uint GateBodyBase = 1u << 30;

    /// <summary>How many accumulated civilian fort points earn an owned world its own Civilian fort — a Refinery and two Outposts say it is worked.</summary>
    public const int CivFortWorks = 4;

    /// <summary>
    /// Ids under 2^30 never count as NPC ids.
    /// </summary>
    public static bool IsNpcId(uint id) => id >= IdBase;

    /// <summary>A system's capital — the station it is actually held by — falling back to its most pressing establishment.</summary>
    public static SystemBody? CapitalBody(StarSystem s) =>
        s.Bodies.OrderBy(b => b.Id).FirstOrDefault(b => b.Kind == BodyKind.Station)
    ?? s.Bodies.OrderBy(b => b.Id).FirstOrDefault(TerritoryRules.CountsForControl);

    /// <summary>The system's richest world, the one to put a fort on.</summary>
    public static SystemBody? RichestWorld(StarSystem s) =>
        s.Bodies.Where(TerritoryRules.CountsForControl)
                .OrderByDescending(TerritoryRules.RichnessOf).ThenByDescending(b => b.Radius).ThenBy(b => b.Id).FirstOrDefault()
            // Whatever the system still holds is better than an empty star.
            ?? s.Bodies.Where(TerritoryRules.Claimable).OrderBy(b => b.Id).FirstOrDefault();

    /// <summary>True when the system has one worth a Bastion rather than a lesser redoubt.</summary>
    private static bool HasRichWorld(StarSystem s) => s.Bodies.Any(b => TerritoryRules.CountsForControl(b) && TerritoryRules.RichnessOf(b) == Richness.Rich);

    /// <summary>Read off the seeded pirate powers, one for each web whose origin has one.</summary>
    public static IReadOnlyList<PirateSeat> Seats(Galaxy g)
    {
        List<PirateSeat> seats = [];

        for (var w = 0; w < g.Webs; w++)
        {
            var p = So.Sim.Social.PiratePowers.OfOrigin(g.WebOrigin(w));
            if (p is null) continue;

            // Web 0 has no Origins entry, so it skips the named lookup. Origins[w-1] serves web w.
            // Then the plan's pin is tried, and the most-held system is the last resort.
            var seat = (w > 0 ? g.Origins[w - 1].Named(p.Seat)?.Id : null)
                    ?? g.Plan?.Pin(p.Seat)
                    ?? MostHeldLanes(g, w, p.Holder);

            // A seat is dropped unless its system resolves and has a capital body. Sealed bodies
            // and pirate-capital forts both come from this list, so a dropped seat gets neither.
            if (seat is { } id && g.Find(id) is { } s && CapitalBody(s) is { } cap) seats.Add(new PirateSeat(w, p.FortPower, id, cap.Id));
        }

        return seats;
    }

    /// <summary>The gate web's widest seat — the system in it the clans hold the most of, ties going to the older one.</summary>
    private static uint? MostHeldLanes(Galaxy g, int web, string holder)
    {
        // Web 0 draws its candidates from the frontier; web w > 0 draws from Origins[w-1].
        IEnumerable<uint> lanes = web == 0 ? g.Frontier.Nodes.Select(n => n.Id) : g.Origins[web - 1].Systems.Select(s => s.Id);

        var best = uint.MaxValue;
        // Starting at -1 lets the first held system win even with no held neighbours. The strict >
        // keeps the earlier one on ties. The result is null only when the holder holds none of the
        // candidates.
        var bestCount = -1;

        foreach (var id in lanes)
        {
            if (Social.Holders.At(g, id) != holder) continue;

            // Counts the neighbours held by the same holder. The system itself is not counted.
            var lanesHeld = g.JumpNeighbours(id).Count(n => Social.Holders.At(g, n) == holder);
            if (lanesHeld > bestCount) { best = id; bestCount = lanesHeld; }
        }

        return bestCount < 0 ? null : best;
    }

    /// <summary>The bodies the pirates will not let be owned.</summary>
    public static HashSet<(uint System, uint Body)> SealedBodies(Galaxy g) =>
        Seats(g).Select(s => (s.Capital, s.Body)).ToHashSet();

    /// <summary>A web's fort look — every web but the classic first one has its own ruins.</summary>
    private static FortLook WebLook(Galaxy g, int web) => web > 0 ? StarForts.LookOf(g.WebOrigin(web)) : FortLook.Standard;

    /// <summary>Every NPC fort in the galaxy.</summary>
    public static IReadOnlyList<NpcFortSite> Of(Galaxy g, History.HistoryRecord history,
        IReadOnlyList<NpcGateEnd>? gateEnds = null)
    {
        // Each web's capital, paired with its web index, becomes an OriginHome Citadel.
        var homes = Enumerable.Range(0, g.Webs).Select(w => (System: g.WebCapital(w), Power: w)).ToList();

        // Core is every system of g.Systems plus the first CoreCount systems of each origin.
        var core = g.Systems.Concat(g.Origins.SelectMany(r => r.Systems.Take(r.CoreCount)));

        // Only living, unabsorbed minor powers whose home index lies in [0, AllCount) qualify. The
        // range check precedes the uint cast. Ordering by id keeps the placement order stable from
        // run to run.
        var outworlds = history.Species
            .Where(s => s.Living && s.Status != History.SpeciesStatus.Absorbed
                        && s.Stage == History.Stage.MinorPower && s.Home >= 0 && s.Home < g.AllCount)
            .OrderBy(s => s.Id)
            .Select(s => ((uint)s.Home, s.Nickname))
            .ToList();

        // The final predicate admits any system in webs other than 0. In web 0 it admits a system
        // only when its holder is a pirate.
        return Place(new NpcFortWorld(g.Seed, core, homes, Seats(g), outworlds, gateEnds ?? [], g.Find, g.JumpNeighbours, g.IsProtectedCore,
            w => WebLook(g, w), g.WebOf, (w, s) => w != 0 || Social.Holders.IsPirate(Social.Holders.At(g, s))));
    }

    /// <summary>Where the forts stand, given nothing but a map's derived facts.</summary>
    public static IReadOnlyList<NpcFortSite> Place(NpcFortWorld w)
    {
        List<NpcFortSite> list = [];
        // Records systems already holding a fort, so each system gets at most one from the passes
        // below.
        HashSet<uint> used = [];

        void site(StarSystem s, SystemBody? body, NpcFortRule rule, FortSize size, FortLook look, bool isProtected, string power)
        {
            // Because the first claim wins, the order of the passes sets priority: homes, pirate
            // capitals, minor powers, core gates and rich worlds, then Strongholds.
            if (body is null || !used.Add(s.Id)) return;   // one fort for each system: the first to claim it keeps it
            list.Add(new NpcFortSite(s.Id, body.Id, rule, size, look, isProtected, power, 0));
        }

        // Home Citadels go first, so no later rule can take a web capital.
        foreach (var (home, web) in w.Homes)
            if (w.Find(home) is { } hs) site(hs, RichestWorld(hs), NpcFortRule.OriginHome, FortSize.Citadel, w.LookOfWeb(web), true, "");

        // The pirate powers' capitals: each keeps a Bastion security post on its seat's body.
        foreach (var seat in w.Seats)
            if (w.Find(seat.Capital) is { } psys && psys.Bodies.FirstOrDefault(b => b.Id == seat.Body) is { } body)
                site(psys, body, NpcFortRule.PirateCapital, FortSize.Bastion, FortLook.Standard, true, seat.Power);

        // The minor powers' own capitals, in order of settlement; each reads as protected only where its system is.
        foreach (var (sys, power) in w.MinorPowers)
            if (w.Find(sys) is { } mp)
                site(mp, RichestWorld(mp), NpcFortRule.MinorPower, FortSize.Bastion, FortLook.Standard, w.IsProtected(sys), power);

        var edge = w.GateEnds.Select(e => e.System).ToHashSet();

        foreach (var s in w.Core)
        {
            // Only depths 1–4 place core forts. Depth 1–2 needs a gate end and gets a Bastion;
            // depth 3–4 needs a rich world and gets a Redoubt.
            var depth = s.CoreDepth;

            if (depth is 1 or 2 && edge.Contains(s.Id))
                site(s, RichestWorld(s), NpcFortRule.InnerGate, FortSize.Bastion, w.LookOfWeb(w.WebOf(s.Id)), true, "");

            else if (depth is 3 or 4 && HasRichWorld(s))
                site(s, RichestWorld(s), NpcFortRule.OuterRich, FortSize.Redoubt, w.LookOfWeb(w.WebOf(s.Id)), true, "");
        }

        // Strongholds run after every other pass and skip used systems. Seats go in list order, so
        // an earlier seat's Strongholds block a later seat's.
        foreach (var seat in w.Seats)
            Strongholds(w, seat, used, list);

        // Gate forts bypass site() and the used set, so a gate-end system can carry a gate fort as
        // well as another fort. Ordering by gate id keeps the list stable. Depth ≤ 2 gives a
        // Bastion, otherwise a Redoubt.
        foreach (var end in w.GateEnds.OrderBy(e => e.Gate))
            list.Add(new NpcFortSite(end.System, IdBase | end.Gate, NpcFortRule.Gate,
                end.Depth <= 2 ? FortSize.Bastion : FortSize.Redoubt, w.LookOfWeb(w.WebOf(end.System)), w.IsProtected(end.System), "", end.Gate));

        return list;
    }

    /// <summary>
    /// A pirate web's Strongholds: the systems within six jumps of its seat make its hold, and the forts go on the richest worlds among them,
    /// in an order hashed from the seed, kept a jump apart from each other.
    /// </summary>
    private static void Strongholds(NpcFortWorld w, PirateSeat seat, HashSet<uint> used, List<NpcFortSite> list)
    {
        // The six jumps from the seat.
        HashSet<uint> kin = [seat.Capital];
        // A breadth-first search outward from the seat. kin holds every system reached, including
        // the seat itself.
        List<uint> front = [seat.Capital];

        // Stops after StrongholdJumps rings, or sooner when a ring adds nothing new.
        for (var step = 1; step <= StrongholdJumps && front.Count > 0; step++)
        {
            List<uint> next = [];
            foreach (var f in front)
            foreach (var n in w.Neighbours(f))
                if (kin.Add(n)) next.Add(n);
            front = next;
        }

        var count = Math.Clamp(kin.Count / SystemsPerStronghold, StrongholdsMin, StrongholdsMax);
        List<uint> placed = [];

        // The capital, protected systems, used systems, other webs' systems and misfits are
        // excluded. The SplitMix hash of (seed ^ Salt, capital, id) gives the same order for the
        // same seed.
        foreach (var id in kin
                     .Where(id => id != seat.Capital && !w.IsProtected(id) && !used.Contains(id)
                                 && w.WebOf(id) == seat.Web && w.StrongholdFits(seat.Web, id))
                     .OrderBy(id => SplitMix.Mix(w.Seed ^ Salt, seat.Capital, id)))
        {
            // Rejected candidates do not count towards the limit; only placed Strongholds do.
            if (placed.Count >= count) break;
            // Siting spreads the forts out: none within a jump of one already founded.
            if (placed.Any(t => w.Neighbours(t).Contains(id))) continue;
            if (w.Find(id) is not { } s) continue;

            // A system carrying nothing worth a fortress's name gets none.
            if (RichestWorld(s) is not { } body || !TerritoryRules.CountsForControl(body)) continue;

            // Marking the system used keeps later seats' Strongholds off it.
            used.Add(id);
            placed.Add(id);
            // Strongholds are always unprotected Citadels.
            list.Add(new NpcFortSite(id, body.Id, NpcFortRule.PirateStronghold, FortSize.Citadel,
                FortLook.Standard, false, seat.Power, 0));
        }
    }

    /// <summary>
    /// The fort a free world's own people raise once its economy has earned enough civilian fort points.
    /// Sited on the richest world of the system it stands in.
    /// </summary>
    public static NpcFortSite? CivFort(StarSystem s, int works, string power)
    {
        // Returns null below four points, or when the system has no body RichestWorld accepts.
        // Unlike Strongholds, any claimable fallback body is accepted here.
        if (works < CivFortWorks || RichestWorld(s) is not { } body) return null;
        return new NpcFortSite(s.Id, body.Id, NpcFortRule.Civilian, FortSize.Watchpost, FortLook.Standard,
            false, power, 0);
    }

    /// <summary>Which depth band a protected system sits in, or "open" when it is not protected.</summary>
    public static string BandOf(Galaxy g, uint system) =>
        !g.IsProtectedCore(system) ? "open"
        : (g.Find(system)?.CoreDepth ?? 0) switch
        {
            <= 0 => "0",
            1 or 2 => "1-2",
            3 or 4 => "3-4",
            _ => "5+",
        };
}
