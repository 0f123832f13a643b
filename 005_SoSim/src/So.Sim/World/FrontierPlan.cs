using So.Sim.Logistics;

namespace So.Sim.World;

/// <summary>
/// The frontier web: the systems of web 0 past the launch core, as nodes a system is
/// generated from on first look, and web 0's jump lanes (core included). Taken from a plan
/// (<see cref="FromPlan"/>); a galaxy without a plan has no frontier beyond its core
/// (<see cref="Build"/>).
/// </summary>
public sealed class FrontierPlan
{
    /// <summary>Starless cells per system of the frontier, before the zone and theme lean.</summary>
    public const double StarlessShare = 0.01;

    private const ulong LaterSalt = 0x4C41_5445_5246_524EUL;
    private const ulong StarlessSalt = 0x5354_4152_4C45_5353UL;

    private static readonly string[] Catalogues = ["HIP", "HD", "LHS", "LP", "TYC", "Gliese", "GJ", "HR", "WISE", "SCR", "DEN", "G"];

    private readonly ulong _seed;
    private readonly Dictionary<uint, FrontierNode> _byId;
    private readonly IReadOnlyList<uint>[] _neighbours;

    private FrontierPlan(ulong seed, IReadOnlyList<FrontierNode> nodes, IReadOnlyList<uint>[] neighbours,
        uint undertow, IReadOnlySet<uint> sinkholes)
    {
        _seed = seed;
        Nodes = nodes;
        _byId = nodes.ToDictionary(n => n.Id);
        _neighbours = neighbours;
        UndertowNode = undertow;
        SinkholeNodes = sinkholes;
    }

    /// <summary>The frontier's nodes, in id order.</summary>
    public IReadOnlyList<FrontierNode> Nodes { get; }

    /// <summary>The system the Undertow sits in; 0 when there is none.</summary>
    public uint UndertowNode { get; }

    /// <summary>The systems that hold an accreting black hole.</summary>
    public IReadOnlySet<uint> SinkholeNodes { get; }

    /// <summary>A galaxy without a plan: its core lanes and no frontier nodes.</summary>
    public static FrontierPlan Build(Galaxy galaxy)
    {
        var neighbours = new IReadOnlyList<uint>[galaxy.Systems.Count];
        for (uint id = 0; id < neighbours.Length; id++) neighbours[id] = galaxy.Neighbours(id);
        return new FrontierPlan(galaxy.Seed, [], neighbours, 0, new HashSet<uint>());
    }

    /// <summary>Web 0 of a plan: the frontier nodes from <paramref name="first"/> on, and the
    /// plan's lanes of every web-0 system (<paramref name="lanes"/>, by id).</summary>
    public static FrontierPlan FromPlan(ulong seed, uint first, List<FrontierNode> nodes,
        IReadOnlyList<JumpLane> solLanes, List<uint>[] lanes, uint undertow, HashSet<uint> sinkholes)
    {
        var ordered = nodes.Where(n => n.Id >= first).OrderBy(n => n.Id).ToList();
        var neighbours = new IReadOnlyList<uint>[lanes.Length];
        for (int i = 0; i < lanes.Length; i++) neighbours[i] = lanes[i];
        return new FrontierPlan(seed, ordered, neighbours, undertow, sinkholes);
    }

    /// <summary>The frontier node of an id, or null when the id is no frontier system.</summary>
    public FrontierNode? Node(uint id) => _byId.GetValueOrDefault(id);

    /// <summary>A web-0 system's lane neighbours, in id order; empty for any other id.</summary>
    public IReadOnlyList<uint> Neighbours(uint id)
        => id < _neighbours.Length ? _neighbours[id] : Array.Empty<uint>();

    /// <summary>The full system a node stands for, from a frontier-salted stream: the Undertow's
    /// system and the sinkholes carry their site.</summary>
    public StarSystem Generate(FrontierNode node)
    {
        SolData.SiteData[]? sites = node.Id == UndertowNode && UndertowNode != 0
            ? [new SolData.SiteData("the_undertow", 36000, (node.Id * 53u) % 360)]
            : SinkholeNodes.Contains(node.Id)
                ? [new SolData.SiteData("accreting_black_hole", 11000, (node.Id * 41u) % 360)]
                : null;
        var star = new SolData.CoreStar(node.Name, node.Star, node.MapPosition.Length, node.Tags, sites!);
        var rules = new GalaxyGenerator.FrontierRules(node.Security, node.Faction, node.StationChance,
            node.Remnant, false, 0, node.Later);
        return GalaxyGenerator.Frontier(node.Id, star, node.MapPosition, node.Depth, _seed, rules);
    }

    /// <summary>A catalogue designation for an unnamed system: a survey's prefix and number.</summary>
    public static string DesignationOf(ref SplitMix rng)
    {
        var prefix = Catalogues[(int)(rng.NextDouble() * Catalogues.Length)];
        int digits = prefix.Length <= 2 ? 6 : 4;
        int number = 1 + (int)(rng.NextDouble() * (Math.Pow(10, digits) - 1));
        return $"{prefix} {number}";
    }

    /// <summary>Whether a later phenomenon may turn up in a system: one of the later draws, the
    /// star it needs if it needs one, a star at all, away from home (band 1 on), and not in a
    /// system a remnant or the phenomenon itself already holds.</summary>
    public static bool LaterFits(string phenomenon, StarClass star, string[] tags, int band, string? remnant)
    {
        var p = Phenomena.Find(phenomenon);
        if (p is null || !p.Later) return false;
        if (p.Requires is { } need && need != star) return false;
        return star != StarClass.Starless && band >= 1 && remnant is null && !tags.Contains(phenomenon);
    }

    /// <summary>Seat each later phenomenon on its share of the fitting nodes, wave by wave: the
    /// keyed roll, leaned by <paramref name="lean"/>, picks them; a node takes one at most.</summary>
    public static void AssignLaterOf(ulong seed, FrontierNode[] nodes, Func<string, FrontierNode, double> lean)
    {
        foreach (var phenomenon in Phenomena.LaterOnes)
        {
            var candidates = new List<(int I, double Key)>();
            for (int i = 0; i < nodes.Length; i++)
            {
                var n = nodes[i];
                if (n.Later != null || !LaterFits(phenomenon.Id, n.Star, n.Tags, n.Band, n.Remnant)) continue;
                double weight = lean(phenomenon.Id, n);
                if (weight <= 0) continue;
                double roll = (SplitMix.Mix(seed ^ LaterSalt, StoryVerbs.Seed(phenomenon.Id), n.Id) >> 11) * 1.1102230246251565e-16;
                candidates.Add((i, Math.Pow(Math.Max(roll, 1e-12), 1.0 / weight)));
            }
            if (candidates.Count == 0) continue;
            int take = Math.Min(candidates.Count,
                Math.Max(1, (int)Math.Round(phenomenon.Share * nodes.Length, MidpointRounding.AwayFromZero)));
            foreach (var (i, _) in candidates.OrderByDescending(c => c.Key).ThenBy(c => c.I).Take(take))
                nodes[i] = nodes[i] with { Later = phenomenon.Id };
        }
    }

    /// <summary>Leave a node's cell without a star: <see cref="StarlessShare"/> leaned by
    /// <paramref name="lean"/>, never at home (band 0) nor where a remnant or later phenomenon sits.</summary>
    public static void AssignStarlessOf(ulong seed, FrontierNode[] nodes, Func<FrontierNode, double> lean)
    {
        for (int i = 0; i < nodes.Length; i++)
        {
            var n = nodes[i];
            if (n.Band < 1 || n.Remnant != null || n.Later != null) continue;
            double roll = (SplitMix.Mix(seed ^ StarlessSalt, n.Id, 0) >> 11) * 1.1102230246251565e-16;
            if (roll < StarlessShare * lean(n)) nodes[i] = n with { Star = StarClass.Starless };
        }
    }
}
