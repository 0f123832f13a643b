/*
 * Builds the plan's lane links and region partition from nodes held in parallel coordinate lists.
 * It uses a square raster of J-unit cells whose per-cell lists (_head and _next) serve every
 * neighbour search. Lanes rebuilds that raster, then for each group gathers nearby pairs,
 * classifies them with circle tests and links them in several passes under a target count, mostly
 * with a limit of six links per node. Connect then bridges or culls leftover components. JoinZones
 * links child groups to their parents, kills nodes not reachable from the bar group and rebuilds
 * the raster. RegionsAndThemes gives arm nodes a spine index, floods regions over the links, then
 * splits large regions and merges small ones.
 */
using So.Catalog;

namespace So.Sim.World;

internal sealed partial class PlanBuilder
{
    // ----- samples: Poisson darts with per-cell caps -----

    private List<(int, int)> Darts(int id, long r2, int perCell)
    {
        // Poisson-disk sampler over the group's cells: a candidate is kept only if no kept point
        // is closer than the local radius. Kept points are chained per cell through _head (point
        // index) and next, so _head must hold -1 everywhere on entry; the cells used are reset
        // before returning.
        var g = _groups[id];
        var pts = new List<(int, int)>(g.Target + 16);
        var next = new List<int>(g.Target + 16);
        var touched = new List<int>(g.Target + 16);

        // The search must reach the largest local radius in the group, and meanS starting at 32
        // keeps it at least sqrt(r2). E.g. a largest space of 128 gives 2·sqrt(r2); if that is 2.5
        // cells wide, the search spans 3 cells each way.
        int meanS = 32;
        foreach (int c in g.Cells) if (_space[c] > meanS) meanS = _space[c];
        int search = (int)(PlanMath.Isqrt(r2 * meanS >> 5) / J) + 1;

        const int likesPerAttempt = 7;
        // Seven passes over every cell, each trying perCell candidates, so later passes fill gaps
        // left earlier; nothing stops at g.Target.
        for (int attempt = 0; attempt < likesPerAttempt; attempt++)
        foreach (int c in g.Cells)
        {
            int cx = c % _w - _half, cy = c / _w - _half;
            // Local squared radius: a _space of 32 leaves r2 unchanged, and 64 doubles it, making
            // the radius about 1.41 times larger.
            long r2c = r2 * _space[c] >> 5;
            for (int k = 0; k < perCell; k++)
            {
                // Hashing seed, cell, pass and candidate index gives a repeatable position; the
                // low 16 bits and the next 16 bits are each scaled into [0, J) inside the cell.
                ulong h = PlanMath.Mix(_seed, (uint)c, ((ulong)(uint)attempt << 8) | (uint)k);
                int px = cx * J + (int)((h & 0xFFFF) * J / 65536);
                int py = cy * J + (int)(((h >> 16) & 0xFFFF) * J / 65536);

                bool ok = true;
                for (int dy = -search; dy <= search && ok; dy++)
                for (int dx = -search; dx <= search && ok; dx++)
                {
                    int nx = cx + dx, ny = cy + dy;
                    if (!InRaster(nx, ny)) continue;
                    for (int j = _head[CellOf(nx, ny)]; j >= 0; j = next[j])
                    {
                        long ex = pts[j].Item1 - px, ey = pts[j].Item2 - py;
                        // The test uses the candidate's own cell radius, not the neighbour's.
                        if (ex * ex + ey * ey < r2c) { ok = false; break; }
                    }
                }
                if (ok)
                {
                    // Records a cell's first use so only those entries need resetting at the end.
                    if (_head[c] < 0) touched.Add(c);
                    next.Add(_head[c]);
                    _head[c] = pts.Count;
                    pts.Add((px, py));
                }
            }
        }
        foreach (int c in touched) _head[c] = -1;
        return pts;
    }

    // ----- lanes -----

    private void Grid()
    {
        // Rebuilds the lists from scratch: _head[cell] holds the highest-indexed live node in the
        // cell, and _next[i] holds the next lower one, ending at -1. Dead nodes are left out, and
        // the 8192 spare entries let GridAdd append nodes before any resize.
        Array.Fill(_head, -1);
        _next = new int[_x.Count + 8192];
        for (int i = 0; i < _x.Count; i++)
            if (!_dead[i])
            {
                int c = RasterCell(_x[i], _y[i]);
                _next[i] = _head[c];
                _head[c] = i;
            }
    }

    /// <summary>
    /// Pushes node i onto the front of its cell's list, doubling _next when i is past its end;
    /// _dead is not checked.
    /// </summary>
    private void GridAdd(int i)
    {
        if (i >= _next.Length) Array.Resize(ref _next, _next.Length * 2);
        int c = RasterCell(_x[i], _y[i]);
        _next[i] = _head[c];
        _head[c] = i;
    }

    /// <summary>
    /// Adds an undirected link once; self-links and repeats are ignored, so callers may pass pairs
    /// that are already linked.
    /// </summary>
    private void Link(int a, int b)
    {
        if (a == b || _adj[a].Contains(b)) return;
        _adj[a].Add(b);
        _adj[b].Add(a);
    }

    /// <summary>
    /// Uses long so that products of coordinate differences cannot overflow int.
    /// </summary>
    private long Dist2(int a, int b)
    {
        long ex = _x[a] - _x[b], ey = _y[a] - _y[b];
        return ex * ex + ey * ey;
    }

    private void Lanes()
    {
        // The raster must be current before any group searches it; group 0 gets no lanes.
        Grid();
        for (int g = 1; g < _groups.Count; g++)
            LanesOf(g);
    }

    private void LanesOf(int id)
    {
        var g = _groups[id];
        if (g.Nodes.Count < 2) return;

        // Pairs farther apart than breach (12·R2, capped at 1.6e9 squared units) never become
        // candidates; search is the number of cells that distance spans.
        long breach = Math.Min(g.R2 * 12, 1_600_000_000L);
        int search = (int)(PlanMath.Isqrt(breach) / J) + 1;
        // Groups with MeanQ10 of 40 or more also keep unflagged pairs within R2·10/3.
        bool backbone = g.MeanQ10 >= 40;
        long backR2 = g.R2 * 10 / 3;

        var cand = new List<(long d2, int a, int b, byte flags)>(g.Nodes.Count * 4);
        foreach (int from in g.Nodes)
        {
            int fx = _x[from], fy = _y[from];
            int ca = ToCell(fx), cb = ToCell(fy);
            for (int dy = -search; dy <= search; dy++)
            for (int dx = -search; dx <= search; dx++)
            {
                if (!InRaster(ca + dx, cb + dy)) continue;
                for (int to = _head[CellOf(ca + dx, cb + dy)]; to >= 0; to = _next[to])
                {
                    // to <= from keeps each unordered pair once, from its lower index; nodes of
                    // other groups in the same cells are skipped.
                    if (to <= from || _group[to] != id) continue;
                    long d2 = Dist2(from, to);
                    if (d2 > breach) continue;
                    byte f = Classify(from, to, d2, id);
                    if (f > 0 || backbone && d2 <= backR2)
                        cand.Add((d2, from, to, f));
                }
            }
        }
        // Tuples sort by d2, then a, b and flags, so links go shortest first and ties are
        // repeatable.
        cand.Sort();

        // E.g. MeanQ10 40 over 100 nodes gives 40·100/20 = 200. Only the f==1 and f==0 passes
        // below stop at this target.
        long target = (long)g.MeanQ10 * g.Nodes.Count / 20;
        long count = 0;

        // Below 30, only flagged pairs are linked, Kruskal-style: shortest first, skipping pairs
        // already in one tree. This gives a minimum spanning forest of those pairs.
        if (g.MeanQ10 < 30)
        {
            var parent = new Dictionary<int, int>();
            // Union-find over node ids without path compression; a node with no parent entry is
            // its own root.
            int Root(int x) { while (parent.TryGetValue(x, out int p) && p != x) x = p; return x; }
            foreach (var (_, a, b, f) in cand)
            {
                if (f == 0) continue;
                int ra = Root(a), rb = Root(b);
                if (ra == rb) continue;
                parent[ra] = rb;
                Link(a, b);
                count++;
            }
        }
        else
        {
            // Otherwise every pair flagged 2 is linked, whatever the target or link counts.
            foreach (var (_, a, b, f) in cand)
                if (f == 2) { Link(a, b); count++; }
        }

        // Next, pairs flagged 1 are linked shortest first until the target is reached, and only
        // between nodes with fewer than 6 links.
        foreach (var (_, a, b, f) in cand)
        {
            if (count >= target) break;
            if (f == 1 && _adj[a].Count < 6 && _adj[b].Count < 6 && !_adj[a].Contains(b))
            {
                Link(a, b);
                count++;
            }
        }

        // Only backbone groups have pairs flagged 0, since other groups never add them.
        foreach (var (_, a, b, f) in cand)
        {
            if (count >= target) break;
            if (f == 0 && _adj[a].Count < 6 && _adj[b].Count < 6 && !_adj[a].Contains(b))
            {
                Link(a, b);
                count++;
            }
        }
        // Ignoring the target, these passes join pairs whose ends both have fewer than 2 links,
        // then pairs where either end does. The second pass keeps the 6-link limit.
        foreach (var (_, a, b, f) in cand)
            if (f >= 1 && _adj[a].Count < 2 && _adj[b].Count < 2)
                Link(a, b);
        foreach (var (_, a, b, f) in cand)
            if (f >= 1 && (_adj[a].Count < 2 || _adj[b].Count < 2) &&
                _adj[a].Count < 6 && _adj[b].Count < 6)
                Link(a, b);

        // The links may still leave the group split; Connect bridges or culls the rest.
        Connect(id);
    }

    /// <summary>
    /// Returns 0 if another node of the group lies strictly inside the circle
    /// that has the pair as its diameter, 1 if some node of the group is
    /// closer to both ends than the ends are to each other, else 2.
    /// </summary>
    private byte Classify(int i, int j, long d2, int id)
    {
        // se and sn are twice the midpoint, which keeps the tests in integers. 2·x_k − se is twice
        // the node's offset from the midpoint; when its squared length is below d2, the node lies
        // inside the circle with the pair as its diameter.
        long se = (long)_x[i] + _x[j], sn = (long)_y[i] + _y[j];
        long r = PlanMath.Isqrt(d2);
        int cx = ToCell(se / 2), cy = ToCell(sn / 2);
        // A search of r around the midpoint covers that circle (radius r/2) and the area closer to
        // both ends, which lies within about 0.87·r of the midpoint.
        int search = (int)(r / J) + 1;

        bool gabriel = true;
        for (int dy = -search; dy <= search; dy++)
        for (int dx = -search; dx <= search; dx++)
        {
            if (!InRaster(cx + dx, cy + dy)) continue;
            for (int k = _head[CellOf(cx + dx, cy + dy)]; k >= 0; k = _next[k])
            {
                if (k == i || k == j || _group[k] != id) continue;
                long mx = 2L * _x[k] - se, my = 2L * _y[k] - sn;
                // A node inside the circle decides the result at once, even after the 1 case has
                // been seen.
                if (mx * mx + my * my < d2) return 0;
                if (gabriel && Dist2(i, k) < d2 && Dist2(j, k) < d2)
                    gabriel = false;
            }
        }
        return gabriel ? (byte)2 : (byte)1;
    }

    private void Connect(int id)
    {
        var g = _groups[id];
        // Labels each live node with its component index, using a depth-first search over links
        // within the group.
        var label = new Dictionary<int, int>(g.Nodes.Count);
        var comps = new List<int>();
        foreach (int seed in g.Nodes)
        {
            if (_dead[seed] || label.ContainsKey(seed)) continue;
            int c = comps.Count;
            var stack = new Stack<int>();
            stack.Push(seed);
            label[seed] = c;
            int size = 0;
            while (stack.Count > 0)
            {
                int n = stack.Pop();
                size++;
                foreach (int m in _adj[n])
                    if (_group[m] == id && label.TryAdd(m, c)) stack.Push(m);
            }
            comps.Add(size);
        }
        if (comps.Count <= 1) return;

        // Union-find over component labels; merged components share a root.
        var parent = Enumerable.Range(0, comps.Count).ToArray();
        int Root(int x) { while (parent[x] != x) x = parent[x]; return x; }

        var order = g.Nodes.Where(n => !_dead[n]).ToArray();
        int reach = Math.Max(L(ArmWidthInner), MinVoidGap);
        // Up to 8 rounds: each merged component picks its shortest reach-limited link to another
        // component, ties going to the lower (from, to) pair. Picks are linked in ascending root
        // order, and the recheck skips pairs already merged earlier in the same round.
        for (int round = 0; round < 8; round++)
        {
            var best = new Dictionary<int, (long d, int from, int to)>();
            foreach (int n in order)
            {
                int ln = label[n], ca = Root(ln);
                int to = NearestWhere(_x[n], _y[n], reach,
                    m => label.TryGetValue(m, out int lm) && Root(lm) != ca);
                if (to < 0) continue;
                long d = Dist2(n, to);

                if (best.TryGetValue(ca, out var b) &&
                    (d > b.d || (d == b.d && (n, to).CompareTo((b.from, b.to)) >= 0)))
                    continue;
                best[ca] = (d, n, to);
            }
            if (best.Count == 0) break;
            foreach (int ca in best.Keys.Order())
            {
                var (_, from, to) = best[ca];
                if (Root(label[from]) == Root(label[to])) continue;
                Link(from, to);
                parent[Root(label[from])] = Root(label[to]);
            }
            if (Enumerable.Range(0, comps.Count).Select(Root).Distinct().Count() == 1)
                break;
        }

        // Components still apart after the rounds are culled: the one with most live nodes
        // survives (lowest root on ties), and all other nodes are killed.
        var weight = new Dictionary<int, int>();
        foreach (int n in order)
        {
            int c = Root(label[n]);
            weight[c] = weight.GetValueOrDefault(c) + 1;
        }
        int keep = weight.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).First().Key;
        foreach (int n in order)
            if (Root(label[n]) != keep) Kill(n);
    }

    /// <summary>
    /// Marks a node dead and removes its links on both sides; it stays in the raster lists until
    /// Grid runs again.
    /// </summary>
    private void Kill(int n)
    {
        _dead[n] = true;
        foreach (int m in _adj[n]) _adj[m].Remove(n);
        _adj[n].Clear();
    }

    /// <summary>
    /// Returns the nearest live node that passes filter, searching square rings of cells outward up
    /// to maxCells. It returns -1 if none is found and the lower index on equal distance.
    /// </summary>
    private int NearestWhere(long x, long y, int maxCells, Func<int, bool> filter)
    {
        int cx = ToCell(x), cy = ToCell(y);
        int best = -1;
        long bestD = long.MaxValue;
        for (int ring = 0; ring <= maxCells; ring++)
        {
            // Every cell in ring r is at least (r − 1)·J from the query, so no later ring can win
            // once that bound squared exceeds bestD. E.g. at ring 3 the bound is (2J)², so a best
            // of 3J² ends the search.
            long edge = (ring - 1) * (long)J;
            if (best >= 0 && edge * edge > bestD) break;
            for (int dy = -ring; dy <= ring; dy++)
            for (int dx = -ring; dx <= ring; dx++)
            {
                // Only the ring's border cells are visited; inner cells were covered by earlier
                // rings.
                if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != ring || !InRaster(cx + dx, cy + dy)) continue;
                for (int k = _head[CellOf(cx + dx, cy + dy)]; k >= 0; k = _next[k])
                {
                    if (_dead[k] || !filter(k)) continue;
                    long ex = _x[k] - x, ey = _y[k] - y;
                    long d = ex * ex + ey * ey;
                    if (d < bestD || d == bestD && k < best)
                    {
                        bestD = d;
                        best = k;
                    }
                }
            }
        }
        return best;
    }

    // ----- bar connectedness cull -----

    private void JoinZones()
    {
        // Each group with a parent and at least one node gets up to Joins links to its parent
        // group. bridge is the search reach in cells and gap the minimum spacing between chosen
        // nodes, both set by zone.
        for (int g = 1; g < _groups.Count; g++)
        {
            var gr = _groups[g];
            if (gr.Parent == 0 || gr.Nodes.Count == 0) continue;
            int bridge = gr.Zone switch
            {
                PlanZone.Hollow => L(11) + 8,
                PlanZone.Cluster => L(11) + 8,
                _ => Math.Max(L(MinVoidGap), 12),
            };
            int gap = gr.Zone switch
            {
                PlanZone.Arm => L(5) * J,
                PlanZone.Spur => L(MinVoidGap) * J,
                _ => 15000,
            };
            Join(g, gr.Parent, gr.Joins, gap, bridge);
        }

        // Knock down everything unreachable from the bar.
        var dist = new int[_x.Count];
        Array.Fill(dist, -1);
        var queue = new Queue<int>();
        // Breadth-first search over all links from the first live bar node; First throws if the
        // bar group has no live node.
        int start = _groups[_barGroup].Nodes.First(n => !_dead[n]);
        dist[start] = 0;
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            int n = queue.Dequeue();
            foreach (int m in _adj[n])
                if (dist[m] < 0) { dist[m] = dist[n] + 1; queue.Enqueue(m); }
        }
        int dropped = 0;
        for (int i = 0; i < _x.Count; i++)
        {
            if (_dead[i] || dist[i] >= 0) continue;
            Kill(i);
            dropped++;
        }
        if (dropped > 0) _log?.Invoke($"  dropped {dropped} unreachable systems");

        // The raster must only hold live nodes from here on.
        Grid();
    }

    /// <summary>
    /// Links the smaller group to the larger one, taking the second group when sizes are equal.
    /// Each live node of the smaller group proposes its nearest node in the larger group that has
    /// fewer than 6 links. Proposals are taken shortest first, up to count.
    /// </summary>
    private void Join(int a, int b, int count, int spacing, int reach)
    {
        int other = _groups[a].Nodes.Count > _groups[b].Nodes.Count ? a : b;
        int from = other == b ? a : b;

        var candidates = new List<(long d2, int from, int to)>();
        foreach (int n in _groups[from].Nodes)
        {
            if (_dead[n]) continue;
            int to = NearestWhere(_x[n], _y[n], reach,
                m => _group[m] == other && _adj[m].Count < 6);
            if (to >= 0) candidates.Add((Dist2(n, to), n, to));
        }
        candidates.Sort();

        var used = new List<int>();
        long sp2 = (long)spacing * spacing;
        foreach (var (_, f, o) in candidates)
        {
            if (used.Count >= count) break;
            if (_adj[f].Count >= 6) continue;
            // Spreads the links: with spacing 5000, a node 3000 units from one already used is
            // skipped, because 3000² < 5000².
            if (used.Any(u => Dist2(u, f) < sp2)) continue;
            Link(f, o);
            used.Add(f);
        }
    }

    // ----- regions & themes -----

    private void RegionsAndThemes()
    {
        // For each of the 4 arms, each arm-group cell within w/2/J + 2 cells of a spine sample
        // maps to the nearest sample, measured to the cell centre. On equal distance, the earlier
        // sample keeps the cell.
        for (int a = 0; a < 4; a++)
        {
            var s = _spines[a];
            int len = L(ArmLength);
            var best = new Dictionary<int, (long d2, int k)>();
            for (int k = 0; k < len; k++)
            {
                var (x, y, w, _) = s[k];
                int reach = w / 2 / J + 2;
                int ccx = ToCell(x), ccy = ToCell(y);
                for (int dy = -reach; dy <= reach; dy++)
                for (int dx = -reach; dx <= reach; dx++)
                {
                    if (!InRaster(ccx + dx, ccy + dy)) continue;
                    int c = CellOf(ccx + dx, ccy + dy);
                    if (_groupAt[c] != _armGroup[a]) continue;
                    long ddx = (ccx + dx) * (long)J + J / 2 - x, ddy = (ccy + dy) * (long)J + J / 2 - y;
                    long d2 = ddx * ddx + ddy * ddy;
                    if (!best.TryGetValue(c, out var b) || d2 < b.d2) best[c] = (d2, k);
                }
            }
            foreach (int id in _groups[_armGroup[a]].Nodes)
            {
                if (_dead[id]) continue;
                // Nodes in cells that no sample reached keep their previous _spine value.
                if (best.TryGetValue(RasterCell(_x[id], _y[id]), out var win))
                    _spine[id] = win.k;
            }
        }

        // -1 marks a node without a region; Voronoi fills only nodes still at -1.
        _regionOf = new int[_x.Count];
        Array.Fill(_regionOf, -1);

        var bar = LiveNodes(_groups[_barGroup].Nodes);
        // Bar nodes are split by InNucleus and InBar before partitioning; each call aims at about
        // 65 nodes per region.
        Voronoi(bar.Where(InNucleus).ToList(), PlanZone.Nucleus, 65, NewRegion);
        Voronoi(bar.Where(InBar).ToList(), PlanZone.Bar, 65, NewRegion);
        for (int a = 0; a < 4; a++)
        {
            Voronoi(LiveNodes(_groups[_armGroup[a]].Nodes), PlanZone.Arm, 65, NewRegion);
            Voronoi(LiveNodes(_groups[_fringeGroup[a]].Nodes), PlanZone.Fringe, 65, NewRegion);
        }
        var fold = new List<int>();
        var folds = new List<int>();
        for (int g = 1; g < _groups.Count; g++)
        {
            var gr = _groups[g];
            var members = LiveNodes(gr.Nodes);
            if (members.Count == 0) continue;
            // Spurs and hollows with at least 26 live nodes get their own regions here, and
            // clusters at any size. The first node of each big hollow is kept as its reference
            // point.
            if (gr.Zone == PlanZone.Spur && members.Count >= 26)
                Voronoi(members, PlanZone.Spur, 65, NewRegion);
            else if (gr.Zone == PlanZone.Cluster)
                Voronoi(members, PlanZone.Cluster, 65, NewRegion);
            else if (gr.Zone == PlanZone.Hollow)
            {
                if (members.Count >= 26) { Voronoi(members, PlanZone.Hollow, 65, NewRegion); folds.Add(members[0]); }
                else fold.Add(g);
            }
        }

        // Small hollows join the nearest big hollow's region.
        foreach (int g in fold)
        {
            var members = LiveNodes(_groups[g].Nodes);
            int first = members[0];
            int nearest = -1;
            foreach (int m in folds)
                if (nearest < 0 || Dist2(first, m) < Dist2(first, nearest)) nearest = m;
            // Distance is measured between first live nodes; with no big hollow, the small hollow
            // becomes a new region.
            int region = nearest >= 0 ? _regionOf[nearest] : NewRegion(PlanZone.Hollow);
            foreach (int n in members) _regionOf[n] = region;
        }

        // Small spurs join a neighbouring region, or get one of their own.
        for (int id = 1; id < _groups.Count; id++)
        {
            if (_groups[id].Zone != PlanZone.Spur) continue;
            var members = LiveNodes(_groups[id].Nodes);
            if (members.Count == 0 || members.Count >= 26) continue;
            // Takes the region of the first neighbour, in adjacency order, that lies outside the
            // spur and already has a region.
            int region = members
                .SelectMany(n => _adj[n])
                .Where(m => _group[m] != id && _regionOf[m] >= 0)
                .Select(m => _regionOf[m])
                .DefaultIfEmpty(-1)
                .First();
            if (region < 0) region = NewRegion(PlanZone.Spur);
            foreach (int n in members) _regionOf[n] = region;
        }

        // Split oversized regions.
        for (int pass = 0; pass < 3; pass++)
        {
            // Up to 3 passes split regions above 130 nodes. E.g. 200 nodes gives (200 + 32) / 65 =
            // 3 parts of about 66 each, and 131 gives 2. The old region index is left with no
            // members.
            var members = RegionMembers();
            bool split = false;
            for (int r = 0; r < members.Length; r++)
            {
                if (members[r].Count <= 130) continue;
                int parts = Math.Max(2, (members[r].Count + 32) / 65);
                foreach (int n in members[r]) _regionOf[n] = -1;
                Voronoi(members[r], _regions[r].Zone, members[r].Count / parts, NewRegion);
                split = true;
            }
            if (!split) break;
        }

        // Merge undersized regions into a neighbour, preferring the same zone,
        // then the smallest neighbour.
        {
            var members = RegionMembers();
            // Regions below 26 nodes are handled smallest first, lower index on ties.
            var small = Enumerable.Range(0, members.Length)
                .Where(r => members[r].Count < 26)
                .OrderBy(r => members[r].Count)
                .ThenBy(r => r)
                .ToList();
            foreach (int r in small)
            {
                int size = members[r].Count;
                // Sizes come from the updated lists, so a region that has already absorbed others,
                // or been emptied, is skipped.
                if (size >= 26 || size == 0) continue;
                int into = -1;
                bool sameZone = false;
                foreach (int n in members[r])
                    foreach (int m in _adj[n])
                    {
                        int o = _regionOf[m];
                        if (o < 0 || o == r) continue;
                        bool same = _regions[o].Zone == _regions[r].Zone;
                        // Prefers a neighbour in the same zone; among equals, the smaller region,
                        // then the lower index.
                        if (into < 0 || (same && !sameZone) ||
                            (same == sameZone && (members[o].Count < members[into].Count ||
                                members[o].Count == members[into].Count && o < into)))
                        {
                            into = o;
                            sameZone = same;
                        }
                    }
                // A region with no link to another region stays as it is.
                if (into < 0) continue;
                foreach (int n in members[r]) _regionOf[n] = into;
                members[into].AddRange(members[r]);
                members[r] = new List<int>();
            }
        }
    }

    /// <summary>
    /// Partitions nodes by graph distance: picks spread-out seeds, then grows all seeds together
    /// along links inside the set. Each node joins the region that reaches it at the lowest summed
    /// cost. Nodes that already hold a region are neither changed nor crossed.
    /// </summary>
    private void Voronoi(List<int> nodes, PlanZone zone, int perRegion, Func<PlanZone, int> newRegion)
    {
        if (nodes.Count == 0) return;
        perRegion = Math.Max(1, perRegion);
        // Rounding, not division: 130 nodes against a 65-unit cell is 2 cells
        // at 65 apiece.
        int targetSites = Math.Max(1, (nodes.Count + perRegion / 2) / perRegion);

        var inPiece = new HashSet<int>(nodes);

        // Seed spacing is about sqrt(perRegion/3) cells; a perRegion of 65 gives about 4.65·J.
        long separation = Math.Max(1, PlanMath.Isqrt((long)perRegion * J * J / 3));
        // Candidates are tried in a hashed order fixed by _seed, so the choice of seeds is
        // repeatable.
        var ordered = nodes.OrderBy(n => PlanMath.Mix(_seed, (uint)n, 0x97_899F)).ToList();
        // Buckets of side separation mean each candidate is checked only against the 3×3 buckets
        // around it.
        var seedGrid = new Dictionary<(long, long), List<int>>();
        var seeds = new List<int>();
        foreach (int s in ordered)
        {
            if (seeds.Count >= targetSites) break;
            long cx = Fd(_x[s], separation), cy = Fd(_y[s], separation);
            bool crowded = false;
            for (int dy = -1; dy <= 1 && !crowded; dy++)
            for (int dx = -1; dx <= 1 && !crowded; dx++)
                if (seedGrid.TryGetValue((cx + dx, cy + dy), out var cell) &&
                    cell.Any(q => Dist2(q, s) < separation * separation))
                    crowded = true;
            if (crowded) continue;
            seeds.Add(s);
            if (!seedGrid.TryGetValue((cx, cy), out var bucket)) seedGrid[(cx, cy)] = bucket = new();
            bucket.Add(s);
        }
        if (seeds.Count == 0) seeds.Add(ordered[0]);

        // The priority is (cost, node id), so equal costs settle in a fixed order.
        var queue = new PriorityQueue<(int node, int region), (int cost, int id)>();
        var bestCost = new Dictionary<int, int>(nodes.Count);
        foreach (int s in seeds)
        {
            int region = newRegion(zone);
            bestCost[s] = 0;
            queue.Enqueue((s, region), (0, s));
        }
        Settle();

        // Nodes the seeds could not reach within the set start their own region and flood their
        // connected part.
        foreach (int node in nodes)
        {
            if (_regionOf[node] >= 0) continue;
            int region = newRegion(zone);
            bestCost[node] = 0;
            queue.Enqueue((node, region), (0, node));
            Settle();
        }

        void Settle()
        {
            while (queue.TryDequeue(out var item, out _))
            {
                var (node, region) = item;
                // Stale entries for nodes that are already assigned are dropped.
                if (_regionOf[node] >= 0) continue;
                _regionOf[node] = region;

                foreach (int next in _adj[node])
                {
                    if (_regionOf[next] >= 0 || !inPiece.Contains(next)) continue;
                    // Each step adds twice the rounded-down link length to the settled node's
                    // cost.
                    int cost = bestCost[node] + 2 * (int)PlanMath.Isqrt(Dist2(node, next));
                    if (!bestCost.TryGetValue(next, out int old) || cost < old)
                    {
                        bestCost[next] = cost;
                        queue.Enqueue((next, region), (cost, next));
                    }
                }
            }
        }

        // Floor division that rounds negative values down: Fd(-1, 5) is -1, where plain division
        // gives 0; Fd(-5, 5) stays -1.
        static long Fd(long v, long w)
        {
            long q = v / w;
            return v % w == 0 || v >= 0 ? q : q - 1;
        }
    }

    /// <summary>
    /// Returns hop counts from a node by breadth-first search, -1 where unreachable. The queue
    /// array never grows, because each node is enqueued at most once.
    /// </summary>
    private int[] Hops(int from)
    {
        var d = new int[_x.Count];
        Array.Fill(d, -1);
        var q = new int[_x.Count];
        int head = 0, tail = 0;
        d[from] = 0;
        q[tail++] = from;
        while (head < tail)
        {
            int n = q[head++];
            foreach (int m in _adj[n])
                if (d[m] < 0) { d[m] = d[n] + 1; q[tail++] = m; }
        }
        return d;
    }
}
