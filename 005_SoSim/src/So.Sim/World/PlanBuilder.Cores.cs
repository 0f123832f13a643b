/*
 * Places three fixed-size core stamps into the point set and wires them in, trims systems so the
 * three cores' hop bands stay in balance, and packs the result into a renumbered GalaxyPlan.
 * StampCores fills _coreFirst with each core's first index, and NearParity and Finish both treat
 * the 101 nodes from each of those indices as a core, so StampCores must run first. NearParity and
 * Finish rebuild the same hop bands by a multi-source search from all three cores at once.
 * CoreLanes is a standalone static helper that joins a set of points into one lane graph.
 */
namespace So.Sim.World;

internal sealed partial class PlanBuilder
{
    /// <summary>
    /// Builds lanes in three phases: a greedy short-lane pass with no crossings, a pass that joins
    /// every point to point 0, and a pass that limits hop depth from point 0. The result holds
    /// index pairs into xs and ys.
    /// </summary>
    private static (int a, int b)[] CoreLanes(List<int> xs, List<int> ys)
    {
        int n = xs.Count;
        var degree = new int[n];
        var lanes = new List<(int, int)>();
        var pass0 = new List<(long, int, int)>();
        for (int i = 0; i < n; ++i)
            for (int j = i + 1; j < n; ++j)
                if (Gap2(i, j) <= 49_000_000L) pass0.Add((Gap2(i, j), i, j));
        // Tuples sort by squared distance, then by index, so the shortest lanes are tried first
        // and ties resolve the same way on every run.
        pass0.Sort();
        foreach (var (d, a, b) in pass0)
            if (degree[a] < 5 && degree[b] < 5 && !lanes.Any(e => Conjoined(a, b, e.Item1, e.Item2))) { lanes.Add((a, b)); degree[a]++; degree[b]++; }

        while (true)
        {
            // Each round links the closest reached/unreached pair, so one more point joins point
            // 0's graph. The loop ends once nothing is unreached. Unlike the first pass, this
            // phase skips the crossing test.
            var comp = Components();
            (long d, int a, int b)? best = null, bestAny = null;
            for (int i = 0; i < n; ++i) if (comp[i] >= 0)
                for (int j = 0; j < n; ++j) if (comp[j] < 0)
                {
                    // Pairs where an end already has 5 lanes are kept only as a fallback in
                    // bestAny. They are used only when no pair with spare ends exists.
                    if (!Reachable(i) || !Reachable(j)) { if (bestAny is null || Gap2(i, j) < bestAny.Value.d) bestAny = (Gap2(i, j), i, j); continue; }
                    if (best is null || Gap2(i, j) < best.Value.d) best = (Gap2(i, j), i, j);
                }
            var pick = best ?? bestAny;
            if (pick is null) break;
            (int a, int b) = (pick.Value.a, pick.Value.b); AddLane(a, b);
        }
        while (true)
        {
            var comp = Components();
            int worst = -1;
            // Picks the point deepest beyond 6 hops, taking the lowest index on ties. Linking it
            // to a point within 5 hops brings it to at most 6 hops. For example, a point at 9 hops
            // that links to one at 4 ends up at 5.
            for (int i = 0; i < n; ++i) if (comp[i] > 6 && (worst < 0 || comp[i] > comp[worst])) worst = i;
            if (worst < 0) break;
            int link = -1; long soonest = long.MaxValue;
            for (int j = 0; j < n; ++j) if (j != worst && comp[j] <= 5 && Reachable(j) && Gap2(j, worst) < soonest) { soonest = Gap2(j, worst); link = j; }
            // If no point within 5 hops has a free lane slot, the nearest one is used regardless
            // of its lane count.
            if (link < 0) for (int j = 0; j < n; ++j) if (j != worst && comp[j] <= 5 && Gap2(j, worst) < soonest) { soonest = Gap2(j, worst); link = j; }
            AddLane(link, worst);
        }
        return [.. lanes];

        long Gap2(int i, int j)
        {
            long dx = xs[i] - xs[j], dy = ys[i] - ys[j];
            return dx * dx + dy * dy;
        }

        // Two lanes that cross each other away from a shared end.
        bool Conjoined(int a, int b, int c, int d) => a != c && a != d && b != c && b != d
            && PlanMath.Crosses(xs[a], ys[a], xs[b], ys[b], xs[c], ys[c], xs[d], ys[d]);

        // Hops from the first system over the lanes so far, -1 where unreached.
        int[] Components()
        {
            var hops = new int[n];
            Array.Fill(hops, -1);
            hops[0] = 0;
            var queue = new Queue<int>();
            queue.Enqueue(0);
            while (queue.Count > 0)
            {
                int u = queue.Dequeue();
                foreach (var (p, q) in lanes)
                {
                    // Each dequeue scans the whole lane list, because lanes are kept only as pairs
                    // with no adjacency index.
                    int v = p == u ? q : q == u ? p : -1;
                    if (v >= 0 && hops[v] < 0) { hops[v] = hops[u] + 1; queue.Enqueue(v); }
                }
            }
            return hops;
        }

        // A system that can still take a lane.
        bool Reachable(int i) => degree[i] < 5;

        void AddLane(int a, int b)
        {
            lanes.Add((a, b));
            degree[a]++;
            degree[b]++;
        }
    }

    /// <summary>
    /// For each origin, clears space, adds the stamp's nodes and inner lanes, and links exits to
    /// nearby systems. It then tethers or removes islands cut off from the first core, and gives
    /// single-link generated systems a second lane.
    /// </summary>
    private void StampCores()
    {
        _coreFirst = new int[3];
        CoreStamp[] stamps = [_sol, GeneratedCore(1128352835UL), GeneratedCore(1330860865UL)];
        for (int o = 0; o < 3; ++o)
        {
            int at = _origins[o].Item1; sbyte arm = (sbyte)_origins[o].Item2;
            var stamp = stamps[o];
            // The radius is the farthest stamp offset from the origin. Systems within that radius
            // plus 3000 are cleared.
            long radius = stamp.X.Select((x, i) => PlanMath.Isqrt((long)x * x + (long)stamp.Y[i] * stamp.Y[i])).Max();
            long clear2 = (radius + 3000) * (radius + 3000);
            int cx = _x[at], cy = _y[at];
            int region = _regionOf[at];

            // clear the stamp's footprint, sparing the cores already stamped
            int reach = (int)(PlanMath.Isqrt(clear2) / J) + 1;
            int col = ToCell(cx), row = ToCell(cy);
            for (int dy = -reach; dy <= reach; ++dy)
                for (int dx = -reach; dx <= reach; ++dx)
                {
                    if (!InRaster(col + dx, row + dy)) continue;
                    for (int k = _head[CellOf(col + dx, row + dy)]; k >= 0; k = _next[k])
                    {
                        long ex = (long)_x[k] - cx, ey = (long)_y[k] - cy;
                        // Nodes of cores stamped earlier in this loop are spared. Each of those
                        // cores is assumed to span 101 indices from its _coreFirst entry.
                        if (!_dead[k] && ex * ex + ey * ey < clear2 && !_coreFirst.Take(o).Any(f => k >= f && k < f + 101)) Kill(k);
                    }
                }

            int first = _x.Count;
            // New nodes are appended, so the stamp occupies the contiguous indices from first
            // onward.
            _coreFirst[o] = first;
            var nodes = new int[stamp.X.Length];
            for (int s = 0; s < stamp.X.Length; ++s)
            {
                nodes[s] = AddNode(cx + stamp.X[s], cy + stamp.Y[s], PlanZone.Arm, 0, arm);
                // _regionOf grows in steps of 4096 when AddNode has gone past its end.
                if (_regionOf.Length <= nodes[s]) System.Array.Resize(ref _regionOf, nodes[s] + 4096);
                _regionOf[nodes[s]] = region;
            }
            foreach (var (p, q) in stamp.Lanes) Link(first + p, first + q);

            // hop depth inside the stamp, from its first node
            var depth = new int[stamp.X.Length]; System.Array.Fill(depth, -1); depth[0] = 0;
            var queue = new Queue<int>(); queue.Enqueue(first);
            while (queue.Count > 0)
            {
                int u = queue.Dequeue();
                // Breadth-first search that stays inside this stamp's index range. It gives each
                // stamp node's hop depth from the stamp's first node, which is used to choose exit
                // points.
                foreach (int v in _adj[u]) if (v >= first && v < first + stamp.X.Length && depth[v - first] < 0) { depth[v - first] = depth[u - first] + 1; queue.Enqueue(v); }
            }
            // Nodes enter the grid only after clearing, so the clearing scan can never find them.
            foreach (int node in nodes) GridAdd(node);

            // exits: stamp nodes four or more hops deep reach live foreign nodes within 8000 ly
            var candidates = new List<(long, int, int)>();
            for (int s = 0; s < stamp.X.Length; ++s)
            {
                // Only nodes at least four hops inside the stamp may take exits, which keeps exits
                // away from the centre.
                if (depth[s] < 4) continue;
                int inner = first + s, sc = ToCell(_x[inner]), sr = ToCell(_y[inner]);
                for (int fy = -2; fy <= 2; ++fy)
                    for (int fx = -2; fx <= 2; ++fx)
                    {
                        if (!InRaster(sc + fx, sr + fy)) continue;
                        for (int k = _head[CellOf(sc + fx, sr + fy)]; k >= 0; k = _next[k])
                        {
                            if (_dead[k] || (k >= first && k < first + stamp.X.Length)) continue;
                            long d2 = Dist2(inner, k);
                            // 64,000,000 is 8000 squared. Candidates are limited to the 5×5 cells
                            // around the node.
                            if (d2 <= 64_000_000L) candidates.Add((d2, inner, k));
                        }
                    }
            }
            candidates.Sort();
            var exitsOf = new Dictionary<int, int>();
            var taken = new HashSet<int>();
            var drawn = new List<(int, int)>();
            // Each inner lane is recorded once, as (lower, higher), so exits can be tested against
            // it for crossings.
            foreach (int node in nodes) foreach (int v in _adj[node]) if (node < v) drawn.Add((node, v));
            foreach (var (_, c, f) in candidates)
            {
                // Closest candidates are tried first. Each stamp node takes at most 2 exits, and
                // each foreign system takes one. Foreign systems with 6 or more lanes are skipped,
                // and so are stamp nodes with 6 or more lanes from the second core on.
                if (exitsOf.GetValueOrDefault(c) >= 2 || taken.Contains(f) || _adj[f].Count >= 6) continue;
                if (o > 0 && _adj[c].Count >= 6) continue;
                if (drawn.Any(l => l.Item1 != c && l.Item2 != c && l.Item1 != f && l.Item2 != f && PlanMath.Crosses(_x[c], _y[c], _x[f], _y[f], _x[l.Item1], _y[l.Item1], _x[l.Item2], _y[l.Item2]))) continue;
                Link(c, f); drawn.Add((c, f));
                exitsOf[c] = exitsOf.GetValueOrDefault(c) + 1; taken.Add(f);
            }
            // taken holds one entry per exit, so its count equals the number of exits linked.
            _log?.Invoke($"  core {_originNames[o]}: {taken.Count} exits");
        }

        // every island unreached from the first core tethers to the reached graph, else dissolves
        var hops = new int[_x.Count]; System.Array.Fill(hops, -1);
        var bfs = new Queue<int>();
        // Reachability is measured from the first node of core 0.
        hops[_coreFirst[0]] = 0; bfs.Enqueue(_coreFirst[0]);
        while (bfs.Count > 0)
        {
            int u = bfs.Dequeue();
            foreach (int v in _adj[u]) if (hops[v] < 0) { hops[v] = hops[u] + 1; bfs.Enqueue(v); }
        }
        for (int s = 0; s < _x.Count; ++s)
        {
            if (_dead[s] || hops[s] >= 0) continue;
            var island = new List<int>();
            // int.MaxValue marks a node as visited in an island while keeping it apart from nodes
            // reached from core 0.
            var stack = new Stack<int>(); stack.Push(s); hops[s] = int.MaxValue;
            while (stack.Count > 0)
            {
                int t = stack.Pop(); island.Add(t);
                foreach (int u in _adj[t]) if (hops[u] < 0) { hops[u] = int.MaxValue; stack.Push(u); }
            }
            int a = -1, b = -1; long best = long.MaxValue;
            foreach (int m in island)
            {
                // Each island member looks for its nearest reached node within MinVoidGap. The
                // closest pair across the whole island wins.
                int near = NearestWhere(_x[m], _y[m], MinVoidGap, k => hops[k] >= 0 && hops[k] != int.MaxValue);
                if (near >= 0 && Dist2(m, near) < best) { best = Dist2(m, near); (a, b) = (m, near); }
            }
            // A tethered island is marked with 1, which only means reached. Later islands can then
            // tether to it.
            if (a >= 0) { Link(a, b); foreach (int m in island) hops[m] = 1; }
            else foreach (int m in island) Kill(m);
        }

        // dead ends of a generated star get a second link within their own group
        for (int s = 0; s < _x.Count; ++s)
        {
            // Only live systems with exactly one lane and a nonzero group qualify.
            if (_dead[s] || _adj[s].Count != 1 || _group[s] == 0) continue;
            int self = s, gid = _group[s];
            // The mate must be in the same group, have fewer than 6 lanes and not already be
            // linked to s.
            int mate = NearestWhere(_x[s], _y[s], 6, k => k != self && _group[k] == gid && _adj[k].Count < 6 && !_adj[self].Contains(k));
            if (mate >= 0) Link(s, mate);
        }
    }

    /// <summary>
    /// Does nothing below 50000 asked systems. Otherwise it repeatedly removes droppable systems
    /// from the most crowded core's web in any band row where the three webs differ by more than
    /// that row's tolerance.
    /// </summary>
    private void NearParity()
    {
        if (_asked < 50000) return;
        int n = _x.Count;
        var band = new int[n]; var web = new int[n]; System.Array.Fill(band, -1);
        var q = new Queue<int>();
        for (int o = 0; o < 3; ++o) for (int i = _coreFirst[o]; i < _coreFirst[o] + 101; ++i) { band[i] = 0; web[i] = o; q.Enqueue(i); }
        // Neighbours are visited in index order, and core 0 is seeded first. Each system therefore
        // joins the web of whichever core reaches it first, with ties going to the lower core.
        while (q.Count > 0) { int u = q.Dequeue(); foreach (int v in _adj[u].OrderBy(v => v)) if (band[v] < 0) { band[v] = band[u] + 1; web[v] = web[u]; q.Enqueue(v); } }
        // Each row is (lowest band, highest band, tolerated spread). Rows may overlap, so one
        // system can count in several rows.
        var rows = new[] { (1, L(20), 150), (1, L(40), 150), (1, L(CandidatesPerArm), 150), (1, L(6), 100), (L(6) + 1, L(ArmWidthInner), 100), (L(ArmWidthInner) + 1, L(60), 100) };
        var count = new int[rows.Length, 3];
        for (int i = 0; i < n; ++i) if (!_dead[i] && band[i] >= 1)
            for (int r = 0; r < rows.Length; ++r) if (band[i] >= rows[r].Item1 && band[i] <= rows[r].Item2) ++count[r, web[i]];
        // Row 2 of a web must keep more than 3% of the asked count. For example, 100000 asked
        // gives 3000.
        int parityMachine = (int)(3000L * _asked / 100000L);
        var pulled = new int[3];
        for (int iter = 0; iter < n; ++iter)
        {
            int row = -1; long bestMargin = 0;
            // Chooses the row whose spread most exceeds its tolerance. For example, counts
            // 500/300/320 against a tolerance of 150 give a spread of 200, so that row qualifies.
            for (int r = 0; r < rows.Length; ++r) { long margin = Margin(r); if (margin > rows[r].Item3 && margin > bestMargin) (bestMargin, row) = (margin, r); }
            if (row < 0) break;
            // The web with the highest count in the chosen row loses a system, with ties going to
            // the lower index.
            int machine = count[row, 0] >= count[row, 1] && count[row, 0] >= count[row, 2] ? 0 : count[row, 1] >= count[row, 2] ? 1 : 2;
            if (count[2, machine] <= parityMachine) break;
            (int band2, ulong key) pick = (int.MinValue, 0); int victim = -1;
            for (int i = 0; i < n; ++i) if (web[i] == machine && band[i] >= rows[row].Item1 && band[i] <= rows[row].Item2 && Droppable(i))
            {
                var key = (band: band[i], key: ~H(1313882450UL, (ulong)i, 0));
                // Prefers the highest band. Among equal bands, it takes the largest complemented
                // hash, which is the smallest hash.
                if (key.band > pick.band2 || (key.band == pick.band2 && key.key > pick.key)) (pick, victim) = (key, i);
            }
            if (victim < 0) break;
            // Every row containing the victim's band is decremented, so the counts stay exact for
            // later rounds.
            for (int r = 0; r < rows.Length; ++r) if (band[victim] >= rows[r].Item1 && band[victim] <= rows[r].Item2) --count[r, machine];
            Kill(victim); ++pulled[machine];
        }

        _log?.Invoke($"  near parity: trimmed {string.Join("/", pulled)} quiet systems; rows {string.Join(", ", Enumerable.Range(0, rows.Length).Select(Spread))}");

        // Margin and Spread both give the largest count minus the smallest count across the three
        // webs.
        long Margin(int r) { int hi = count[r, 0]; int mn = count[r, 0]; for (int i = 1; i < 3; ++i) { if (count[r, i] > hi) hi = count[r, i]; if (count[r, i] < mn) mn = count[r, i]; } return (long)hi - mn; }
        long Spread(int r) => hi(r) - mn(r);
        int hi(int r) { int h = count[r, 0]; for (int i = 1; i < 3; ++i) if (count[r, i] > h) h = count[r, i]; return h; }
        int mn(int r) { int m = count[r, 0]; for (int i = 1; i < 3; ++i) if (count[r, i] < m) m = count[r, i]; return m; }
    }

    /// <summary>
    /// Renumbers systems into blocks per web, starting with the core's 101 nodes, and exports
    /// coordinates relative to Sol, lanes in compressed rows and the derived tags.
    /// </summary>
    private GalaxyPlan Finish()
    {
        int n = _x.Count;
        var band = new int[n]; var web = new int[n]; System.Array.Fill(band, -1);

        // hop bands
        var q = new Queue<int>();
        for (int o = 0; o < 3; ++o) for (int i = _coreFirst[o]; i < _coreFirst[o] + 101; ++i) { band[i] = 0; web[i] = o; q.Enqueue(i); }
        while (q.Count > 0) { int u = q.Dequeue(); foreach (int v in _adj[u].OrderBy(v => v)) if (band[v] < 0) { band[v] = band[u] + 1; web[v] = web[u]; q.Enqueue(v); } }

        var order = new List<int>(n);
        var blockOf = new int[3]; var realOf = new int[3];
        var rest = new List<(int, int, int, int)>(n);
        // Live, reached systems are sorted by web, then by 5000-unit strips of y, then by x, then
        // by index.
        for (int i = 0; i < n; ++i) if (!_dead[i] && band[i] > 0) rest.Add((web[i], _y[i] / 5000, _x[i], i));
        rest.Sort();
        int at = 0;
        for (int o = 0; o < 3; ++o)
        {
            blockOf[o] = order.Count;
            for (int local = _coreFirst[o]; local < _coreFirst[o] + 101; ++local) order.Add(local);
            while (at < rest.Count && rest[at].Item1 == o) order.Add(rest[at++].Item4);
            realOf[o] = order.Count - blockOf[o];
        }

        var id = new int[n]; System.Array.Fill(id, -1);
        // id maps old indices to new positions. Systems left out of order keep -1.
        for (int pos = 0; pos < order.Count; ++pos) id[order[pos]] = pos;
        int live = order.Count;

        var ring = new PlanRing[n];
        foreach (var g in Enumerable.Range(0, live).Select(p => order[p]).Where(i => !_dead[i] && band[i] >= 1).GroupBy(i => web[i]))
        {
            int b = 0;
            foreach (int i in g.OrderBy(i => Dist2(i, _coreFirst[web[i]])).ThenBy(i => H(PlanLaneSeed, (ulong)i, 0)))
                ring[i] = b++ < RingB ? PlanRing.B : b <= 450 ? PlanRing.C : PlanRing.Open;
        }

        int ox = _x[_coreFirst[0]], oy = _y[_coreFirst[0]]; // Sol
        var rel = new int[live]; var rely = new int[live];
        var zone = new PlanZone[live];
        var arm = new sbyte[live];
        var region = new ushort[live];
        var webArr = new byte[live];
        var ringArr = new PlanRing[live];
        var bandArr = new ushort[live];
        var startOf = new int[live + 1];
        var lanes = new List<int>(live * 4);
        for (int pos = 0; pos < live; ++pos)
        {
            int i = order[pos];
            rel[pos] = _x[i] - ox; rely[pos] = _y[i] - oy;
            zone[pos] = _nodeZone[i];
            arm[pos] = _arm[i];
            // Negative region values are exported as 0.
            region[pos] = (ushort)System.Math.Max(0, _regionOf[i]);
            webArr[pos] = (byte)web[i]; bandArr[pos] = (ushort)band[i];
            ringArr[pos] = band[i] == 0 ? PlanRing.A : ring[i];
            startOf[pos] = lanes.Count;
            // The lanes of system pos sit at LaneTo[startOf[pos]..startOf[pos+1]], sorted by new
            // id.
            foreach (int to in _adj[i].Select(j => id[j]).Order()) lanes.Add(to);
        }
        startOf[live] = lanes.Count;
        var lanesArr = lanes.ToArray();

        var spans = new List<long>(lanes.Count / 2);
        for (int s = 0; s < live; ++s)
            for (int p = startOf[s]; p < startOf[s + 1]; ++p)
                if (lanesArr[p] > s) { long x = rel[s] - rel[lanesArr[p]], y = rely[s] - rely[lanesArr[p]]; spans.Add(x * x + y * y); }
        // Each lane is counted once (to > s). The jump length is the square root of the median
        // squared span.
        spans.Sort(); int jumpLength = (int)PlanMath.Isqrt(spans[spans.Count / 2]);

        (var regions, var themesArr, var edgeArr, var neighbourArr) = Tag(live, region, ringArr, webArr, startOf, lanes);
        var pins = Pins(id, order, band, web);
        // Bridge endpoints are rewritten to the new numbering.
        var bridges = _bridges.Select(b => b with { From = (uint)id[b.From], To = (uint)id[b.To], TipA = (uint)id[b.TipA], TipB = (uint)id[b.TipB] }).ToArray();
        (var holder, var power, var holders, var holderParent) = Holders(live, rel, rely, bandArr, webArr, ringArr, zone, startOf, lanes, blockOf, pins.Aggregate(new PlanPin[live], (at, p) => { at[p.System] = p; return at; }), bridges);
        var danger = new ushort[live];
        for (int s = 0; s < live; ++s) danger[s] = Danger(bandArr[s], ringArr[s], power[s], zone[s]);

        var origins = new PlanOrigin[3];
        for (int o = 0; o < 3; ++o) origins[o] = new(_originNames[o], (uint)blockOf[o], (uint)blockOf[o], realOf[o], 101, _origins[o].Item2, _origins[o].Item3);

        int rx = -_half * J - ox, ry = -_half * J - oy; // cell (0,0) in plan ly

        // The raster is square, so _w serves as both width and height.
        return new GalaxyPlan
        {
            Version = 11, Seed = _galaxySeed, Attempt = _attempt, AskedSystems = _asked,
            X = rel, Y = rely, Zone = zone, Arm = arm, Region = region, Theme = themesArr, Edge = edgeArr, NeighbourTheme = neighbourArr,
            Web = webArr, Ring = ringArr, Band = bandArr, Danger = danger, Holder = holder, Power = power,
            LaneStart = startOf, LaneTo = lanesArr, Holders = holders, HolderParent = holderParent,
            Regions = regions, Origins = origins, Bridges = bridges, Pins = pins,
            ArmNames = ArmNames(rel, rely, arm, -ox, -oy), JumpLength = jumpLength, CentreX = -ox, CentreY = -oy,
            RasterCell = J, RasterX = rx, RasterY = ry, RasterW = _w, RasterH = _w, Raster = _zone,
        };
    }
}
