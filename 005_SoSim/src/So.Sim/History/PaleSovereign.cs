namespace So.Sim.History;

using System.Reflection;
using System.Text.Json;

using So.Sim.Creatures;
using So.Sim.Encounters;
using So.Sim.World;

/// <summary>The galaxy's second Elder city, world-owned in <c>pale_sovereign.json</c> (EE-2
/// double-dip, like the Smith-city): a busy polity that keeps building when its people are gone,
/// a Steward who remembers being built, and the apex designed hostile this time. It does not grow
/// nests. Everything below is PLACEMENT; the drone's stats live in the WORLD file.</summary>
public static class PaleSovereign
{
    private sealed class DataFile
    {
        public FaunaSpecies Drones { get; set; }
    }

    /// <summary>A scored Frontier candidate: its system, open band, whether it is a dead end
    /// and whether it holds a null zone.</summary>
    private readonly record struct FrontierNodeView(uint Id, int Band, bool DeadEnd, bool Zone);

    private static FaunaSpecies _drones;

    /// <summary>The drone cloud, from the WORLD file (validated at load; a per-world thing the
    /// way the Smiths' figure is).</summary>
    public static FaunaSpecies Drones =>
        _drones ?? (_drones = LoadDrones());

    private static FaunaSpecies LoadDrones()
    {
        using var s = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("So.Sim.History.pale_sovereign.json")
            ?? throw new InvalidOperationException(
                "pale_sovereign.json is not embedded");
        var f = JsonSerializer.Deserialize<DataFile>(s, EncounterCatalog.Json)
            ?? throw new FormatException("pale_sovereign.json is empty");
        var d = f.Drones ?? throw new FormatException(
            "pale_sovereign.json: no drones");
        // Validation problems are collected into one list so a bad file reports them all in one
        // exception.
        var errors = FaunaCatalog.Validate([d], true);
        if (d.Kind != FaunaKind.Swarm)
        {
            errors.Add("the drones are a swarm");
        }
        if (d.Title.Length > 0)
        {
            errors.Add("the drones earn no title");
        }
        // A null Reward passes, and so does a Chance of exactly 0.25.
        if (d.Reward is { Chance: > 0.25 })
        {
            // a guaranteed core line would refuel the very station the crew is here
            // to break
            errors.Add("a Breaker Core comes from at most a quarter of clouds (the station replaces them)");
        }
        if (errors.Count > 0)
        {
            throw new FormatException("pale_sovereign.json: " + string.Join("; ", errors));
        }
        return d;
    }
    /// <summary>Cached per galaxy in a <c>ConditionalWeakTable</c>, so a cached placement
    /// does not keep its galaxy alive.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Galaxy, StrongBox>
        Cache = new();

    private sealed class StrongBox
    {
        public SovereignPlace Place;
        public ulong Key;
    }

    /// <summary>How far it is always placed into the galaxy (the brief's floor).</summary>
    public const int MinJumps = 8;

    /// <summary>How far its station keeps from the city's host point. A figure of geometry,
    /// not a rule like the others.</summary>
    public const double StationStandoff = 11000;

    /// <summary>The vault's reach: the ring the prize crew fly past before docking.</summary>
    public const double VaultReach = 250;

    /// <summary>The vault orbits fast: a station's standard drift is forty (home), and fifteen
    /// here would have the crew chasing a slow circle up a ninety-degree arc. Sixty is a
    /// pace they can keep up with, and still slow against the station beside it.</summary>
    public const double VaultSpeed = 60;

    /// <summary>The station's own solid radius: the station's ring keeps clear of the bodies
    /// by it (a clear margin, not a rule).</summary>
    public const double StationRadius = 3200;

    /// <summary>The debris arc's radius from the station. The radius and half-width of the
    /// polar arc are sanctuary (invariant 20).</summary>
    public const double DebrisArcRadius = 2600;

    public const double DebrisArcHalfWidth = 350;

    /// <summary>The hull model key the ruined station renders with (client asset, the
    /// cache-bust discipline).</summary>
    public const string ModelKey = "station_pale_sovereign";

    /// <summary>The portrait for the Steward's transmission.</summary>
    public const string PortraitKey = "steward";

    /// <summary>The Steward's audio.</summary>
    public const string BreathingKey = "sovereign_breathing";

    /// <summary>How many vocal lines (<c>sovereign_steward_01..08</c>).</summary>
    public const int Lines = 8;

    /// <summary>The city's placement in this galaxy, cached per galaxy and recomputed when
    /// the record's seed or site count changes, or <c>null</c> when no system qualifies.</summary>
    public static SovereignPlace Of(
        HistoryRecord record, Galaxy galaxy)
    {
        // GetOrCreateValue builds an empty StrongBox on first sight of a galaxy, and the lock
        // serialises placement per galaxy, so concurrent callers for one galaxy compute it once.
        var box = Cache.GetOrCreateValue(galaxy);
        lock (box)
        {
            // A fresh box has Key 0 and a null Place, so the null test forces the first
            // computation. A null placement is never kept, so a galaxy with no qualifying system
            // is rescanned on every call.
            var key = record.GalaxySeed
                ^ ((ulong)record.Sites.Count << 40)
                ^ 0x50AE5011u;
            if (box.Key != key || box.Place == null)
            {
                box.Place = Place(record, galaxy);
                box.Key = key;
            }
            return box.Place;
        }
    }

    public static SovereignPlace Place(
        HistoryRecord record, Galaxy galaxy)
    {
        // Precondition for Pick: the scored list is non-empty, since Min throws on an empty
        // sequence.
        var (scored, isRefuge) = Candidates(
            record, galaxy, megasiteCounts: true);
        if (scored.Count == 0)
        {
            return null;
        }
        var chosen = Pick(record, scored);
        return Build(record, galaxy, chosen, isRefuge);
    }

    /// <summary>The Frontier system the same rule picks when megasites do not count toward
    /// the score, or <c>-1</c> when no system qualifies.</summary>
    public static int MegasiteSystem(
        HistoryRecord record, Galaxy galaxy)
    {
        var (scored, _) = Candidates(
            record, galaxy, megasiteCounts: false);
        // Passing megasiteCounts: false means this answer ignores Breakers sites, so it can differ
        // from Place's system.
        return scored.Count == 0 ? -1 : (int)Pick(record, scored).Id;
    }

    private static FrontierNodeView Pick(
        HistoryRecord record,
        List<(FrontierNodeView Node, int Score)> scored)
    {
        // the lowest score wins; ties are broken by the galaxy seed
        int best = scored.Min(s => s.Score);
        var tied = scored.Where(s => s.Score == best)
            .Select(s => s.Node).ToList();
        // The tie-break stream depends only on the galaxy seed, so the same record always yields
        // the same pick. A single tied node is index 0.
        return tied[(int)(
            new SplitMix(SplitMix.Mix(record.GalaxySeed, 0x5011E4E1u, 0))
            .Next() % (ulong)tied.Count)];
    }

    /// <summary>The scored Frontier shortlist and the refuge predicate. With
    /// <c>megasiteCounts</c> a system holding a Breakers megasite scores lower (and the
    /// lowest score wins); without it such systems score like any other.</summary>
    private static (
        List<(FrontierNodeView Node, int Score)> Scored,
        Func<uint, bool> IsRefuge) Candidates(
        HistoryRecord record, Galaxy galaxy, bool megasiteCounts)
    {
        var plan = galaxy.Frontier;
        // systems the earlier dead sites already hold
        var story = new HashSet<int>(DeadBefore.Place(record, galaxy).Select(d => d.System));
        // the homes of living species: advanced ones make a system a refuge, any one
        // keeps the city out
        var living = new HashSet<int>(record.Species
            .Where(s => s.Status == SpeciesStatus.Alive && s.Stage >= Stage.Spacefaring)
            .Select(s => s.Home));
        var inhabited = new HashSet<int>(record.Species
            .Where(s => s.Status == SpeciesStatus.Alive).Select(s => s.Home));
        // A candidate needs an open band of at least 8. It must not be the undertow node, hold an
        // earlier dead site or be any living species' home, and it must place in the Drift or Ice
        // region.
        var grove = galaxy.OpenSpace.Where(id =>
                galaxy.OpenBand(id) >= 8 && id != plan.UndertowNode
                && !story.Contains((int)id) && !inhabited.Contains((int)id)
                && EncounterRegions.Placement(galaxy, id)
                    is EncounterRegion.Drift or EncounterRegion.Ice)
            .ToList();
        // on a sized galaxy, keep to the systems within the reach whenever any are
        double reach = galaxy.Plan is { } cfgPlan
            ? Math.Round(DebrisArcHalfWidth * Math.Sqrt(
                cfgPlan.AskedSystems / 100000.0))
            : double.MaxValue;
        // Example: AskedSystems 100000 gives a reach of 350, 400000 gives 700 and 25000 gives 175.
        // Without a Plan the reach is unbounded. The narrowing only applies when it leaves at
        // least one system.
        if (grove.Any(
                id => galaxy.OpenBand(id) <= reach))
        {
            grove = grove.Where(
                id => galaxy.OpenBand(id) <= reach).ToList();
        }
        // systems within seven web lanes of a refuge are out
        var mask = galaxy.HopsFrom(
            Enumerable.Range(0, galaxy.AllCount).Select(i => (uint)i)
                .Where(id => galaxy.IsProtectedCore(id) || living.Contains((int)id)),
            LaneSet.Web, 7);
        // HopsFrom marks systems reached within seven web lanes of a protected core or a
        // spacefaring home with a non-negative count. nearSaved is indexed by system id.
        bool[] nearSaved = Array.ConvertAll(mask, h => h >= 0);
        var scored = new List<(FrontierNodeView, int)>();
        foreach (var id in grove)
        {
            var system = galaxy.Find(id);
            // The Frontier plan's faction for the node overrides the system's own. An unclaimed
            // system keeps its candidacy even with a station, while a claimed one with a station
            // is dropped.
            bool zone = (plan.Node(id)?.Faction
                ?? system.Faction) == "Unclaimed";
            if (!zone && system.Bodies.Any(
                    b => b.Kind == BodyKind.Station))
            {
                continue;
            }
            if (nearSaved[id])
            {
                continue;
            }
            // A dead end has exactly one jump neighbour.
            bool deadEnd = galaxy.JumpNeighbours(id).Count == 1;
            bool nullZone = system.Fields.Any(f => f.Kind == FieldKind.NullZone);
            bool shattered = megasiteCounts
                && ElderPin(record, (int)id, shatteredOnly: true) >= 0;
            bool megasite = megasiteCounts
                && ElderPin(record, (int)id, shatteredOnly: false) >= 0;
            // a dead end before a through node, a null zone before none, unclaimed
            // before claimed, and a Breakers megasite before all
            int score = (deadEnd ? (nullZone ? 3 : 4) : (nullZone ? 7 : 8))
                + (zone ? 0 : 10) - (shattered ? 40 : megasite ? 20 : 0);
            // Worked scores: an unclaimed dead end with a null zone and an Elder megasite scores 3
            // + 0 - 40 = -37. A claimed through node with neither scores 8 + 10 = 18. An Elder
            // megasite also counts as a megasite, but only the 40 is taken off.
            scored.Add((
                new FrontierNodeView(id, galaxy.OpenBand(id), deadEnd, nullZone), score));
        }
        // The refuge predicate uses the same sources as the seven-lane mask.
        return (scored, id => galaxy.IsProtectedCore(id) || living.Contains((int)id));
    }

    /// <summary>The Breakers' Elder-made site at this system, or <c>-1</c>. An Elder
    /// megasite is preferred over the others; with <c>shatteredOnly</c> only an Elder
    /// megasite counts.</summary>
    public static int ElderPin(
        HistoryRecord record, int system, bool shatteredOnly)
    {
        HistorySite pin = null;
        foreach (var s in record.SitesIn(system))
        {
            if (!s.ElderMade)
            {
                continue;
            }
            var e = record.ElderOf(s.Elder);
            // An unknown Elder comes back null and is skipped with the non-Breakers sites.
            if (e?.Template != ElderTemplate.Breakers)
            {
                continue;
            }
            bool shat = s.Kind == SiteKind.ElderMegasite;
            if (shatteredOnly && !shat)
            {
                continue;
            }
            // The first Breakers site found is kept unless a later one is an Elder megasite and
            // the kept one is not. After that, later sites never displace it.
            if (pin == null
                || (shat && pin.Kind != SiteKind.ElderMegasite))
            {
                pin = s;
            }
        }
        return pin?.Id ?? -1;
    }

    private static SovereignPlace Build(
        HistoryRecord record, Galaxy galaxy, FrontierNodeView node,
        Func<uint, bool> isRefuge)
    {
        var system = galaxy.Find(node.Id);
        var nbrs = galaxy.JumpNeighbours(node.Id);
        var toSol = galaxy.CapitalHops();
        // Systems that are unreachable or out of range sort as int.MaxValue, so they are picked as
        // the back neighbour only if nothing else is.
        int d(uint x) => x < toSol.Length && toSol[x] >= 0 ? toSol[x] : int.MaxValue;
        // the back neighbour: the one fewest jumps from the capital, then the lowest id
        uint backId = nbrs.OrderBy(d).ThenBy(x => x).First();
        var back = galaxy.Find(backId);
        var backPoint = system.ArrivalPoint(back);
        // Draw order on this stream is fixed: the side sign, then the host angle (only without a
        // null zone), then the three vault jitters. Reordering them moves every later placement.
        var rng = new SplitMix(SplitMix.Mix(record.GalaxySeed, node.Id, 0x5CA2u));
        // the first radius, in steps of 500 from one bound toward the other, that clears
        // every body by the margin; the first bound when none does
        double Clear(double from, double to, double margin)
        {
            // Example: from 30000 to 32000 tries 30000, 30500, 31000, 31500 and 32000. When from
            // exceeds to, the scan steps downward.
            double step = from <= to ? 500 : -500;
            for (double r = from;
                step > 0 ? r <= to : r >= to;
                r += step)
            {
                if (system.Bodies.All(b =>
                    Math.Abs(b.Position.Length - r) > b.Radius + margin))
                {
                    return r;
                }
            }
            return from;
        }

        // a null zone, when the system has one, hosts the city at its centre
        var zone = system.Fields.FirstOrDefault(
            f => f.Kind == FieldKind.NullZone);
        double arrivalAngle = Math.Atan2(backPoint.Y, backPoint.X);
        double sideSign = (rng.Next() & 1) == 0 ? 1 : -1;
        Vec2 host;
        // Without a null zone the host ring starts at 55% of SectorRadius, clamped between
        // StarKeepOut + 5000 and SectorRadius - 5000. Math.Clamp throws when that lower bound
        // exceeds the upper.
        if (zone != null)
        {
            host = zone.Centre;
        }
        else
        {
            // a clear ring between the star keep-out and the sector's edge, 100 to 130
            // degrees off the arrival axis, to a seeded side
            double hostRing = Clear(
                Math.Clamp(
                    system.SectorRadius * 0.55,
                    system.StarKeepOut + 5000,
                    system.SectorRadius - 5000),
                system.SectorRadius - 4000, 1500);
            // The offset is 100 degrees plus up to 30 more, on the seeded side of the arrival
            // axis.
            double hostAngle = arrivalAngle + sideSign
                * (Math.PI * 100 / 180 + rng.NextDouble() * Math.PI * 30 / 180);
            host = new Vec2(Math.Cos(hostAngle), Math.Sin(hostAngle)) * hostRing;
        }
        // The ring is scanned inward from the sector's edge. A margin of 3700 is StationRadius
        // plus 500.
        double ripRing = Clear(
            system.SectorRadius - StationRadius - 1500,
            system.StarKeepOut + StationRadius + 2000, 3700);
        // The station is aimed 40 degrees past the host, on the same side.
        double ripAngle = Math.Atan2(host.Y, host.X)
            + sideSign * Math.PI * 40 / 180;
        // scan the station's ring in 5-degree steps for the point nearest the aimed angle
        // that keeps the standoff from the host and clear of the arrival point
        Vec2? pos = null;
        double bestDelta = double.MaxValue;
        // There are 72 candidates at 5 degrees each. A point is rejected if it lies within
        // StationStandoff (11000) of the host or within 14200 of the arrival point.
        for (int k = 0; k < 72; k++)
        {
            double a = k * 2 * Math.PI / 72;
            var c = new Vec2(Math.Cos(a), Math.Sin(a)) * ripRing;
            if ((c - host).Length < StationStandoff
                || (c - backPoint).Length < 14200)
            {
                continue;
            }
            // IEEERemainder folds the difference into [-pi, pi], so its absolute value is the
            // angular distance. With strict "<", the lowest k wins a tie.
            double delta = Math.Abs(Math.IEEERemainder(
                a - ripAngle, 2 * Math.PI));
            if (delta < bestDelta)
            {
                bestDelta = delta;
                pos = c;
            }
        }
        // If every ring point is rejected, the station goes opposite the host on the same ring. A
        // host at the origin leaves no direction, so the station goes on the +X axis.
        var position = pos ?? (host.Length > 1
            ? host * (-ripRing / host.Length)
            : new Vec2(ripRing, 0));
        var drones = new List<DroneSite>();
        // two on the outer band, flanking the line from the arrival point to the host
        Vec2 backward = host - backPoint;
        // Flooring the length at 1 avoids dividing by zero when the host sits on the arrival
        // point.
        double bl = Math.Max(1, backward.Length);
        Vec2 perp = new(-backward.Y / bl, backward.X / bl);
        // The outer pair sits 40% and 70% of the way from the arrival point to the host, 1500 to
        // either side of that line.
        drones.Add(new DroneSite(
            backPoint + backward * 0.4 + perp * 1500,
            DroneLayer.Outer));
        drones.Add(new DroneSite(
            backPoint + backward * 0.7 - perp * 1500,
            DroneLayer.Outer));
        // three on a ring around the host
        for (int k = 0; k < 3; k++)
        {
            // The three vault drones are 120 degrees apart, each jittered by up to 0.5 radians, at
            // 2200 from the host.
            double a = k * 2 * Math.PI / 3
                + rng.NextDouble() * 0.5;
            drones.Add(new DroneSite(
                host + new Vec2(Math.Cos(a), Math.Sin(a)) * 2200,
                DroneLayer.Vault));
        }
        // three on the station's star-facing side
        double ripe = Math.Atan2(-position.Y, -position.X);
        // ripe points from the station toward the star at the origin. The three drones sit at -45,
        // 0 and +45 degrees from it, 5200 out, beyond StationRadius. That makes eight drone sites
        // in all.
        for (int k = -1; k <= 1; k++)
        {
            double a = ripe + k * Math.PI / 4;
            drones.Add(new DroneSite(
                position + new Vec2(Math.Cos(a), Math.Sin(a)) * 5200,
                DroneLayer.Station));
        }
        // systems grouped by jump distance from the city's own system, nearest first
        var hops = galaxy.JumpHops(node.Id);
        var rings = Enumerable.Range(0, hops.Length).Where(id => hops[id] >= 0)
            .GroupBy(id => hops[id]).OrderBy(g => g.Key);
        return new SovereignPlace(node.Id, backId,
            ElderPin(record, (int)node.Id, shatteredOnly: false),
            backPoint, position, StationRadius, host, zone != null, drones,
            Band(isRefuge), Band(galaxy.IsProtectedCore), node.DeadEnd);

        // the jump distance of the nearest ring holding a system that matches
        int Band(Func<uint, bool> matches)
        {
            // Ring 0 is the city's own system. When no reachable system matches, the band is
            // int.MaxValue.
            foreach (var g in rings)
            {
                if (g.Any(id => matches((uint)id)))
                {
                    return g.Key;
                }
            }
            return int.MaxValue;
        }
    }
}
