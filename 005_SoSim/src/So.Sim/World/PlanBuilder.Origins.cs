namespace So.Sim.World;

/// <summary>
/// The origins and the bridges: where the three origins sit on the arms, the generated cores
/// of the two that are not Sol, the bridges across the void between neighbouring arms, what
/// the parity trim may drop, and the picks the tag and pin passes share.
/// </summary>
internal sealed partial class PlanBuilder
{
    private const ulong PlanLaneSeed = 0x504C_414E_4C41_4E45;

    /// <summary>A generated core: its systems, how far they reach from the capital and how
    /// close any two may stand, in plan units.</summary>
    private const int CoreSystems = 101, CoreReach = 20_000, CoreSpacing = 1_200;

    /// <summary>Arc along an arm an origin may sit at, in thousandths of the arm.</summary>
    private const int OriginArcFrom = 450, OriginArcTo = 650;

    /// <summary>How near an origin no bridge comes: a core stamp clears less than this.</summary>
    private const long OriginClear = 40_000;

    /// <summary>Plan units between two systems of a bridge.</summary>
    private const int BridgeStep = 2 * J;

    /// <summary>
    /// Seats each origin on its own arm, the fourth arm left wild, at a seeded arc, on the
    /// arm's live system nearest that point of its spine. False when an arm has none there.
    /// </summary>
    private bool PlaceOrigins()
    {
        var arms = Enumerable.Range(0, 4).OrderBy(a => H(70, (ulong)a)).Take(3).ToArray();
        int len = L(ArmLength);
        for (int o = 0; o < 3; o++)
        {
            int arm = arms[o];
            int arc = PlanMath.Range(H(71, (ulong)o), OriginArcFrom, OriginArcTo);
            var at = _spines[arm][Math.Min(len - 1, arc * len / 1000)];
            int group = _armGroup[arm];
            int node = NearestWhere(at.X, at.Y, L(ArmWidthOuter) + 2, k => _group[k] == group && _regionOf[k] >= 0);
            if (node < 0) return false;
            _origins.Add((node, arm, arc));
        }
        return true;
    }

    /// <summary>
    /// Between each arm and the next, the shortest crossing from one arm's systems to the
    /// other's that spans a void, built as a chain of bridge systems when the lanes already
    /// there go the long way round (or not at all).
    /// </summary>
    private void Bridges()
    {
        long minSpan = L(MinVoidGap) * (long)J;
        int reach = 2 * L(ArmWidthOuter);
        for (int k = 0; k < 4; k++)
        {
            int a = _armGroup[k], b = _armGroup[(k + 1) % 4];
            BridgeTry? best = null;
            foreach (int from in _groups[a].Nodes)
            {
                if (from % 8 != 0 || _dead[from] || NearOrigin(from)) continue;
                int to = NearestWhere(_x[from], _y[from], reach, m => _group[m] == b && !NearOrigin(m));
                if (to < 0) continue;
                long span = PlanMath.Isqrt(Dist2(from, to));
                if (span < minSpan) continue;
                var t = new BridgeTry(from, to, (int)span, PlanMath.Mix(_seed, 0x4252_4944_4745UL, (ulong)from, (ulong)to));
                if (best is not { } held || t.Beats(held)) best = t;
            }
            if (best is not { } pick) continue;
            int steps = Math.Max(2, pick.Span / BridgeStep);
            int hops = Hops(pick.From)[pick.To];
            if (hops >= 0 && hops <= 3 * steps) continue;

            int region = NewRegion(PlanZone.Bridge);
            int prev = pick.From, tipA = -1, tipB = -1;
            for (int s = 1; s < steps; s++)
            {
                int x = (int)(_x[pick.From] + (long)(_x[pick.To] - _x[pick.From]) * s / steps);
                int y = (int)(_y[pick.From] + (long)(_y[pick.To] - _y[pick.From]) * s / steps);
                int node = AddNode(x, y, PlanZone.Bridge, 0, -1);
                if (_regionOf.Length <= node) Array.Resize(ref _regionOf, node + 4096);
                _regionOf[node] = region;
                GridAdd(node);
                Link(prev, node);
                if (tipA < 0) tipA = node;
                tipB = node;
                prev = node;
            }
            Link(prev, pick.To);
            _bridges.Add(new PlanBridge(k, (k + 1) % 4, steps - 1, (uint)pick.From, (uint)pick.To, (uint)tipA, (uint)tipB));
        }
    }

    private bool NearOrigin(int node)
    {
        foreach (var origin in _origins)
            if (Dist2(node, origin.Item1) < OriginClear * OriginClear) return true;
        return false;
    }

    /// <summary>
    /// A core for an origin that has no charted one: the capital at its centre, the other
    /// systems seeded over a disc no closer than the spacing, joined as the launch core's
    /// lanes are.
    /// </summary>
    private CoreStamp GeneratedCore(ulong salt)
    {
        var xs = new List<int> { 0 };
        var ys = new List<int> { 0 };
        for (int i = 1; i < CoreSystems; i++)
        {
            int px = 0, py = 0;
            for (int tries = 0; tries < 64; tries++)
            {
                ulong h = H(salt, (ulong)i, (ulong)tries);
                long r = CoreReach * PlanMath.Isqrt((long)(h & 0xFFFF) << 16) >> 16;
                uint theta = (uint)(h >> 32);
                px = (int)((r * PlanMath.Cos(theta)) >> 30);
                py = (int)((r * PlanMath.Sin(theta)) >> 30);
                bool clear = true;
                for (int j = 0; j < xs.Count && clear; j++)
                {
                    long dx = xs[j] - px, dy = ys[j] - py;
                    clear = dx * dx + dy * dy >= (long)CoreSpacing * CoreSpacing;
                }
                if (clear) break;
            }
            xs.Add(px);
            ys.Add(py);
        }
        return new CoreStamp(xs.ToArray(), ys.ToArray(), CoreLanes(xs, ys));
    }

    /// <summary>What the parity trim may take: a live system outside every core and off every
    /// bridge whose neighbours stay joined among themselves without it, so its loss cuts
    /// nothing off.</summary>
    private bool Droppable(int i)
    {
        if (_dead[i] || _coreFirst.Any(f => i >= f && i < f + CoreSystems)
            || _bridges.Any(b => b.From == i || b.To == i || b.TipA == i || b.TipB == i)) return false;
        var around = _adj[i];
        int k = around.Count;
        if (k <= 1) return true;
        if (k > 31) return false;
        uint joined = 1u, grew;
        do
        {
            grew = 0;
            for (int a = 0; a < k; a++)
            {
                if ((joined >> a & 1) == 0) continue;
                for (int b = 0; b < k; b++)
                    if ((joined >> b & 1) == 0 && _adj[around[a]].Contains(around[b])) grew |= 1u << b;
            }
            joined |= grew;
        } while (grew != 0);
        return joined == (1u << k) - 1;
    }

    private readonly partial struct BridgeTry
    {
        public BridgeTry(int from, int to, int span, ulong tie)
        {
            _from = from;
            _to = to;
            _hops = 0;
            _span = span;
            _score = span;
            _tie = tie;
        }

        public int From => _from;
        public int To => _to;
        public int Span => _span;

        /// <summary>The shorter crossing wins; the salted tie settles equal ones.</summary>
        public bool Beats(BridgeTry other) => _score < other._score || _score == other._score && _tie < other._tie;

        public bool Equals(BridgeTry other) => _from == other._from && _to == other._to && _hops == other._hops
            && _span == other._span && _score == other._score && _tie == other._tie;

        public override bool Equals(object? obj) => obj is BridgeTry other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(_from, _to, _hops, _span, _score, _tie);
    }

    private sealed partial class TagState
    {
        /// <summary>A region whose theme is not fixed by its origin.</summary>
        public bool IsOpen(int r) => !fixedTheme[r];

        /// <summary>The seeded order open regions take their themes in.</summary>
        public ulong OrderKey(int r) => PlanMath.Mix(owner._seed, 20556ul, (ulong)r);

        /// <summary>
        /// The table theme a region takes: one its zone allows, with room left in its share of
        /// the non-plain systems, the one furthest below its share first. Strict also keeps a
        /// region off a theme a neighbouring region already has. -1 leaves the region plain.
        /// </summary>
        public int PickTheme(int r, bool strict)
        {
            var zone = regions[r].Zone;
            long size = regions[r].Systems;
            int pick = -1;
            long room = long.MinValue;
            for (int t = 0; t < ThemeTable.Length; t++)
            {
                var (theme, weight, zones) = ThemeTable[t];
                if (zones.Length > 0 && Array.IndexOf(zones, zone) < 0) continue;
                long share = rest * weight / Math.Max(1, nonPlainUnits);
                long left = share - assigned[t];
                if (strict ? left < size : left <= 0) continue;
                if (strict && adjacency[r].Any(o => themes[o] == theme)) continue;
                if (left > room) { room = left; pick = t; }
            }
            return pick;
        }

        /// <summary>A theme rolled off the weights by a hash.</summary>
        public PlanTheme Roll(ulong hash)
        {
            long at = (long)(hash % (ulong)Math.Max(1, rollTotal));
            foreach (var (theme, weight) in rollWeights)
            {
                if (at < weight) return theme;
                at -= weight;
            }
            return PlanTheme.Plain;
        }
    }

    private sealed partial class PinState
    {
        /// <summary>Pins a landmark on a system, which its web's set then holds; a missing pick
        /// (-1) pins nothing.</summary>
        public void AddPin(string name, int node, HashSet<int> taken)
        {
            if (node < 0) return;
            pins.Add(new PlanPin(name, (uint)id[node]));
            taken.Add(node);
        }

        /// <summary>The web's core system with the most lanes, its capital aside.</summary>
        public int PickHub(int w, HashSet<int> taken)
        {
            int pick = -1;
            foreach (int node in order)
            {
                if (!InCore(node, w, taken)) continue;
                if (pick < 0 || owner._adj[node].Count > owner._adj[pick].Count) pick = node;
            }
            return pick;
        }

        /// <summary>The web's core system farthest from its capital with a lane out of the core.</summary>
        public int PickEdge(int w, HashSet<int> taken)
        {
            int pick = -1;
            long far = -1;
            int capital = owner._coreFirst[w];
            foreach (int node in order)
            {
                if (!InCore(node, w, taken) || !owner._adj[node].Any(m => band[m] > 0)) continue;
                long d = owner.Dist2(node, capital);
                if (d > far) { far = d; pick = node; }
            }
            return pick;
        }

        /// <summary>A web's system in bands lo..hi, picked by its seeded key.</summary>
        public int PickBand(int w, int lo, int hi, HashSet<int> taken)
        {
            int pick = -1;
            ulong best = ulong.MaxValue;
            foreach (int node in order)
            {
                if (web[node] != w || band[node] < lo || band[node] > hi || taken.Contains(node) || owner._dead[node]) continue;
                ulong key = PlanMath.Mix(owner._seed, 0x50_494E, (ulong)node);
                if (key < best) { best = key; pick = node; }
            }
            return pick;
        }

        private bool InCore(int node, int w, HashSet<int> taken) =>
            web[node] == w && band[node] == 0 && node != owner._coreFirst[w] && !taken.Contains(node) && !owner._dead[node];
    }
}
