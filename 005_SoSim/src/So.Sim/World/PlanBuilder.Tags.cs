/*
 * Turns the region map into themed regions and per-cell themes, grades danger by distance, and
 * pins named landmarks on the plan. Tag first compacts the regions that hold cells. It then fixes
 * themes from the origin webs and assigns the rest in a sorted order through TagState. Last, it
 * rolls per-cell themes and measures each cell's distance to its region border by breadth-first
 * search. Danger depends only on its arguments, while Pins reads the builder's groups and
 * coordinates and routes each pick through PinState.
 */
using So.Catalog;

namespace So.Sim.World;

/// <summary>
/// The tag pass, the danger grade and the landmark pins: themes per region
/// and per cell, a border distance for every cell, and the named systems
/// placed on the finished plan.
/// </summary>
internal sealed partial class PlanBuilder
{
    // Drops empty regions and renumbers the rest, fixes a region to its web's
    // origin theme once that web holds half its systems, then spends the
    // remaining regions on the theme table until the plain share is met.
    // Every cell gets its own theme (rolled for fixed regions and one cell in
    // three), the neighbouring region's theme it borders, and its distance
    // from that border, capped at 3, in the low bits of its flags.
    private (PlanRegion[] Regions, PlanTheme[] Cells, byte[] Flags, PlanTheme[] Edges) Tag(
        int n, ushort[] region, PlanRing[] ring, byte[] web, int[] start, List<int> to)
    {
        var state = new TagState { owner = this };
        // Region ids in region[] must lie below _regions.Count; this tally becomes each kept
        // region's Systems.
        var count = new int[_regions.Count];
        for (var v = 0; v < n; v++)
            count[region[v]]++;

        var remap = new int[_regions.Count];
        var kept = new List<PlanRegion>();
        for (var r = 0; r < remap.Length; r++)
        {
            // Empty regions get no entry, and their remap slot is never read because no cell
            // points at them.
            if (count[r] <= 0) continue;
            remap[r] = kept.Count;
            var entry = _regions[r];
            entry.Systems = count[r];
            // PaletteKey is the top 16 bits of a seeded hash of the new index, so it repeats for
            // the same seed and kept order.
            entry.PaletteKey = (ushort)(PlanMath.Mix(_seed, 20555ul, (ulong)kept.Count) >> 48);
            kept.Add(entry);
        }
        for (var v = 0; v < n; v++)
            region[v] = (ushort)remap[region[v]];

        state.regions = kept.ToArray();
        var regionCount = state.regions.Length;
        // Three slots per region, one per web; only ring cells are counted, so web[v] must be 0, 1
        // or 2 for them.
        var webCells = new int[regionCount * 3];
        for (var v = 0; v < n; v++)
        {
            if (ring[v] != 0)
                webCells[region[v] * 3 + web[v]]++;
        }

        state.fixedTheme = new bool[regionCount];
        state.themes = new PlanTheme[regionCount];
        long fixedSystems = 0;
        for (var r = 0; r < regionCount; r++)
        {
            var best = 0;
            var most = -1;
            for (var w = 0; w < 3; w++)
            {
                // The strict comparison keeps the earliest web on ties.
                if (webCells[r * 3 + w] <= most) continue;
                most = webCells[r * 3 + w];
                best = w;
            }
            // Example: 10 systems with web counts 3, 5 and 0 gives most = 5, and 5 * 2 is not
            // below 10, so the region is fixed to OriginThemes[1].
            if (most * 2 < state.regions[r].Systems) continue;
            state.fixedTheme[r] = true;
            state.themes[r] = OriginThemes[best];
            fixedSystems += state.regions[r].Systems;
        }

        state.adjacency = new HashSet<int>[regionCount];
        for (var r = 0; r < regionCount; r++)
            state.adjacency[r] = new HashSet<int>();
        for (var v = 0; v < n; v++)
        {
            // Neighbours are stored compactly: the edges of v are to[start[v]] up to to[start[v +
            // 1]], so start holds n + 1 entries.
            for (var e = start[v]; e < start[v + 1]; e++)
            {
                if (region[to[e]] != region[v])
                    state.adjacency[region[v]].Add(region[to[e]]);
            }
        }

        var free = n - fixedSystems;
        // The plain target is a share of all n cells, not only the free ones. rest is what free
        // systems exceed it by, floored at zero.
        state.plainTarget = n * (long)PlainShare / 100L;
        state.rest = Math.Max(0L, free - state.plainTarget);
        state.nonPlainUnits = ThemeTable.Sum(t => t.Item2);
        state.assigned = new long[ThemeTable.Length];
        state.plainAssigned = 0L;

        // IsOpen and OrderKey decide which regions are picked and in what order. The order matters
        // because each pick sees the totals left by earlier ones.
        var order = Enumerable.Range(0, regionCount)
            .Where(state.IsOpen)
            .OrderBy(state.OrderKey)
            .ToList();
        foreach (var r in order)
        {
            var pick = state.PickTheme(r, true);
            if (pick >= 0)
            {
                state.themes[r] = ThemeTable[pick].Item1;
                state.assigned[pick] += state.regions[r].Systems;
            }
            else
            {
                state.themes[r] = PlanTheme.Plain;
                state.plainAssigned += state.regions[r].Systems;
            }
        }
        // This second pass converts plain regions only while plain systems exceed the target, and
        // it stops as soon as they no longer do. Regions whose non-first pick returns a negative
        // index stay plain.
        foreach (var r in order)
        {
            if (state.plainAssigned <= state.plainTarget) break;
            if (state.themes[r] != PlanTheme.Plain) continue;
            var pick = state.PickTheme(r, false);
            if (pick < 0) continue;
            state.themes[r] = ThemeTable[pick].Item1;
            state.assigned[pick] += state.regions[r].Systems;
            state.plainAssigned -= state.regions[r].Systems;
        }
        // Writes each chosen theme back into the region array that Tag returns.
        for (var r = 0; r < regionCount; r++)
        {
            var entry = state.regions[r];
            entry.Theme = state.themes[r];
            state.regions[r] = entry;
        }

        // Plain gets PlainShare units against 76 for the whole table, and each table theme shares
        // that 76 in proportion to its own units.
        state.rollWeights = new List<(PlanTheme, int)> { (PlanTheme.Plain, PlainShare * state.nonPlainUnits) };
        foreach (var entry in ThemeTable)
            state.rollWeights.Add((entry.Item1, entry.Item2 * 76));
        state.rollTotal = state.rollWeights.Sum(w => w.Item2);

        var cells = new PlanTheme[n];
        var flags = new byte[n];
        var edges = new PlanTheme[n];
        for (var v = 0; v < n; v++)
        {
            var hash = PlanMath.Mix(_seed, 20294ul, (ulong)v);
            // Roughly one cell in three is scattered.
            var scatter = hash % 3ul == 0ul;
            // The ring check comes first, so ring cells keep their web's origin theme even in
            // fixed regions, and they are never flagged as rolled.
            if (ring[v] != 0)
            {
                cells[v] = OriginThemes[web[v]];
            }
            else if (state.fixedTheme[region[v]] || scatter)
            {
                cells[v] = state.Roll(PlanMath.Mix(hash, 1ul));
                // Flag bit 4 marks a rolled cell and sits above the two low bits that later hold
                // the distance 0–3.
                flags[v] |= 4;
            }
            else
            {
                cells[v] = state.themes[region[v]];
            }
        }

        var dist = new int[n];
        Array.Fill(dist, -1);
        var queue = new int[n];
        var head = 0;
        var tail = 0;
        // Every cell with a neighbour in another region seeds the search at distance 0. It takes
        // that neighbour's region theme as its edge. The break enqueues each seed once, so the
        // queue of n never overflows.
        for (var v = 0; v < n; v++)
        {
            for (var e = start[v]; e < start[v + 1]; e++)
            {
                if (region[to[e]] == region[v]) continue;
                dist[v] = 0;
                edges[v] = state.themes[region[to[e]]];
                queue[tail++] = v;
                break;
            }
        }
        while (head < tail)
        {
            var from = queue[head++];
            // Cells at distance 3 are not expanded, so the search ends there.
            if (dist[from] >= 3) continue;
            for (var e = start[from]; e < start[from + 1]; e++)
            {
                var next = to[e];
                // The search spreads only within the same region. Each new cell inherits its
                // parent's edge theme, which is the border theme reached first.
                if (dist[next] >= 0 || region[next] != region[from]) continue;
                dist[next] = dist[from] + 1;
                edges[next] = edges[from];
                queue[tail++] = next;
            }
        }
        for (var v = 0; v < n; v++)
        {
            // Cells out of reach and cells at exactly 3 both report 3, and their edge falls back
            // to their own cell theme.
            if (dist[v] < 0 || dist[v] >= 3)
            {
                dist[v] = 3;
                edges[v] = cells[v];
            }
            flags[v] |= (byte)dist[v];
        }

        return (state.regions, cells, flags, edges);
    }

    // Distance sets the base level in three slopes; hostile powers, the hollow
    // and the harsher zones add to it.
    private static ushort Danger(int d, PlanRing ring, PlanPower power, PlanZone zone)
    {
        // Ring A returns before the clamp, so 50 is the only level below 100.
        if (ring == PlanRing.A) return 50;
        // Example for the first slope: d = 20 gives 100 + 2000 / 40 = 150, and d = 60 gives 250.
        var level = d <= 60 ? 100 + d * 100 / 40
            : d <= RingC ? RingC + (d - 60) * 100 / 95
            : 450 + (d - RingC) * 100 / RingB;
        var hostile = power is PlanPower.Pirate or PlanPower.Gang;
        var harsh = zone is PlanZone.Belt or PlanZone.Feeder;
        var extra = (hostile ? 100 : 0) + (zone == PlanZone.Hollow ? 50 : 0) + (harsh ? 150 : 0);
        // Example: d = 20 with a pirate power in a belt zone gives 150 + 100 + 150 = 400. The
        // clamp caps any total at 600.
        return (ushort)Math.Clamp(level + extra, 100, 600);
    }

    // The undertow sits on the bar group's nucleus system nearest the origin;
    // the other landmarks are placed web by web, each web keeping its own
    // taken set so no two of them share a system.
    private PlanPin[] Pins(int[] id, List<int> order, int[] band, int[] web)
    {
        var state = new PinState
        {
            owner = this,
            order = order,
            web = web,
            band = band,
            id = id,
            pins = new List<PlanPin>()
        };
        var nearest = -1;
        var nearestDist = long.MaxValue;
        foreach (var node in _groups[_barGroup].Nodes)
        {
            if (_dead[node] || _nodeZone[node] != PlanZone.Nucleus) continue;
            // The squared distance in long avoids int overflow and needs no root for comparing.
            // Skipping on >= keeps the first node on ties.
            var dist = (long)_x[node] * _x[node] + (long)_y[node] * _y[node];
            if (dist >= nearestDist) continue;
            nearestDist = dist;
            nearest = node;
        }
        // Without a live nucleus node in the bar group, there is no undertow pin.
        if (nearest >= 0)
            state.pins.Add(new PlanPin("the_undertow", (uint)state.id[nearest]));

        // The first numeric argument of each pick follows its group: 1 for this set, 2 for the
        // next, 0 for the origin one.
        var first = new HashSet<int>();
        state.AddPin("Coldstore", state.PickHub(1, first), first);
        state.AddPin("Metronome", state.PickHub(1, first), first);
        state.AddPin("Rounding Error", state.PickEdge(1, first), first);
        state.AddPin("Zipper", state.PickBand(1, 1, 1, first), first);
        state.AddPin("Splitrock", state.PickBand(1, MinVoidGap, ArmWidthInner, first), first);

        var second = new HashSet<int>();
        state.AddPin("[sour·sealed·silent]", state.PickEdge(2, second), second);
        state.AddPin("Lees", state.PickBand(2, 1, 1, second), second);
        state.AddPin("Bonfire", state.PickBand(2, MinVoidGap, ArmWidthInner, second), second);

        var origin = new HashSet<int>();
        state.AddPin("tithers_capital", state.PickBand(0, MinVoidGap, ArmWidthInner, origin), origin);
        return state.pins.ToArray();
    }

    // What the tag pass shares with its theme picks and rolls.
    private sealed partial class TagState
    {
        /// <summary>
        /// Shared across the tag pass: compacted regions, fixed flags, chosen themes, region
        /// neighbours, the plain budget, the system totals per table entry and the cell roll
        /// weights.
        /// </summary>
        public PlanBuilder owner = null!;
        public PlanRegion[] regions = [];
        public bool[] fixedTheme = [];
        public PlanTheme[] themes = [];
        public HashSet<int>[] adjacency = [];
        public long plainTarget;
        public long rest;
        public int nonPlainUnits;
        public long[] assigned = [];
        public long plainAssigned;
        public List<(PlanTheme, int)> rollWeights = [];
        public int rollTotal;
    }

    // What the landmark placement shares with its picks.
    private sealed partial class PinState
    {
        /// <summary>
        /// Carries the inputs of Pins and collects the pins in the order they are added.
        /// </summary>
        public PlanBuilder owner = null!;
        public List<int> order = [];
        public int[] web = [];
        public int[] band = [];
        public int[] id = [];
        public List<PlanPin> pins = [];
    }
}
