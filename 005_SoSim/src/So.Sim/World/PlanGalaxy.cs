using System.Linq;
using System.Runtime.CompilerServices;

namespace So.Sim.World;

/// <summary>Builds a runtime <see cref="Galaxy"/> from a canonical
/// <see cref="GalaxyPlan"/>.</summary>
public static class PlanGalaxy
{
    /// <summary>
    /// Per-faction salts: the "ai" origin and every other origin draw their names and stars from
    /// separate streams of the same seed.
    /// </summary>
    private const ulong CalcineSalt = 4846238525903750433UL;
    private const ulong OssariSalt = 5716003892081795361UL;

    /// <summary>The arm-band → security curve:
    /// core 0.65..0.45 linear over bands 1..60, spur 0.44..0.20 over 61..250,
    /// wilds 0.19..0.00 over 251..1000, all rounded to three places.</summary>
    public static double SecurityOf(int d) =>
        d <= 60 ? System.Math.Round(0.65 - (0.65 - 0.45) * (d - 1) / 59.0, 3) :
        d <= 250 ? System.Math.Round(0.44 - (0.44 - 0.20) * (d - 61) / 189.0, 3) :
        System.Math.Round(System.Math.Max(0.0, 0.19 - 0.19 * (d - 251) / 750.0), 3);

    /// <summary>Load a canonical plan file and build the galaxy it describes, with the
    /// waystations assigned from the file.</summary>
    public static Galaxy FromFile(string path) =>
        FromPlan(GalaxyPlan.FromBytes(System.IO.File.ReadAllBytes(path)));

    /// <summary>Build the galaxy a canonical plan describes: the core comes from the
    /// generator, built from the plan's seed.</summary>
    public static Galaxy FromPlan(GalaxyPlan plan)
    {
        RegionTag.Use(plan);
        // Build adopts the plan into this generated galaxy and returns that same instance.
        return Build(plan, GalaxyGenerator.Generate(plan.Seed, false));
    }

    /// <summary>Whether a frontier system is one of the plan's waystations — a system
    /// stationed outright. The sets are kept off the Galaxy in a ConditionalWeakTable
    /// keyed to the plan.</summary>
    public static bool IsWaystation(Galaxy galaxy, uint id)
    {
        var plan = galaxy.Plan;
        // A galaxy with no plan, or a plan never built, has no waystations.
        return plan != null && WaystationSets.TryGetValue(plan, out var set) && set.Contains((int)id);
    }

    /// <summary>Assemble the runtime galaxy from a plan: the file's lanes, the
    /// numbers the plan carries (depth, port share, remnants), and the
    /// generator's names for the regions it owns.</summary>
    public static Galaxy Build(GalaxyPlan plan, Galaxy solCore)
    {
        var seed = solCore.Seed;
        var n = plan.Count;
        var solCount = solCore.Systems.Count;
        var lanes = new System.Collections.Generic.List<uint>[n];
        for (int s = 0; s < n; s++)
{
            var L = new System.Collections.Generic.List<uint>(plan.Degree(s));
            foreach (int t in plan.Neighbours(s))
                L.Add((uint)t);
            lanes[s] = L;
        }

        // Gang holder ids register the moment the plan loads.
        So.Sim.Social.Holders.RegisterGangs(plan);
        // The systems that seat a pirate power.
        var pinCount = So.Sim.Social.PiratePowers.All.Select(p => plan.Pin(p.Seat)).OfType<uint>().ToHashSet();

        // Distances from the capital — path-graph BFS.
        var cap = plan.Bfs(plan.Origins.Select(o => (int)o.Capital).ToArray());

        var takenNames = new System.Collections.Generic.HashSet<string>(solCore.Systems.Select(s => s.Name), System.StringComparer.OrdinalIgnoreCase);
        foreach (var p in plan.Pins) takenNames.Add(p.Name);
        // The file speaks pin numbers; the runtime answers to names — one table the
        // node loop consults so a pinned node is its pin.
        var pinOf = plan.Pins.ToDictionary(p => p.System, p => p.Name);

        var solWeb = plan.Origins[0].Systems;
        // Sized on the rule that each origin holds exactly 101 ring-A systems, which the loop
        // skips; the plan must keep that count for the node array to fit.
        var nodes = new FrontierNode[n - 101 * plan.Origins.Length];
        var indexOf = new int[n];
        // -1 marks a ring-A id, which has no frontier node.
        System.Array.Fill(indexOf, -1);
        int i = 0;
        for (int id = 0; id < n; id++)
{
            if (plan.Ring[id] == PlanRing.A) continue;
            // Each id gets its own stream, so a node's star and tags depend only on seed and id,
            // not on loop order. Names still depend on order, through the taken-name retries.
            var r = new SplitMix((seed ^ 5786071425925529938UL) ^ (ulong)id * 0x9E3779B97F4A7C15UL);
            var star = PlanSketch.PickStar(ref r, plan.Zone[id], plan.Theme[id]);
            var tags = new System.Collections.Generic.List<string>();
            if (r.NextDouble() < 0.08) tags.Add("binary");
            // The flare roll happens only for M stars, so the stream advances differently by star
            // class.
            if (star == StarClass.M && r.NextDouble() < 0.25) tags.Add("flare");
            // A pinned node keeps its pin's name; the rest draw a designation from the
            // walker, avoiding the names taken.
            string name;
            // Pins named the_undertow and tithers_capital take a designation instead. All pin
            // names are already in the taken set, so walker names never reuse them.
            if (pinOf.TryGetValue((uint)id, out var wantName) && wantName != "the_undertow" && wantName != "tithers_capital") name = wantName;
            else
            {
                // Add returns false on a duplicate, compared case-insensitively, so this redraws
                // until the name is new.
                do name = FrontierPlan.DesignationOf(ref r); while (!takenNames.Add(name));
            }
            // A pirate seat takes the full port share; other systems take their
            // holder's, or a token share when the holder is unknown.
            var holder = plan.Holders[(int)plan.Holder[id]];
            double share;
            // Seats whose pin the plan lacks were dropped by OfType above and take the holder's
            // share.
            if (pinCount.Contains((uint)id)) share = 1.0;
            else
            {
                var hi = So.Sim.Social.Holders.Of(holder);
                share = hi == null ? 0.01 : hi.PlanPortShare;
            }
            indexOf[id] = i;
            // The file stores positions in thousandths: X 12500 becomes 12.5.
            nodes[i++] = new FrontierNode((uint)id, name, new Vec2(plan.X[id] / 1000.0, plan.Y[id] / 1000.0), star,
                tags.ToArray(), cap[id], plan.Band[id], SecurityOf(plan.Band[id]), holder, share);
        }
        // Remnants, later arrivals and starless systems are drawn per node; the
        // sinkholes come from the plan's core and wilds seat lists.
        PlanSketch.AssignRemnants(seed, nodes, id => plan.Theme[(int)id], plan.Count);
        FrontierPlan.AssignLaterOf(seed, nodes, (pid, n) => PlanSketch.LaterThemeMul(pid, plan.Theme[(int)n.Id]));
        FrontierPlan.AssignStarlessOf(seed, nodes, n => PlanSketch.StarlessMul(plan.Zone[(int)n.Id], plan.Theme[(int)n.Id]));
        var sinkholes = PlanSketch.SinkholeSystems(seed, plan).Concat(PlanSketch.WildSinkholeSystems(seed, plan)).ToHashSet();
        // With no undertow pin this falls back to id 0, so system 0 is then excluded from
        // waystations and given the undertow site below.
        var undertow = plan.Pin("the_undertow") ?? 0u;
        // Every waystation has a body: systems already special (the undertow,
        // sinkholes, pins, core systems, pulsars and microquasars) are excluded.
        var waystationIds = PlanChecks.Waystations(plan, id => id == undertow || sinkholes.Contains((uint)id)
            || pinOf.ContainsKey((uint)id) || indexOf[id] < 0
            || nodes[indexOf[id]].Remnant is "pulsar" or "microquasar");
        // Replaces any set built earlier from the same plan.
        WaystationSets.AddOrUpdate(plan, waystationIds);
        // Waystations are always stationed.
        foreach (var id in waystationIds)
{
            // Nodes are records, so the stationed copy replaces the slot.
            if (indexOf[id] >= 0) nodes[indexOf[id]] = nodes[indexOf[id]] with { StationChance = 1.0 };
        }

        // The first origin's web is ids 0 to solWeb-1; only those nodes and lanes feed the basis.
        var basis = FrontierPlan.FromPlan(seed, (uint)solCount, nodes.Where(x => x.Id < solWeb).ToList(),
            SolLanes(plan, solWeb), lanes[..solWeb], undertow, sinkholes);

        // Origin regions: each secondary capital's cluster takes its ids, positions,
        // bands and lanes from the file, and the generator adorns the systems.
        var origins = new System.Collections.Generic.List<OriginRegion>();
        // Origin 0 is Sol's web, handled by the basis above; only the later origins become
        // regions.
        for (int o = 1; o < plan.Origins.Length; o++)
{
            var holder = plan.Origins[o];
            var isAi = holder.Origin == "ai";
            var salt = isAi ? CalcineSalt : OssariSalt;
            var faction = isAi ? "Calcine" : "Ossari";
            var systems = new StarSystem[holder.Systems];
            var bands = new int[holder.Systems];
            // The first CoreCount systems of a region are core: the generator names, stars and
            // secures them. The rest borrow from their frontier node.
            var coreIdx = holder.CoreCount;
            // One name stream per region, shared by all its core systems. Two regions of the same
            // kind draw the same sequence, and the taken set keeps their names apart.
            var namer = new SplitMix(seed ^ salt ^ 0x4E414D455321UL);
            for (int k = 0; k < holder.Systems; k++)
            {
                var id = holder.FirstId + (uint)k;
                var at = new Vec2(plan.X[(int)id] / 1000.0, plan.Y[(int)id] / 1000.0);
                bands[k] = plan.Band[(int)id];
                // The first system is always the capital.
                if (k == 0)
                {
                    systems[k] = isAi ? OriginRegions.ClockfaceAt(id, at, faction) : OriginRegions.TidepoolAt(id, at, faction);
                    continue;
                }
                pinOf.TryGetValue(id, out var pinName);
                if (pinName == "Coldstore") {
                    // Security drops 0.05 per jump from the capital and stops at 0.70 from six
                    // jumps out. Three jumps gives 0.85. Unlike core security below, this is not
                    // rounded.
                    systems[k] = OriginRegions.ColdstoreAt(id, at, cap[(int)id],
                        1.0 - 0.05 * System.Math.Min(cap[(int)id], 6), faction);
                    continue;
                }
                var core = k < coreIdx;
                string placeName;
                if (pinName is { } pn && pn != "the_undertow" && pn != "tithers_capital") placeName = pn;
                else if (!core) placeName = nodes[indexOf[(int)id]].Name;
                else
                {
                    do placeName = OriginRegions.PlaceName(ref namer, isAi); while (!takenNames.Add(placeName));
                }
                var shape = core ? null : nodes[indexOf[(int)id]];
                var sr = new SplitMix(seed ^ salt ^ (ulong)id * 0x9E3779B97F4A7C15UL);
                // The ?? short-circuits, so the star stream is drawn only for core systems.
                var classStar = shape?.Star ?? OriginRegions.PickStarOf(ref sr);
                // A Metronome pin always becomes a neutron star with a pulsar remnant.
                var star = pinName == "Metronome" ? StarClass.NeutronStar : classStar;
                var remnant = pinName == "Metronome" ? "pulsar" : shape?.Remnant;
                // Same curve as Coldstore, rounded to two places: two jumps gives 0.9.
                var security = core ? System.Math.Round(1.0 - 0.05 * System.Math.Min(cap[(int)id], 6), 2) : shape!.Security;
                var owner = core ? faction : shape!.Faction;
                // The site angle in degrees comes from the id: id 10 gives 530 % 360 = 170.
                var sites = id == undertow ? new[] { new So.Sim.World.SolData.SiteData("the_undertow", 36000, (id * 53u) % 360) }
                    : sinkholes.Contains(id) ? new[] { new So.Sim.World.SolData.SiteData("accreting_black_hole", 11000, (id * 41u) % 360) }
                    : null;
                // Core systems are always stationed.
                var rules = new GalaxyGenerator.FrontierRules(security, owner, core ? 1.0 : shape!.StationChance, remnant, core, salt, shape?.Later, true);
                // Distance from this region's capital, in the same scaled units as the positions.
                var echo = new SolData.CoreStar(placeName, star,
                    System.Math.Sqrt(System.Math.Pow(at.X - plan.X[(int)holder.Capital] / 1000.0, 2) + System.Math.Pow(at.Y - plan.Y[(int)holder.Capital] / 1000.0, 2)),
                    shape?.Tags ?? System.Array.Empty<string>(), sites);
                systems[k] = GalaxyGenerator.Region(id, echo, at, cap[(int)id], seed, rules);
            }
            var lanesR = new System.Collections.Generic.List<So.Sim.World.JumpLane>();
            for (int k = 0; k < holder.Systems; k++)
            {
                var a = (int)holder.FirstId + k;
                foreach (int b in plan.Neighbours(a))
                    if (b > a && b < (long)holder.FirstId + holder.Systems) lanesR.Add(new So.Sim.World.JumpLane((uint)a, (uint)b));
            }
            // The lane lists passed last are full neighbour lists, including lanes that leave the
            // region. lanesR holds only the internal lanes.
            origins.Add(new OriginRegion(holder.Origin, faction, holder.FirstId,
                systems, lanesR, holder.CoreCount, bands, lanes[(int)holder.FirstId..((int)holder.FirstId + holder.Systems)]));
        }
        // Mutates the generated galaxy in place.
        solCore.AdoptPlan(plan, basis, origins);
        return solCore;
    }

    private static System.Collections.Generic.List<So.Sim.World.JumpLane> SolLanes(GalaxyPlan plan, int solWeb)
    {
        var L = new System.Collections.Generic.List<So.Sim.World.JumpLane>();
        for (int a = 0; a < solWeb; a++)
            foreach (int b in plan.Neighbours(a))
                if (b > a && b < solWeb) L.Add(new So.Sim.World.JumpLane((uint)a, (uint)b));
        return L;
    }

    /// <summary>
    /// Entries live only as long as their plan; the table does not keep a plan alive.
    /// </summary>
    private static readonly ConditionalWeakTable<GalaxyPlan, System.Collections.Generic.HashSet<int>> WaystationSets = new();
}
