namespace So.Sim.Fleet;

/// <summary>Plans jump routes between systems, honouring gates, passage controls and tank range.</summary>
/// <remarks>
/// Search is A* over jumps with a straight-line heuristic; the refuelling pass runs the
/// same search over a (system, fuel) state, so every stop on the returned path covers the
/// distance to the next one.
/// </remarks>
public static class RoutePlanner
{
    public const double DefaultCreditsPerJump = 1000d;

    /// <summary>Cost of taking a gate, in jumps.</summary>
    public const double GateCost = 1;

    /// <summary>Exposure charge for entering unsafe space under <see cref="RouteMode.Safest"/>.</summary>
    public const double DangerCost = 25;

    /// <summary>Security at or above this is safe space; below it is low-security space.</summary>
    public const double SafeSecurity = 0.4;

    /// <summary>Cost of one refuelling stop, in jumps, outside <see cref="RouteMode.FewestStops"/>.</summary>
    public const double StopCost = 3;

    /// <summary>Dwarfs any jump count, for <see cref="RouteMode.FewestStops"/>.</summary>
    private const double FewestStopCost = 1_000_000;

    /// <summary>Cap on the fuel dimension, so unbounded range still fits a small state space.</summary>
    public const int MaxTankStates = 48;

    /// <summary>
    /// FuelLeft carries into the next leg. Short marks a leg that fell back to the plain route
    /// without enough fuel.
    /// </summary>
    private readonly record struct Leg(List<RouteStep> Steps, List<uint> Stops, double Tolls, int FuelLeft, bool Short);

    private sealed class Geometry
    {
        public required double[] X;
        public required double[] Y;
        public required double Longest;
    }

    /// <summary>
    /// Geometry is built once per galaxy instance on first use and never refreshed. Later changes
    /// to positions or lanes are not seen by the heuristic.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<World.Galaxy, Geometry> Geometries = new();

    /// <summary>Straight-line lower bound on the remaining cost: coordinate distance over the
    /// longest lane never exceeds 1 per jump, and a gate or surveyed lane is charged its unit
    /// step plus the straight-line tail from its far end. Scaled by 1-1e-12 against rounding
    /// overestimation.</summary>
    private sealed class Heuristic
    {
        private readonly double[] _x, _y;
        private readonly double _gx, _gy, _inv;
        private readonly (double X, double Y, double Cost)[] _gates;
        private readonly double _bestTail;

        public Heuristic(World.Galaxy g, uint goal, IReadOnlyList<RouteGate> gates, IReadOnlyList<(uint A, uint B)>? lanes = null)
        {
            var geometry = GeometryOf(g);
            // A goal outside the coordinate table or without a position leaves the bound at 0.
            var known = goal < geometry.X.Length && !double.IsNaN(geometry.X[goal]);
            _x = known ? geometry.X : [];
            _y = known ? geometry.Y : [];
            // Longest is floored at 1e-6 when geometry is built, so this never divides by zero.
            _inv = 1 / geometry.Longest;

            var (goalX, goalY) = known ? (_x[(int)goal], _y[(int)goal]) : (0d, 0d);
            _gx = goalX;
            _gy = goalY;

            var ends = new List<(double X, double Y, double Cost)>();
            _bestTail = double.PositiveInfinity;
            foreach (var (a, b) in gates.Select(gt => (gt.From, gt.To))
                         .Concat(lanes is { Count: > 0 } ? lanes.SelectMany(l => new[] { (l.A, l.B), (l.B, l.A) }) : []))
            {
                // Endpoints outside the coordinate table or without a position are skipped.
                if (a >= _x.Length || b >= _x.Length || double.IsNaN(_x[a]) || double.IsNaN(_x[b])) continue;
                // A far end 2000 from the goal with a longest lane of 1000 costs 1 + 2000/1000 =
                // 3.
                var cost = 1 + Dist(_x[b], _y[b], _gx, _gy) * _inv;
                ends.Add((_x[a], _y[a], cost));
                // With no usable gates or lanes this stays infinite, and Of never takes the gate
                // branch.
                _bestTail = Math.Min(_bestTail, cost);
            }

            // Many gates would turn every heuristic call into an O(gates) scan; past the
            // limit the bound falls back to the cheapest gate's tail, which is still
            // admissible. Small networks keep the per-endpoint minimum.
            _gates = ends.Count <= GateHeuristicLimit ? [.. ends] : [];
        }

        private static double Dist(double ax, double ay, double bx, double by)
            => Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));

        public double Of(uint id)
        {
            if (id >= _x.Length || double.IsNaN(_x[id])) return 0;
            var (x, y) = (_x[id], _y[id]);
            var best = Dist(x, y, _gx, _gy) * _inv;
            // The gate tails are consulted only when some tail could beat the direct bound.
            if (_bestTail < best)
            {
                if (_gates.Length == 0) best = _bestTail;
                else foreach (var (nx, ny, cost) in _gates)
                        best = Math.Min(best, Dist(x, y, nx, ny) * _inv + cost);
            }
            return best * (1 - 1e-12);
        }
    }

    private const int GateHeuristicLimit = 64;

    /// <summary>Longest jump lane in <paramref name="g"/>; cached per galaxy instance.</summary>
    public static double LongestLane(World.Galaxy g) => GeometryOf(g).Longest;

    private static Geometry GeometryOf(World.Galaxy g) => Geometries.GetValue(g, static galaxy =>
    {
        // The coordinate table is sized from the graph; systems without a position are NaN.
        var length = galaxy.AllCount;
        var (x, y) = (new double[length], new double[length]);
        for (uint id = 0; id < length; id++)
            if (galaxy.Locate(id) is (_, var p)) { x[id] = p.X; y[id] = p.Y; }
            else x[id] = y[id] = double.NaN;
        var longest = 0d;
        for (uint i = 0; i < length; i++)
        {
            if (double.IsNaN(x[i])) continue;
            foreach (var n in galaxy.JumpNeighbours(i))
                if (n > i && n < length && !double.IsNaN(x[n]))
                    longest = Math.Max(longest, Math.Sqrt((x[i] - x[n]) * (x[i] - x[n]) + (y[i] - y[n]) * (y[i] - y[n])));
        }
        return new Geometry { X = x, Y = y, Longest = Math.Max(longest, 1e-6) };
    });

    /// <returns>Systems to enter in order after <paramref name="from"/> (empty when equal), or null when
    /// the destination is not permitted or unreachable.</returns>
    public static List<uint>? Plan(World.Galaxy galaxy, RiskView view, AllowedRisk risk, uint from, uint to, long tick,
        int[]? homeHops = null, int range = int.MaxValue)
    {
        // A homeHops entry below 0 or beyond range is refused.
        bool Permitted(uint s) => view.Permits(galaxy, s, risk, tick)
            && (homeHops == null || homeHops[s] >= 0 && homeHops[s] <= range);
        if (!Permitted(to)) return null;
        // The start is always admitted, so a ship can leave a system it would not be permitted to
        // enter.
        return galaxy.JumpRoute(from, to, s => s == from || Permitted(s));
    }

    /// <summary>Whether <paramref name="id"/> lies below <see cref="SafeSecurity"/>.</summary>
    public static bool LowSecurity(World.Galaxy g, uint id)
        => SecurityOf(g, id) < SafeSecurity;

    /// <summary>
    /// Security under <paramref name="id"/>: the system's own grade for charted systems,
    /// else the frontier node's, else the region's record, else 1.
    /// </summary>
    public static double SecurityOf(World.Galaxy g, uint id)
    {
        // Ids past the charted systems fall back to frontier, then region, then 1, which counts as
        // safe.
        if (id >= g.Systems.Count)
            return g.Frontier.Node(id) is { } node ? node.Security
                : g.RegionOf(id)?.Find(id)?.Security is { } position ? position : 1;
        return g.Systems[(int)id].Security;
    }

    /// <summary>Plans a route honouring gates and tank range. Deterministic.</summary>
    /// <remarks>
    /// Gates are instantaneous and free of fuel. Each leg between waypoints is planned in
    /// turn, and the fuel left after one leg carries into the next.
    /// </remarks>
    public static PlannedRoute? Plan(World.Galaxy g, RouteRequest r)
    {
        if (!g.Exists(r.From) || !g.Exists(r.To)) return null;

        // Waypoints equal to either end or not in the galaxy are dropped. A repeat of the current
        // position is skipped in the loop below.
        var targets = r.Waypoints.Where(w => w != r.From && w != r.To && g.Exists(w))
            .Append(r.To).ToList();

        var allSteps = new List<RouteStep>();
        var allStops = new List<uint>();
        var tolls = 0d;
        var fellBack = false;
        var at = r.From;
        // Fuel is counted in jumps. TankJumps is what is on board now, and FullTankJumps is what a
        // refuel fills to.
        var fuel = r.TankJumps;

        foreach (var target in targets)
        {
            if (target == at) continue;
            var leg = PlanLeg(g, r, at, target, fuel);
            // One unreachable leg fails the whole route.
            if (leg is null) return null;
            allSteps.AddRange(leg.Value.Steps);
            allStops.AddRange(leg.Value.Stops);
            tolls += leg.Value.Tolls;
            // A single short leg marks the whole route as fallen back.
            fellBack |= leg.Value.Short;
            fuel = leg.Value.FuelLeft;
            at = target;
        }

        return new PlannedRoute(r.From, allSteps, allStops, tolls, fellBack);
    }

    private static Leg? PlanLeg(World.Galaxy g, RouteRequest r, uint from, uint to, int fuel)
    {
        var gates = GatesFrom(r.Gates);
        var h = new Heuristic(g, to, r.Gates, r.Lanes);

        // An unbounded tank, or a plain route that fits the fuel on board, needs no stops.
        // With an unbounded tank the fuel is passed on unchanged.
        var plain = Plain(g, r, from, to, gates, h);
        if (plain is null) return null;
        // Only plain jumps burn fuel; gate steps carry a nonzero gate id.
        var plainJumps = plain.Count(s => s.Gate == 0);
        var plainTolls = TollsOf(plain, r.Gates);
        // int.MaxValue on either tank field means unbounded range.
        if (r.TankJumps == int.MaxValue || r.FullTankJumps == int.MaxValue || plainJumps <= fuel)
            return new Leg
            {
                Steps = plain,
                Stops = [],
                Tolls = plainTolls,
                FuelLeft = r.TankJumps == int.MaxValue || r.FullTankJumps == int.MaxValue ? fuel : fuel - plainJumps,
                Short = false
            };

        // Cap range at MaxTankStates so the (system, fuel) state space stays small. When no
        // fuelled route exists, the plain route is returned marked as short.
        var cap = Math.Clamp(r.FullTankJumps, 1, MaxTankStates);
        var fueled = Fuelled(g, r, from, to, Math.Clamp(fuel, 0, cap), cap, gates, h);
        if (fueled is null)
            return new Leg { Steps = plain, Stops = [], Tolls = plainTolls, FuelLeft = 0, Short = true };
        // Fuelled leaves Tolls at 0; the tolls are filled in here.
        return fueled.Value with { Tolls = TollsOf(fueled.Value.Steps, r.Gates) };
    }

    private static double TollsOf(List<RouteStep> steps, IReadOnlyList<RouteGate> gates)
    {
        double sum = 0;
        foreach (var s in steps)
        {
            // Gate 0 marks a plain jump and is never looked up.
            if (s.Gate == 0) continue;
            foreach (var g in gates)
            {
                // Only the first gate with a matching id is charged.
                if (g.GateId != s.Gate) continue;
                sum += g.Toll;
                break;
            }
        }
        return sum;
    }

    /// <summary>Indexes the licensed gates by departure system once per request.</summary>
    private static Dictionary<uint, List<RouteGate>> GatesFrom(IReadOnlyList<RouteGate> gates)
    {
        var map = new Dictionary<uint, List<RouteGate>>();
        foreach (var g in gates)
        {
            // A gate leading back to its own system is dropped from the search.
            if (g.From == g.To) continue;
            if (!map.TryGetValue(g.From, out var list)) map[g.From] = list = [];
            list.Add(g);
        }
        return map;
    }

    /// <summary>Jump neighbours of a system: the gate graph plus surveyed lanes. Both
    /// endpoints count, since a lane is a two-way jump; <see cref="Enter"/> applies the
    /// passage controls to what is on the far side.</summary>
    private static IEnumerable<uint> Neighbours(World.Galaxy g, RouteRequest r, uint at)
    {
        foreach (var n in g.JumpNeighbours(at)) yield return n;
        foreach (var (a, b) in r.Lanes)
        {
            if (a == at) yield return b;
            else if (b == at) yield return a;
        }
    }

    /// <summary>Enforces passage controls, always admitting the requested endpoint and gate ends.</summary>
    private static bool Enter(RouteRequest r, uint id, uint to, HashSet<uint>? gateEnds)
    {
        // Gate ends get through passage controls even when Passable refuses them.
        if (id != to && r.Passable != null && !r.Passable(id))
            return gateEnds?.Contains(id) == true;
        return true;
    }

    private static double EnterCost(World.Galaxy g, RouteRequest r, uint id, uint to)
        => r.Mode == RouteMode.Safest && id != to && (r.Unsafe?.Invoke(id) ?? LowSecurity(g, id)) ? DangerCost : 0;

    private static HashSet<uint>? GateEnds(IReadOnlyList<RouteGate> gates)
        => gates.Count == 0 ? null : gates.Select(x => x.To).Concat(gates.Select(x => x.From)).ToHashSet();

    // A* over systems. Cost is jumps plus gate tolls expressed in jumps; Safest adds a danger
    // charge for entering unsafe space, so it will take extra jumps to stay safe. An open
    // jump wins ties against a gate, since gates are relaxed second and need a strictly
    // lower cost.
    private static List<RouteStep>? Plain(World.Galaxy g, RouteRequest r, uint from, uint to,
        Dictionary<uint, List<RouteGate>> gates, Heuristic h)
    {
        if (from == to) return [];
        var n = g.AllCount;
        // Endpoints outside the graph's id range cannot be planned.
        if (from >= n || to >= n) return null;

        var dist = new double[n];
        Array.Fill(dist, double.PositiveInfinity);
        var prev = new int[n];
        var via = new uint[n];               // gate used to enter each system (0 = normal jump)
        var done = new bool[n];
        var gateEnds = GateEnds(r.Gates);

        // Keyed by cost+h with lazy deletion: relaxing re-pushes and reopens a system, and
        // entries for a system already closed are skipped.
        var open = new PriorityQueue<uint, double>();
        dist[from] = 0; prev[from] = (int)from;
        open.Enqueue(from, h.Of(from));

        while (open.TryDequeue(out var at, out _))
        {
            if (done[at]) continue;
            done[at] = true;
            if (at == to) break;
            var d = dist[at];
            foreach (var nb in Neighbours(g, r, at))
            {
                if (nb >= n) continue; // lane into unseen space
                if (!Enter(r, nb, to, gateEnds)) continue;
                var cost = d + 1 + EnterCost(g, r, nb, to);
                // Equal costs within 1e-12 do not replace the earlier entry, so the first
                // relaxation wins ties.
                if (cost < dist[nb] - 1e-12)
                {
                    // Clearing done reopens a closed system when a cheaper path turns up. The
                    // search then stays correct even where the heuristic is not consistent.
                    dist[nb] = cost; prev[nb] = (int)at; via[nb] = 0; done[nb] = false;
                    open.Enqueue(nb, cost + h.Of(nb));
                }
            }
            if (gates.TryGetValue(at, out var out_))
            {
                foreach (var gt in out_)
                {
                    var nb = gt.To;
                    if (nb >= n) continue; // gate into unseen space
                    // The toll is converted to jumps at the request's credits-per-jump rate.
                    var cost = d + GateCost + Math.Max(0, gt.Toll) / Math.Max(1, r.CreditsPerJump)
                             + EnterCost(g, r, nb, to);
                    if (cost < dist[nb] - 1e-12)
                    {
                        dist[nb] = cost; prev[nb] = (int)at; via[nb] = gt.GateId; done[nb] = false;
                        open.Enqueue(nb, cost + h.Of(nb));
                    }
                }
            }
        }

        // A goal that was never closed is unreachable under these controls.
        if (!done[to]) return null;
        var steps = new List<RouteStep>();
        // prev[from] is from itself, which ends the walk back.
        for (var at = to; at != from; at = (uint)prev[at])
            steps.Add(new RouteStep(at, via[at]));
        steps.Reverse();
        return steps;
    }

    // A* on (system, fuel) where fuel = jumps the tank still covers. States live in
    // dictionaries, so only those reached are stored. A stop at a port fills the tank to
    // cap at the mode's stop cost; gates spend no fuel.
    private static Leg? Fuelled(World.Galaxy g, RouteRequest r, uint from, uint to, int fuel, int cap,
        Dictionary<uint, List<RouteGate>> gates, Heuristic h)
    {
        // A FewestStops stop outweighs any jump count, so the search minimises stops first and
        // jumps second.
        var stopCost = r.Mode == RouteMode.FewestStops ? FewestStopCost : StopCost;
        var levels = cap + 1;
        var dist = new Dictionary<long, double>();
        var prev = new Dictionary<long, (long From, uint Via, bool Refuel)>();
        var done = new HashSet<long>();
        var gateEnds = GateEnds(r.Gates);
        var ports = new Dictionary<uint, bool>();
        var open = new PriorityQueue<long, double>();

        // With levels 49, system 3 at fuel 10 keys to 3*49+10 = 157. Division and remainder by
        // levels recover the pair, and uint*int widens to long.
        long Key(uint id, int f) => id * levels + f;
        // Port answers are memoised per call. Without a Port delegate no stop is ever possible.
        bool Port(uint id) => r.Port is { } port
            ? ports.TryGetValue(id, out var v) ? v : ports[id] = port(id)
            : false;
        void Relax(long to, double nd, long from, uint via, bool refuel, uint atSystem)
        {
            // A state already reached at a cost no worse than this within 1e-12 keeps its path.
            if (dist.TryGetValue(to, out var cur) && cur <= nd + 1e-12) return;
            dist[to] = nd; done.Remove(to); prev[to] = (from, via, refuel);
            // The heuristic ignores fuel, so all fuel levels of a system share one bound.
            open.Enqueue(to, nd + h.Of(atSystem));
        }

        var start = Key(from, fuel);
        dist[start] = 0;
        open.Enqueue(start, h.Of(from));
        var best = -1L;

        while (open.TryDequeue(out var state, out _))
        {
            if (!done.Add(state)) continue;
            var at = (uint)(state / levels);
            var f = (int)(state % levels);
            // The goal counts as reached the first time it is closed, at whatever fuel level.
            if (at == to) { best = state; break; }
            var d = dist[state];

            // A refuel stays in the same system and only happens below a full tank.
            if (f < cap && Port(at))
                Relax(Key(at, cap), d + stopCost, state, 0, refuel: true, at);

            // An empty tank blocks lane jumps, but the gates below still run on no fuel.
            if (f > 0)
            {
                foreach (var nb in Neighbours(g, r, at))
                {
                    if (!Enter(r, nb, to, gateEnds)) continue;
                    Relax(Key(nb, f - 1), d + GateCost + EnterCost(g, r, nb, to), state, 0, false, nb);
                }
            }
            if (gates.TryGetValue(at, out var out_))
                foreach (var gt in out_)
                    Relax(Key(gt.To, f), d + GateCost + Math.Max(0, gt.Toll) / Math.Max(1, r.CreditsPerJump)
                        + EnterCost(g, r, gt.To, to), state, gt.GateId, false, gt.To);
        }

        if (best < 0) return null;
        var steps = new List<RouteStep>();
        var stops = new List<uint>();
        // Refuel links add a stop and move links add a step. Both are collected goal-first and
        // reversed below.
        for (var s = best; s != start;)
        {
            var (from_, via, refuel) = prev[s];
            if (refuel) stops.Add((uint)(s / levels));
            else steps.Add(new RouteStep((uint)(s / levels), via));
            s = prev[s].From;
        }
        steps.Reverse();
        stops.Reverse();
        // FuelLeft is the fuel on arrival, within 0..cap.
        return new Leg { Steps = steps, Stops = stops, Tolls = 0, FuelLeft = (int)(best % levels), Short = false };
    }
}
