using System.Collections.Concurrent;
using So.Sim.Territory;

namespace So.Sim.World;

/// <summary>
/// A world. Systems, their bodies, the stargates between them. Graph queries live
/// here.
/// </summary>
public sealed class Galaxy
{
    public const ulong LaunchSeed = 6003095174085957721UL;
    public const uint SolId = 0u;

    public ulong Seed { get; }
    public IReadOnlyList<StarSystem> Systems { get; }
    public IReadOnlyList<JumpLane> Lanes { get; }

    private readonly List<uint>[] _neighbours;
    /// <summary>The launch galaxy. Generated once per process and shared.</summary>
    private static Galaxy? _launch;

    /// <summary>The launch galaxy. Whoever asks first builds it, and everything after
    /// reads that.</summary>
    public static Galaxy Launch => _launch ??= GalaxyGenerator.Generate(LaunchSeed, teachingSinkholeAtWolf359: true);

    /// <summary>The launch galaxy WITHOUT building it — null until something has built
    /// or handed one over.</summary>
    public static Galaxy? LaunchIfBuilt => _launch;

    /// <summary>Point the process's galaxy at an already-generated one. A second DIFFERENT
    /// galaxy is refused; handing over the one already built, or handing one over before
    /// anything built one, is fine.</summary>
    public static void UsePlan(Galaxy plan)
    {
        // Once a galaxy is set, only that same instance is accepted; any other throws even if it
        // was built from the same seed.
        if (_launch is not null && !ReferenceEquals(_launch, plan))
            throw new InvalidOperationException(
                "The launch galaxy is already built in this process.");
        _launch = plan;
    }

    public Galaxy(ulong seed, IReadOnlyList<StarSystem> systems, IReadOnlyList<JumpLane> lanes)
    {
        Seed = seed; Systems = systems; Lanes = lanes;
        // The neighbour lists are indexed by system id, so each system's Id must equal its
        // position in systems and every lane end must be below systems.Count. They are built
        // before DrawNebulae, which reads them.
        _neighbours = systems.Select(_ => new List<uint>()).ToArray();
        foreach (var lane in lanes) { _neighbours[lane.A].Add(lane.B); _neighbours[lane.B].Add(lane.A); }
        // Sorted so Linked can binary-search and Neighbours returns ids in order.
        foreach (var n in _neighbours) n.Sort();
        // With ids matching positions, every lower-id neighbour is drawn before the system that
        // reads its looks.
        DrawNebulae(systems);
    }

    /// <summary>Cached nebula looks per frontier system — drawing a system's clouds asks
    /// for its lower-id neighbours' looks, and those are the only per-call cost worth
    /// keeping.</summary>
    private readonly ConcurrentDictionary<uint, int[]> _nebulaLooks = new();
    private readonly object _frontierLock = new();
    private readonly ConcurrentDictionary<uint, StarSystem> _frontierSystems = new();

    /// <summary>The live starfield map, beside the estate. Draws nothing and moves nothing.</summary>
    public StarOverlay Overlay { get; private set; } = StarOverlay.Empty;

    private void DrawNebulae(IReadOnlyList<StarSystem> systems)
    {
        foreach (var system in systems)
        {
            var drawn = DrawFor(system);
            if (drawn != null) system.SetNebulae(drawn);
        }
    }

    /// <summary>The drawn nebula variants of one system, keyed by phenomenon, or null when
    /// it has no drawn cloud. Each variant is drawn against the looks its lower-id
    /// neighbours already carry.</summary>
    private Dictionary<string, NebulaVariant>? DrawFor(StarSystem s)
    {
        Dictionary<string, NebulaVariant>? drawn = null;
        List<int>? neighbourLooks = null;
        foreach (var phenomenon in s.Phenomena)
        {
            if (!NebulaFamilies.IsDrawnClass(phenomenon)) continue;
            if (neighbourLooks == null)
            {
                neighbourLooks = new List<int>();
                IReadOnlyList<uint> neighbours = s.Id >= _neighbours.Length
                    ? Frontier.Neighbours(s.Id)
                    : _neighbours[s.Id];
                // Only lower-id neighbours feed in, so drawing one system recurses only toward
                // smaller ids and always ends. It also means a system's looks never depend on
                // higher ids, whatever order systems are drawn in.
                foreach (var n in neighbours)
                    if (n < s.Id) neighbourLooks.AddRange(NebulaLooks(n));
            }
            drawn ??= new Dictionary<string, NebulaVariant>();
            drawn[phenomenon] = NebulaVariants.Of(s, phenomenon, neighbourLooks, false);
        }
        return drawn;
    }

    private int[] NebulaLooks(uint id)
    {
        // Core systems already carry their drawn nebulae from the constructor. Region ids at or
        // past WebCount contribute no looks.
        if (id < Systems.Count) return LooksOf(Systems[(int)id]);
        if (id >= WebCount) return Array.Empty<int>();
        // Frontier looks are cached by id. An already generated system supplies its own; otherwise
        // a throwaway system is generated and drawn just to read its looks, which recurses into
        // DrawFor.
        return _nebulaLooks.GetOrAdd(id, _ =>
        {
            if (_frontierSystems.TryGetValue(id, out var generated)) return LooksOf(generated);
            var node = Frontier.Node(id);
            if (node is null) return Array.Empty<int>();
            var drawn = DrawFor(Frontier.Generate(node));
            return drawn == null ? Array.Empty<int>() : drawn.Values.Select(v => v.LookKey).ToArray();
        });
    }

    private static int[] LooksOf(StarSystem s)
        => s.Phenomena.Where(NebulaFamilies.IsDrawnClass)
            .Select(p => s.NebulaOf(p))
            .OfType<NebulaVariant>()
            .Select(v => v.LookKey)
            .ToArray();

    /// <summary>A new character's offset on the spawn grid: eight by eight slots,
    /// centred on the spawn point.</summary>
    public static Vec2 SpawnGridOffset(int slot)
    {
        // Any int maps into 0..63, negatives included: -1 becomes 63. Rows and columns are fixed
        // at 8 here, matching SpawnGridSide.
        slot = ((slot % 64) + 64) % 64;
        // The centring shift is (8 - 1) / 2 * 40 = 140, so slot 0 sits at (-140, -140) and slot 63
        // at (140, 140).
        return new Vec2(
            slot % 8 * SpawnGridStep - (SpawnGridSide - 1) / 2.0 * SpawnGridStep,
            slot / 8 * SpawnGridStep - (SpawnGridSide - 1) / 2.0 * SpawnGridStep);
    }

    /// <summary>
    /// A new character's place in Sol.
    /// </summary>
    public static readonly Vec2 SolSpawn = new(0, 5700);

    public const double SpawnGridStep = 40.0;
    public const int SpawnGridSide = 8;

    /// <summary>Where to arrive beside a port: a station is arrived at directly, any other
    /// body is kept clear of by its radius and a margin.</summary>
    public static Vec2 BesidePort(Vec2 position, BodyKind kind, double radius)
        => kind != BodyKind.Station
            ? position - new Vec2(0, radius + SpawnBodyClearance + 150.0)
            : position;

    // Bounds the hop cache; the least recently used origin goes first.
    private const int HopCacheSize = 48;
    private readonly Dictionary<uint, int[]> _hopCache = new();
    private readonly LinkedList<uint> _hopOrder = new();
    private readonly object _pocketLock = new();

    /// <summary>A core system by name, ignoring case, or null.</summary>
    public StarSystem? FindByName(string name)
        => Systems.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>A core system's lane neighbours, in id order; empty past the core.</summary>
    public IReadOnlyList<uint> Neighbours(uint id)
        => id >= _neighbours.Length ? new List<uint>() : _neighbours[id];

    /// <summary>Whether two core systems share a lane.</summary>
    public bool Linked(uint a, uint b)
        => a < _neighbours.Length && _neighbours[a].BinarySearch(b) >= 0;

    /// <summary>
    /// A route over the core lanes. Ids past the core route through the estate's
    /// jump-graph, but only when both ends lie in the same origin region.
    /// </summary>
    public List<uint>? Route(uint from, uint to, Func<uint, bool>? passable = null)
    {
        if (from >= Systems.Count || to >= Systems.Count)
        {
            // A frontier start gets null here, since RegionOf is null below WebCount; only a start
            // inside an origin region that also contains the target is routed over the jump-graph.
            var region = RegionOf(from);
            return region != null && region.Contains(to) ? JumpRoute(from, to, passable) : null;
        }
        // Answered here because the search below only matches the target as a neighbour being
        // reached, which a start equal to the target never is.
        if (from == to) return [from];
        using var scratch = RouteScratch.Take(Systems.Count);
        var queue = scratch.Queue;
        // The start is marked as its own predecessor so it counts as seen and is never enqueued
        // again.
        scratch.Reach(from, from);
        queue.Enqueue(from);
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            foreach (var next in _neighbours[cur])
            {
                if (scratch.Seen(next) || passable != null && !passable(next)) continue;
                scratch.Reach(next, cur);
                if (next == to)
                {
                    var path = new List<uint> { to };
                    // Walks predecessors back from the system that reached the target; the path
                    // runs target to start until the reverse.
                    for (var at = cur; at != from; at = scratch.From(at)) path.Add(at);
                    path.Add(from);
                    path.Reverse();
                    return path;
                }
                queue.Enqueue(next);
            }
        }
        return null;
    }

    /// <summary>Hop counts from one system to every system (-1 unreachable). A core origin
    /// walks the core lanes; an origin-region id walks the estate's jump-graph; any other
    /// id reaches nothing.</summary>
    public int[] Hops(uint from)
    {
        if (from >= Systems.Count)
            return RegionOf(from) == null ? Enumerable.Repeat(-1, AllCount).ToArray() : JumpHops(from);
        var core = CoreHops(from);
        // CoreHops is sized to the core. When the core is the whole space it is returned as is;
        // otherwise it is padded with -1 for every id past it.
        if (core.Length == AllCount) return core;
        var hops = new int[AllCount];
        Array.Fill(hops, -1);
        core.CopyTo(hops, 0);
        return hops;
    }

    internal int[] CoreHops(uint from)
        => HopsFrom(new uint[] { from }, LaneSet.Core);

    /// <summary>Join the plan's estate: adopt its plan, frontier and origin regions as
    /// they are.</summary>
    internal void AdoptPlan(GalaxyPlan plan, FrontierPlan frontier,
        IReadOnlyList<OriginRegion> origins)
    {
        Plan = plan;
        _frontier = frontier;
        _origins = origins;
    }

    /// <summary>The plan this galaxy adopted, or null for a standalone galaxy.</summary>
    public GalaxyPlan? Plan { get; private set; }

    /// <summary>
    /// The frontier-WEB graph beyond the launch zone. Adopted from the plan, or built
    /// lazily for a galaxy without one.
    /// </summary>
    private FrontierPlan? _frontier;
    private IReadOnlyList<OriginRegion>? _origins;

    public FrontierPlan Frontier
    {
        get
        {
            if (_frontier is { } built) return built;
            // Double-checked: the unlocked read skips the lock once built. Origins takes the same
            // lock and reads WebCount, and so Frontier, while holding it; Monitor is re-entrant,
            // so that does not deadlock.
            lock (_frontierLock) return _frontier ??= FrontierPlan.Build(this);
        }
    }

    /// <summary>The launch zone and frontier WEB's id range together.</summary>
    public int WebCount => Systems.Count + Frontier.Nodes.Count;

    /// <summary>
    /// The origin regions — sealed parts of the estate, numbered after the frontier web.
    /// Adopted from the plan, or built lazily.
    /// </summary>
    public IReadOnlyList<OriginRegion> Origins
    {
        get
        {
            if (_origins is { } built) return built;
            // Region ids are numbered from WebCount, right after the frontier web.
            lock (_frontierLock) return _origins ??= OriginRegions.Build(Seed, (uint)WebCount);
        }
    }

    /// <summary>The whole open space — launch zone, frontier web, every region.</summary>
    public int AllCount => WebCount + Origins.Sum(r => r.Systems.Count);

    /// <summary>The region an id belongs to, or null for launch-zone and frontier-WEB
    /// ids.</summary>
    public OriginRegion? RegionOf(uint id)
    {
        if (id < WebCount) return null;
        foreach (var region in Origins)
            if (region.Contains(id)) return region;
        return null;
    }

    /// <summary>Region by origin key, or null when there is no such region.</summary>
    public OriginRegion? RegionOf(string origin)
        => Origins.FirstOrDefault(r => r.Origin == origin);

    /// <summary>
    /// The origin key a system belongs to: `sol` for the launch zone, the region's
    /// key for an origin region, null otherwise.
    /// </summary>
    public string? HomeOriginOf(uint id)
        => id < Systems.Count ? "sol" : RegionOf(id)?.Origin;

    /// <summary>
    /// Any origin's system by name. Null for an unknown origin or name.
    /// </summary>
    public StarSystem? HomeNamed(string origin, string name)
        => origin == "sol"
            ? Systems.FirstOrDefault(s => s.Name == name)
            : RegionOf(origin)?.Named(name);

    /// <summary>The launch zone and every origin region's core — the protected
    /// systems.</summary>
    public bool IsProtectedCore(uint id)
        => id < Systems.Count || RegionOf(id)?.IsCore(id) == true;

    /// <summary>A frontier-WEB id — generated space beyond the launch zone,
    /// NOT an origin region.</summary>
    public bool IsFrontier(uint id) => id >= Systems.Count && id < WebCount;

    /// <summary>
    /// Open space: every id past the launch zone that is not a protected core.
    /// </summary>
    public bool IsOpenSpace(uint id)
        => id >= Systems.Count && id < AllCount && !IsProtectedCore(id);

    /// <summary>
    /// Number of webs: web 0 is the launch zone together with the frontier web;
    /// origin regions are 1.. in the plan's order.
    /// </summary>
    public int Webs => 1 + Origins.Count;

    /// <summary>A system's web (0 = launch zone and frontier, i = origin i-1), -1 for
    /// an unknown id.</summary>
    public int WebOf(uint id)
    {
        if (id < WebCount) return 0;
        for (int i = 0; i < Origins.Count; i++)
            if (Origins[i].Contains(id)) return i + 1;
        return -1;
    }

    /// <summary>A web's capital — the launch zone's is Sol.</summary>
    public uint WebCapital(int web) => web > 0 ? Origins[web - 1].CapitalId : SolId;

    /// <summary>Whether an id is its own web's capital.</summary>
    public bool IsWebCapital(uint id)
    {
        int w = WebOf(id);
        return w >= 0 && WebCapital(w) == id;
    }

    /// <summary>The web of an origin key ("sol" for web 0), -1 for an unknown key.</summary>
    public int WebOfOrigin(string origin)
    {
        for (int w = 0; w < Webs; w++)
            if (WebOrigin(w) == origin) return w;
        return -1;
    }

    public string WebOrigin(int web) => web > 0 ? Origins[web - 1].Origin : "sol";

    /// <summary>A system's band — 0 in the launch zone and wherever no band is
    /// known.</summary>
    public int OpenBand(uint id)
    {
        if (id < Systems.Count) return 0;
        return id < WebCount
            ? Frontier.Node(id)?.Band ?? 0
            : RegionOf(id)?.BandOf(id) ?? 0;
    }

    /// <summary>Every open-space system. Computed once.</summary>
    private uint[]? _openSpace;
    /// <summary>
    /// Built on first read from the counts at that time and kept.
    /// </summary>
    public IReadOnlyList<uint> OpenSpace =>
        _openSpace ??= Enumerable.Range(Systems.Count, AllCount - Systems.Count)
            .Select(i => (uint)i).Where(IsOpenSpace).ToArray();

    /// <summary>The open systems of one web.</summary>
    public IEnumerable<uint> OpenSpaceOf(int web)
        => OpenSpace.Where(id => WebOf(id) == web);

    /// <summary>
    /// Hop counts from EVERY web's capital — one BFS from all capitals at once, so
    /// each id holds its distance to the nearest capital.
    /// </summary>
    public int[] CapitalHops()
        => HopsFrom(Enumerable.Range(0, Webs).Select(w => WebCapital(w)));

    /// <summary>A system's star — ids past the core resolve from the whole
    /// galaxy, never throw.</summary>
    public StarClass StarOf(uint id)
        => id < Systems.Count
            ? Systems[(int)id].Star
            : Frontier.Node(id)?.Star ?? RegionOf(id)?.Find(id)?.Star ?? StarClass.G;

    /// <summary>A system's faction key by id, "" when the id resolves nowhere.</summary>
    public string LaunchFactionOf(uint id)
        => id < Systems.Count
            ? Systems[(int)id].Faction
            : Frontier.Node(id)?.Faction ?? RegionOf(id)?.Find(id)?.Faction ?? "";

    /// <summary>A system's security by id — ids past the core resolve from the whole
    /// galaxy, exactly as <see cref="LaunchFactionOf"/> does.</summary>
    public double SecurityOf(uint id)
        => id < Systems.Count
            ? Systems[(int)id].Security
            : Frontier.Node(id)?.Security ?? RegionOf(id)?.Find(id)?.Security ?? 0;

    /// <summary>Whether an id is in any web this galaxy knows.</summary>
    public bool Exists(uint id) => id < WebCount || RegionOf(id) != null;

    /// <summary>A system's display name and map position by id — ids past the core resolve from
    /// the whole galaxy, exactly as <see cref="StarOf"/> does.</summary>
    public (string Name, Vec2 MapPosition)? Locate(uint id)
    {
        if (id >= Systems.Count)
        {
            var node = Frontier.Node(id);
            if (node is not null) return (node.Name, node.MapPosition);
            var system = RegionOf(id)?.Find(id);
            return system is null ? null : (system.Name, system.MapPosition);
        }
        return (Systems[(int)id].Name, Systems[(int)id].MapPosition);
    }

    /// <summary>The full system for an id anywhere in the galaxy: a core system, an
    /// origin region's system, or a frontier-WEB system generated on first look (with its
    /// nebulae drawn and the live overlay's star level applied) and kept.</summary>
    public StarSystem? Find(uint id)
    {
        if (id < Systems.Count) return Systems[(int)id];
        if (id >= WebCount) return RegionOf(id)?.Find(id);
        var node = Frontier.Node(id);
        if (node == null) return null;
        // The fast path skips the GetOrAdd call, and the factory takes its state as an argument
        // instead of capturing it. Under contention ConcurrentDictionary may run the factory more
        // than once, but only one system is kept and returned.
        return _frontierSystems.TryGetValue(id, out var generated)
            ? generated
            : _frontierSystems.GetOrAdd(id, (key, a) =>
            {
                var (galaxy, pending) = a;
                var system = galaxy.Frontier.Generate(pending);
                var drawn = galaxy.DrawFor(system);
                if (drawn != null) system.SetNebulae(drawn);
                // Takes the overlay in force at generation; UseOverlay later rebinds every system
                // already in the dictionary.
                system.SetStarLevel(galaxy.Overlay.At(key));
                return system;
            }, (this, node));
    }

    /// <summary>Put the live map's numbers in force: rebinds every known system's star
    /// level. An overlay equal to the current one changes nothing.</summary>
    public void UseOverlay(StarOverlay overlay)
    {
        // The reference check comes first to avoid hashing; an equal hash counts as the same
        // overlay.
        if (ReferenceEquals(overlay, Overlay) || overlay.Hash() == Overlay.Hash()) return;
        Overlay = overlay;
        foreach (var s in Systems) s.SetStarLevel(overlay.At(s.Id));
        foreach (var region in Origins)
            foreach (var s in region.Systems) s.SetStarLevel(overlay.At(s.Id));
        foreach (var (id, s) in _frontierSystems) s.SetStarLevel(overlay.At(id));
    }

    /// <summary>How many frontier-WEB systems have been generated —
    /// diagnostic only.</summary>
    public int FrontierGenerated => _frontierSystems.Count;

    /// <summary>Which frontier-WEB ids are generated right now, in id order —
    /// diagnostic/tests only.</summary>
    public IEnumerable<uint> FrontierGeneratedIds => _frontierSystems.Keys.Order();

    /// <summary>Whether one frontier-WEB system is generated right now —
    /// diagnostic/tests only.</summary>
    public bool FrontierIsGenerated(uint id) => _frontierSystems.ContainsKey(id);

    /// <summary>A jump's neighbours under the estate: the raw graph sealed by the
    /// pockets. No plan → unconstrained.</summary>
    public IReadOnlyList<uint> JumpNeighbours(uint id)
    {
        var raw = RawJumpNeighbours(id);
        // The pockets seal the raw list only under a plan.
        return Plan is null ? raw : Pockets.Seal(id, raw);
    }

    private IReadOnlyList<uint> RawJumpNeighbours(uint id)
        => id >= WebCount
            ? RegionOf(id)?.Neighbours(id) ?? Array.Empty<uint>()
            : Frontier.Neighbours(id);

    /// <summary>The estate's pockets, placed once over the raw jump-graph
    /// (<see cref="RawJumpNeighbours"/>). Without a plan there are none.</summary>
    public PocketBook Pockets
    {
        get
        {
            if (_pockets is { } placed) return placed;
            // Without a plan nothing is placed or cached.
            if (Plan is null) return PocketBook.None;
            lock (_pocketLock) return _pockets ??= PocketBook.Place(this, RawJumpNeighbours);
        }
    }
    private PocketBook? _pockets;

    /// <summary>Whether two systems are directly linked in the jump-graph under the
    /// estate (<see cref="JumpNeighbours"/>).</summary>
    public bool JumpLinked(uint a, uint b)
    {
        foreach (uint n in JumpNeighbours(a)) if (n == b) return true;
        return false;
    }

    /// <summary>
    /// A route across the galaxy's jump-graph — the whole open space: launch zone,
    /// frontier web and origin regions.
    /// `passable` (optional) limits which systems the route may enter.
    /// </summary>
    public List<uint>? JumpRoute(uint from, uint to, Func<uint, bool>? passable = null)
    {
        int n = AllCount;
        if (from >= n || to >= n) return null;
        if (from == to) return [from];
        using var scratch = RouteScratch.Take(n);
        var queue = scratch.Queue;
        scratch.Reach(from, from);
        queue.Enqueue(from);
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            foreach (var next in JumpNeighbours(cur))
            {
                if (scratch.Seen(next) || passable != null && !passable(next)) continue;
                scratch.Reach(next, cur);
                if (next == to)
                {
                    var path = new List<uint> { to };
                    for (var at = cur; at != from; at = scratch.From(at)) path.Add(at);
                    path.Add(from);
                    path.Reverse();
                    return path;
                }
                queue.Enqueue(next);
            }
        }
        return null;
    }

    /// <summary>
    /// Hop counts from one system to EVERY system under
    /// <see cref="JumpNeighbours"/> (-1 unreachable). With a plan, cached per origin,
    /// LRU-bounded.
    /// </summary>
    public int[] JumpHops(uint from)
    {
        // Without a plan nothing is cached and each call runs a fresh BFS.
        if (Plan is null) return JumpHopsFresh(from);
        // Every hit hands back the same cached array, shared with all other callers.
        lock (_hopCache)
        {
            if (_hopCache.TryGetValue(from, out var hit))
            {
                _hopOrder.Remove(from);   // LRU: a hit is the freshest.
                _hopOrder.AddLast(from);
                return hit;
            }
        }
        // Computed outside the lock so a slow BFS does not block hits; two threads may both
        // compute the same origin.
        var computed = JumpHopsFresh(from);
        lock (_hopCache)
        {
            // Only the first result is cached and ordered, so _hopOrder never holds an id twice; a
            // losing caller still returns its own array.
            if (_hopCache.TryAdd(from, computed))
                _hopOrder.AddLast(from);
            while (_hopCache.Count > HopCacheSize)
            {
                // Evicts from the head of the order list, the least recently used origin, until at
                // most HopCacheSize remain.
                _hopCache.Remove(_hopOrder.First!.Value);
                _hopOrder.RemoveFirst();
            }
        }
        return computed;
    }

    private int[] JumpHopsFresh(uint from)
        => HopsFrom(new uint[] { from });

    /// <summary>
    /// Multi-source BFS: hop distance from the NEAREST source to every
    /// system, -1 where unreachable. O(N+E) regardless of how many sources
    /// there are.
    /// </summary>
    public int[] HopsFrom(IEnumerable<uint> sources, LaneSet lanes = LaneSet.Web,
        int limit = int.MaxValue, Func<uint, bool>? enter = null)
    {
        // The core lane set is sized to the core alone; every other set spans AllCount.
        var hops = new int[lanes == LaneSet.Core ? Systems.Count : AllCount];
        Array.Fill(hops, -1);
        var queue = new Queue<uint>();
        foreach (var s in sources)
            if (s < hops.Length && hops[s] < 0) { hops[s] = 0; queue.Enqueue(s); }
        while (queue.Count > 0)
        {
            var at = queue.Dequeue();
            // Systems at the limit keep their count but are not expanded, so anything farther
            // stays -1. With limit 2, only hops 0, 1 and 2 are filled.
            if (hops[at] >= limit) continue;
            foreach (var n in LanesOf(at, lanes))
            {
                // enter is checked only for stepped-into systems; sources are taken as given.
                if (n >= hops.Length || hops[n] >= 0 || enter is not null && !enter(n))
                    continue;
                hops[n] = hops[at] + 1;
                queue.Enqueue(n);
            }
        }
        return hops;
    }

    /// <summary>One system's neighbour list — raw for the core; the estate's answer
    /// (sealed) for the web; `LaneSet.Own` walks the core's own lanes or, past the
    /// core, the region's own lanes.</summary>
    public IReadOnlyList<uint> LanesOf(uint at, LaneSet lanes) => lanes switch
    {
        LaneSet.Core => Neighbours(at),
        LaneSet.Own => at < Systems.Count ? Neighbours(at)
            : RegionOf(at)?.Neighbours(at) ?? Array.Empty<uint>(),
        _ => JumpNeighbours(at),
    };

    /// <summary>
    /// The systems reachable from the sources in BFS order, each with its hop count;
    /// `limit` stops the walk and `enter` filters which systems it may step into.
    /// </summary>
    public IEnumerable<(uint System, int Hops)> WalkFrom(
        IEnumerable<uint> sources, int limit = int.MaxValue,
        LaneSet lanes = LaneSet.Web, Func<uint, bool>? enter = null)
    {
        var seen = new HashSet<uint>();
        var queue = new Queue<(uint Id, int Hops)>();
        // Sources are yielded at hop 0 even if enter would refuse them; duplicate sources come out
        // once.
        foreach (var s in sources)
            if (seen.Add(s)) queue.Enqueue((s, 0));
        while (queue.Count > 0)
        {
            var (at, hops) = queue.Dequeue();
            yield return (at, hops);
            // Systems at the limit are still yielded, just not expanded.
            if (hops >= limit) continue;
            foreach (var n in LanesOf(at, lanes))
                if ((enter is null || enter(n)) && seen.Add(n))
                    queue.Enqueue((n, hops + 1));
        }
    }

    /// <summary>The same walk as <see cref="WalkFrom"/>, grouped into one list per hop.</summary>
    public IEnumerable<IReadOnlyList<uint>> Rings(
        IEnumerable<uint> sources, int limit = int.MaxValue,
        LaneSet lanes = LaneSet.Web, Func<uint, bool>? enter = null)
    {
        var ring = new List<uint>();
        int current = 0;
        foreach (var (system, hops) in WalkFrom(sources, limit, lanes, enter))
        {
            // The walk yields hop counts that rise in steps of one, so a change of count closes a
            // ring. The first ring is the sources.
            if (hops != current) { yield return ring; ring = new(); current = hops; }
            ring.Add(system);
        }
        // Empty sources yield no rings at all.
        if (ring.Count > 0) yield return ring;
    }

    /// <summary>
    /// How far beyond a body's radius a new arrival is kept.
    /// </summary>
    public const double SpawnBodyClearance = 50.0;

    /// <summary>
    /// Everything the galaxy generates, folded into one number: its seed, every
    /// system and every lane.
    /// </summary>
    public ulong Hash()
    {
        var fnv = new Fnv();
        // Order matters: seed, then systems, then lanes with A before B. Reordering systems or
        // lanes, or swapping a lane's ends, changes the hash.
        fnv.Mix(Seed);
        foreach (var s in Systems) fnv.Walk(s);
        foreach (var l in Lanes) { fnv.Mix(l.A); fnv.Mix(l.B); }
        return fnv.Value;
    }

    /// <summary>One system's hash — independent of the galaxy's other systems and its lane
    /// graph.</summary>
    public static ulong SystemHash(StarSystem s) { var f = new Fnv(); f.Walk(s); return f.Value; }

    /// <summary>Per-thread scratch for a route search: stamps mark what the current search
    /// has seen, so no array is cleared between searches.</summary>
    private sealed class RouteScratch : IDisposable
    {
        [ThreadStatic]
        private static RouteScratch? _free;

        private int _search;
        private int[] _previous = Array.Empty<int>();
        private int[] _stamp = Array.Empty<int>();
        public readonly Queue<uint> Queue = new();

        public static RouteScratch Take(int n)
        {
            // Only one scratch is parked per thread. Clearing the slot means a search started
            // while this one is still open gets its own instance rather than sharing stamps and
            // queue.
            var scratch = _free ?? new RouteScratch();
            _free = null;
            // Fresh arrays are all zero, so the counter drops to 0 here and the increment below
            // makes this search 1. Arrays only grow; a smaller n reuses the larger ones.
            if (scratch._stamp.Length < n)
            {
                scratch._previous = new int[n];
                scratch._stamp = new int[n];
                scratch._search = 0;
            }
            // Stamps hold the number of the search that last saw each slot, so bumping the number
            // unmarks everything at once. Before the counter reaches int.MaxValue the stamps are
            // zeroed and counting restarts at 1, since a stamp of 0 must always mean unseen.
            if (++scratch._search == int.MaxValue)
            {
                Array.Clear(scratch._stamp);
                scratch._search = 1;
            }
            scratch.Queue.Clear();
            return scratch;
        }

        public bool Seen(uint system) => _stamp[system] == _search;

        public void Reach(uint system, uint from)
        {
            _stamp[system] = _search;
            _previous[system] = (int)from;
        }

        public uint From(uint system) => (uint)_previous[system];

        /// <summary>
        /// Parks this instance for the thread's next search. It must not be touched after this,
        /// because the next Take on the thread hands it out again.
        /// </summary>
        public void Dispose() => _free = this;
    }
}
