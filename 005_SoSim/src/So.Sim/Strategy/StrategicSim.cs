using System.Buffers;
using So.Catalog;
using So.Sim.History;
using So.Sim.Traffic;

namespace So.Sim.Strategy;

/// <summary>
/// The background world: every polity's expansion, diplomacy and wars over border systems, advanced
/// one tick at a time from a single seeded state.
/// </summary>
public sealed partial class StrategicSim : ITrafficPurse
{
    private int _claimable;
    private int _censusCivs;

    /// <summary>
    /// Reach falls off with distance from the capital at this rate: a steep band around home that thins
    /// out into a frontier.
    /// </summary>
    public const double ReachLoss = 0.1;

    public const int ColonyVoyageTicks = 2;
    public const int AwakeningQuotaDays = 7;
    public const int ReservedUntouchedEvery = 4;
    public const int QuotaMonthDays = 30;
    public const int SpacefarersPerMonth = 3;
    public const int PowersPerMonth = 1;
    public const int SettledForPower = 12;
    public const double InsightPerDay = 0.0016666666666666668;
    public const double InsightContact = 5;
    public const double InsightRelic = 2;
    public const int HeadlineGapTicks = 36;
    public const double WearPerWar = 0.001;
    public const double WearRecovery = 0.0005;
    public const double StrainNoWar = 0.25;
    public const double PopPerWorks = 0.25;
    public const double LaneValuePerDay = 1500;
    public const double HabitatPop = 0.4;
    public const int PirateCapitalWorks = 3;
    private int _needCivs;
    public const double WarMargin = 1;
    public const double ArmMargin = 0.85;
    private int _stampNow;
    private SortedSet<int>? _raiderDens;
    private Dictionary<int, double>? _denPull;
    public const int AttackWarningTicks = 36;
    public const string TruceReason = "truce";

    private readonly Dictionary<long, Relation> _relations = new();
    private readonly HashSet<long> _wars = new();

    public StrategicSim(StrategicMap map, StrategicState state, StrategicConfig? config = null)
    {
        if (state.Systems.Length != map.Count)
            throw new ArgumentException("State and map differ in system count.");
        // Only the current state version is accepted. Older saves are rejected rather than
        // converted.
        if (state.Version != StrategicState.CurrentVersion)
            throw new InvalidDataException($"Strategic state version {state.Version} is not 10.");
        Map = map;
        State = state;
        Config = config ?? new();

        // Protected capitals are written into the map before claimable cells are counted, so they
        // never count as claimable.
        foreach (Civ? c in state.Civs)
            if (c.ProtectedCapital && c.Capital is >= 0 and var k && k < map.Count)
                map.Protected[k] = true;
        foreach (Relation edge in state.Relations)
            _relations[Key(edge.A, edge.B)] = edge;
        foreach (War war in state.Wars)
            _wars.Add(Key(war.A, war.B));
        LoadMind();

        for (int i = 0; i < map.Count; i++)
            if (!map.Protected[i])
                _claimable++;
    }

    public StrategicMap Map { get; }
    public StrategicState State { get; }
    public StrategicConfig Config { get; }
    public long Tick => State.Tick;

    /// <summary>Every polity in order of founding.</summary>
    public IReadOnlyList<Civ> Civs => State.Civs;

    /// <summary>
    /// Integer division of a day's 1440 minutes. A ten-minute tick gives 144 ticks per day.
    /// </summary>
    public long TicksPerDay => 1440 / Config.TickMinutes;
    public HistoryRecord? History { get; set; }

    /// <summary>
    /// Found a polity without garrison or pops: a capital cell and a kind, nothing else.
    /// </summary>
    public Civ AddCiv(string name, string species, CivKind kind, string style, uint colourA, uint colourB, int capital)
    {
        Civ civ = new()
        {
            Id = State.Civs.Count,
            Name = name,
            Species = species,
            Kind = kind,
            Style = style,
            ColourA = colourA,
            ColourB = colourB,
            Capital = capital,
            Founded = State.Tick,
            Protected = kind == CivKind.Major,
        };
        State.Civs.Add(civ);
        return civ;
    }

    /// <summary>
    /// Hand a cell from one owner to another, keeping both system counts and resetting the cell's
    /// prosperity to the map's richness.
    /// </summary>
    public void Grant(int system, int civ)
    {
        SystemCell cell = State.Systems[system];
        if (cell.Owner >= 0)
            State.Civs[cell.Owner].Systems--;
        cell.Owner = civ;
        cell.Prosperity = Map.Richness[system];
        State.Civs[civ].Systems++;
    }

    /// <summary>
    /// Derive the population, military and tech the first economy pass works from. Runs once, after founding.
    /// </summary>
    public void Settle()
    {
        _claimable = Map.Protected.Count(p => !p);
        Census();
        foreach (Civ c in State.Civs)
        {
            double civSize = Weighted(c);
            // A civ of weighted size 4 starts with population 7 and military 5.
            c.Population = 1 + 1.5 * civSize;
            c.Military = 1 + civSize;
            c.Tech = c.Kind == CivKind.Major ? 3 : c.Kind == CivKind.Pirate ? 1.5 : 1;
            // A civ with no systems that is not protected starts as an enclave.
            c.Enclave = c.Systems == 0 && !c.Protected;
        }
        FillEconomy();
    }

    /// <summary>The galaxy at epoch: nobody owns a cell, every cell at half its richness.</summary>
    public static StrategicState Empty(StrategicMap map, ulong seed)
    {
        StrategicState state = new() { Seed = seed, Systems = new SystemCell[map.Count] };
        for (int i = 0; i < map.Count; i++)
            state.Systems[i] = new() { Prosperity = map.Richness[i] * 0.5 };
        return state;
    }

    /// <summary>The seeded galaxy: an optional protected core around system 0, then independent starts.</summary>
    public static StrategicSim Seeded(StrategicMap map, ulong seed, int civs, int protectedCore = 0,
        StrategicConfig? config = null)
    {
        StrategicSim sim = new(map, Empty(map, seed), config);
        SplitMix rng = new(SplitMix.Mix(seed, 0x5EEDu, 0));
        int first = 0;
        if (protectedCore > 0)
        {
            // The Sol core: a connected ball from home, every cell held and uncontestable.
            Civ home = sim.AddCiv("Sol", "human", CivKind.Major, "sol", 0x4A90E2, 0xF0F0F0, 0);
            Queue<int> frontier = new(new[] { 0 });
            // The core stops at the requested size, or earlier if the reachable cells run out.
            while (frontier.Count > 0 && home.Systems < protectedCore)
            {
                int system = frontier.Dequeue();
                // A cell can be queued more than once through several neighbours. The ownership
                // test keeps it from being granted twice.
                if (sim.State.Systems[system].Owner >= 0) continue;
                sim.Grant(system, home.Id);
                map.Protected[system] = true;
                foreach (int n in map.Neighbours[system])
                    frontier.Enqueue(n);
            }
            // Protection changed above, so the claimable count is recomputed. Sol takes the first
            // civ slot.
            sim._claimable = map.Protected.Count(p => !p);
            first = 1;
        }
        for (int i = first; i < civs; i++)
        {
            int start;
            int guard = 0;
            // Up to 100 draws look for an unowned start. If they all fail, founding stops, and
            // fewer civs than asked for exist.
            do { start = (int)(rng.Next() % (ulong)map.Count); } while (sim.State.Systems[start].Owner >= 0 && ++guard < 100);
            if (sim.State.Systems[start].Owner >= 0)
                break;
            // Indices 4, 13, 22 and so on found pirates.
            CivKind kind = i % 9 == 4 ? CivKind.Pirate : CivKind.Minor;
            string name = CivNames.Word(ref rng);
            Civ civ = sim.AddCiv(name, $"{name.ToLowerInvariant()}i", kind,
                StyleCycle[i % StyleCycle.Length],
                CivNames.Colour((int)(rng.Next() % 360), 220),
                CivNames.Colour((int)(rng.Next() % 360), 120), start);
            sim.Grant(start, civ.Id);
            // Only neighbours still unowned join the new civ, so earlier civs keep their cells.
            foreach (int n in map.Neighbours[start])
                if (sim.State.Systems[n].Owner < 0)
                    sim.Grant(n, civ.Id);
        }
        sim.Settle();
        CivIdentity.Fill(sim, null);
        return sim;
    }

    /// <summary>Wall time in, whole ticks out, passed-time capped so a sleeping machine does not grind.</summary>
    public int Advance(long elapsedMs)
    {
        if (elapsedMs < 0)
            elapsedMs = 0;
        long period = Config.TickMinutes * 60_000L;
        // Time shorter than a tick carries over. With a one-minute tick the period is 60 000 ms,
        // so 150 000 ms gives two ticks and carries 30 000.
        long delta = State.CarryMs + elapsedMs;
        long ticks = delta / period;
        State.CarryMs = delta % period;
        int ran = (int)Math.Min(ticks, Config.MaxCatchUpTicks);
        // Past the catch-up cap, the backlog and its remainder are both dropped rather than
        // replayed on later calls.
        if (ticks > ran)
            State.CarryMs = 0;
        for (int i = 0; i < ran; i++)
            Step();
        return ran;
    }

    public void Step()
    {
        State.Tick++;
        // Each tick's generator is derived from the seed and the tick alone. A tick's draws do not
        // depend on how many earlier ticks consumed, which keeps replays from a saved state
        // identical.
        SplitMix rng = new(SplitMix.Mix(State.Seed, (ulong)State.Tick, 0x57A7E6u));
        // The stopwatch is read only when timing is on. Lap writes slots 0 to 8, so PhaseMs needs
        // at least nine entries.
        long mark = PhaseMs is null ? 0 : System.Diagnostics.Stopwatch.GetTimestamp();
        // Census runs first so system counts, borders, contacts and candidates match the grid
        // before any phase reads them.
        Census();
        Lap(0, ref mark);
        Influence();
        Lap(1, ref mark);
        Economy();
        Lap(2, ref mark);
        NoteOrdering();
        Diplomacy(ref rng);
        Lap(3, ref mark);
        Orders();
        Lap(4, ref mark);
        MakerDays();
        Wars(ref rng);
        PlayerSides();
        Lap(5, ref mark);
        Fronts(ref rng);
        Lap(6, ref mark);
        Rebels(ref rng);
        Emergence(ref rng);
        Colonize(ref rng);
        Lap(7, ref mark);
        Explorers();
        PruneThreats();
        Milestones();
        Celebrities();
        Peoples();
        Stages();
        Lap(8, ref mark);
    }

    /// <summary>
    /// Null, or one slot per tick phase: milliseconds spent in each. Accumulates, so reading it and
    /// clearing it is the caller's affair; a null costs a pointer test.
    /// </summary>
    public double[]? PhaseMs { get; set; }

    private void Lap(int phase, ref long t)
    {
        double[]? v = PhaseMs;
        if (v is null) return;
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        v[phase] += System.Diagnostics.Stopwatch.GetElapsedTime(t, now).TotalMilliseconds;
        // Moving the mark forward makes the next slot measure only its own phase.
        t = now;
    }

    private SystemCell? Cell(int system) => system < 0 || system >= State.Systems.Length ? null : State.Systems[system];

    /// <summary>Trade credits delivered to this system.</summary>
    public void ReportTrade(int system, double credits)
    {
        // Cell returns null for out-of-range systems, so reports about unknown systems are dropped
        // silently. Negative trade or aid counts as zero.
        if (Cell(system) is SystemCell c) c.TradeIn += Math.Max(0, credits);
    }

    /// <summary>
    /// A ship of <paramref name="victimCiv"/>'s was robbed here: disruption at the system, and the
    /// victim thinks worse of the player's origin.
    /// </summary>
    public void ReportPiracy(int system, int victimCiv)
    {
        SystemCell? c = Cell(system);
        if (c is null) return;
        c.PiracyIn += 1;
        if (victimCiv >= 0 && victimCiv < State.Civs.Count && victimCiv != Config.PlayerOriginCiv)
            Nudge(Config.PlayerOriginCiv, victimCiv, -0.2);
    }

    /// <summary><paramref name="amount"/> deliveries of donated goods to this system.</summary>
    public void ReportAid(int system, double amount = 1)
    {
        if (Cell(system) is SystemCell c) c.AidIn += Math.Max(0, amount);
    }

    /// <summary>A player army progressed against the enemy in this system.</summary>
    public void ReportFrontPush(int system, double amount)
    {
        // The push is not clamped and may be negative. Influence limits its effect to 0.1 of
        // control either way per tick.
        if (Cell(system) is SystemCell c) c.PushIn += amount;
    }

    /// <summary>A real warship of this civ went down: its strategic fleet loses one.</summary>
    public void ReportWarshipLost(int civ)
    {
        if (civ < 0 || civ >= State.Civs.Count || State.Civs[civ] is not { Fleet: double[] f } lost) return;
        // The first fleet slot never goes below zero. Military is then brought in line with the
        // fleet.
        f[0] = Math.Max(0, f[0] - 1);
        SyncMilitary(lost);
    }

    /// <summary>
    /// The player's fleet took this system: unrest rises, the former owner loses stability and thinks
    /// worse of the player's origin.
    /// </summary>
    public void ReportCapture(int system, int fromCiv, bool playerControls)
    {
        SystemCell? c = Cell(system);
        if (c is null) return;
        c.PlayerHeld = playerControls;
        // Unrest is capped at 1 and stability floored at 0, so repeated captures saturate.
        c.Unrest = Math.Min(1, c.Unrest + 0.1);
        if (fromCiv >= 0 && fromCiv < State.Civs.Count)
        {
            Civ lost = State.Civs[fromCiv];
            lost.Stability = Math.Max(0, lost.Stability - 0.02);
            if (fromCiv != Config.PlayerOriginCiv)
                Nudge(Config.PlayerOriginCiv, fromCiv, -1);
        }
    }

    /// <summary>The fleet that held this system left; the front fights for it again.</summary>
    public void ReleasePlayerHold(int system)
    {
        if (Cell(system) is SystemCell c) c.PlayerHeld = false;
    }

    // ---- influence: the second scale, where play leaves a mark on the world -------------------------------

    private void Influence()
    {
        for (int i = 0; i < State.Systems.Length; i++)
        {
            SystemCell c = State.Systems[i];
            if (c.TradeIn == 0 && c.PiracyIn == 0 && c.AidIn == 0 && c.PushIn == 0)
                continue;
            // Trade and aid feed prosperity and quiet the system a little; piracy stirs unrest.
            c.Prosperity = Math.Min(1, c.Prosperity + Math.Min(0.02, c.TradeIn * 1e-6) + Math.Min(0.01, c.AidIn * 0.002));
            // Each input's effect is capped per tick. For example, 20 000 credits of trade give
            // the full 0.02 prosperity and 0.01 calm, five aid deliveries give 0.01 prosperity and
            // 0.05 calm, and five robberies add 0.05 unrest.
            c.Unrest = Math.Clamp(c.Unrest - Math.Min(0.01, c.TradeIn * 5e-7) - Math.Min(0.05, c.AidIn * 0.01)
                + Math.Min(0.05, c.PiracyIn * 0.01), 0, 1);
            // Aid earns the player's origin goodwill with the owner.
            if (c.AidIn > 0 && c.Owner >= 0 && c.Owner != Config.PlayerOriginCiv)
                Nudge(Config.PlayerOriginCiv, c.Owner, Math.Min(0.5, c.AidIn * 0.05));
            // Armed pushes move the contest for a system under attack.
            if (c.PushIn != 0 && c.Attacker >= 0)
                c.Control = Math.Clamp(c.Control + Math.Clamp(c.PushIn * 0.01, -0.1, 0.1), 0, 1);
            // These inputs are per-tick accumulators. Clearing them here means each report counts
            // exactly once.
            c.TradeIn = c.PiracyIn = c.AidIn = c.PushIn = 0;
        }
    }

    /// <summary>
    /// Symmetric by key order so the relation map is stable: the same pair always finds the same cell
    /// whichever end the caller named first. The lower index sits in the high half.
    /// </summary>
    private static long Key(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

    private double Baseline(int a, int b)
    {
        // The anchor a relation relaxes toward: pirate allies hold at forty, anyone facing a pirate
        // at minus fifty, everyone else at neutral.
        if (PirateAllies(State.Civs[a], State.Civs[b]))
            return 40;
        return State.Civs[a].Kind == CivKind.Pirate || State.Civs[b].Kind == CivKind.Pirate ? -50 : 0;
    }

    private Relation Rel(int a, int b)
    {
        long key = Key(a, b);
        if (!_relations.TryGetValue(key, out Relation? r))
        {
            r = new Relation { A = Math.Min(a, b), B = Math.Max(a, b), Value = Baseline(a, b), Tick = State.Tick };
            _relations[key] = r;
            // The new edge is also stored in the state, so it persists. The constructor rebuilds
            // the index from that list.
            State.Relations.Add(r);
            return r;
        }
        if (r.Tick != State.Tick)
        {
            // Drift is 0.002 per elapsed tick toward the baseline and stops there. A value of 10
            // with a baseline of 0, untouched for 1000 ticks, reads 8.
            double drift = 0.002 * (State.Tick - r.Tick);
            double target = Baseline(a, b);
            r.Value = r.Value > target ? Math.Max(target, r.Value - drift) : Math.Min(target, r.Value + drift);
            // Stamping the tick means the elapsed span is applied once. A second read in the same
            // tick adds no drift.
            r.Tick = State.Tick;
        }
        return r;
    }

    /// <summary>Relation of one civ toward another, drift applied on read.</summary>
    public double RelationOf(int a, int b)
    {
        // A civ is fully friendly with itself and is never at war with itself.
        if (a == b) return 100;
        double target = Baseline(a, b);
        // Read without creating: an absent edge is exactly its baseline, forever.
        if (!_relations.TryGetValue(Key(a, b), out Relation? r)) return target;
        double drift = 0.002 * (State.Tick - r.Tick);
        // Toward the baseline from whichever side it is on, and stop there.
        return r.Value > target ? Math.Max(target, r.Value - drift) : Math.Min(target, r.Value + drift);
    }

    public void SetRelation(int a, int b, double value) =>
        Rel(a, b).Value = Math.Clamp(value, -100, 100);

    private void Nudge(int a, int b, double by)
    {
        // Self, negative or out-of-range pairs are ignored rather than thrown on.
        if (a == b || a < 0 || b < 0 || a >= State.Civs.Count || b >= State.Civs.Count) return;
        Relation r = Rel(a, b);
        r.Value = Math.Clamp(r.Value + by, -100, 100);
    }

    public bool AtWar(int a, int b) => a != b && _wars.Contains(Key(a, b));

    public Stance StanceOf(int a, int b)
    {
        if (a == b) return Stance.Allied;
        if (AtWar(a, b)) return Stance.War;
        double v = RelationOf(a, b);
        // The bands are: 60 and up allied, 20 and up friendly, above -20 neutral, above -50 tense,
        // and anything lower cold war.
        return v >= 60 ? Stance.Allied : v >= 20 ? Stance.Friendly : v > -20 ? Stance.Neutral : v > -50 ? Stance.Tense : Stance.ColdWar;
    }

    private int WarsOf(int c)
    {
        int n = 0;
        foreach (War w in State.Wars)
            if (w.A == c || w.B == c)
                n++;
        return n;
    }

    private double Weight(int system) => Map.Protected[system] ? Config.ProtectedWeight : 1;

    /// <summary>Size of a civ with its protected systems counted at their own weight.</summary>
    private double Weighted(Civ c) => c.Systems - c.ProtectedSystems + c.ProtectedSystems * Config.ProtectedWeight;

    /// <summary>A civ's supply, 1 when unstrained and shrinking as strain grows.</summary>
    public double Supply(Civ c) => 1 / (1 + 2 * c.Strain);

    /// <summary>Share of the claimable world a civ holds.</summary>
    public double Share(Civ c) =>
        _claimable == 0 ? 0 : (double)(c.Systems - c.ProtectedSystems) / _claimable;

    private int[] _fronts = [];
    private int[] _candidate = [];
    private double[] _income = [];
    private double[] _popCap = [];
    private double[] _unrestSum = [];
    /// <summary>
    /// Shared border cells per pair of civs, keyed by <see cref="Key"/>.
    /// </summary>
    private readonly SortedDictionary<long, int> _contacts = new();
    private int[] _dist = [];
    private int[] _queue = [];
    private int[] _seat = [];
    private int[] _maxDist = [];
    private int[] _bestBuild = [];
    private int[] _poorest = [];
    private int[] _farPort = [];
    private int[] _yards = [];
    private int[] _ports = [];
    private int[] _worked = [];
    private double[] _prod = [];
    private double[] _need = [];
    private double[] _alloyCap = [];
    private double[] _worksSum = [];
    private double[] _wages = [];
    private double[] _bestScore = [];
    private double[] _poorMargin = [];
    private double[] _mintDay = [];
    private double[] _upkeepDay = [];
    private double[] _habitat = [];
    private readonly Dictionary<int, (int, CivEconomy.Fit)> _fits = new();

    public double MintDial { get; private set; } = 1;

    private readonly Dictionary<long, Threat> _threatIdx = new();
    private readonly Dictionary<long, Pact> _pactIdx = new();
    private readonly Dictionary<long, int> _haul = new();
    private List<int>[] _border = [];
    private double[] _threatIn = [];
    private double[] _plan = [];
    private int[] _stamp = [];
    private int[] _bfs = [];
    private int[] _depth = [];
    private double _threatFactor = -1;
    private readonly HashSet<int> _noticed = new();
    private readonly HashSet<(int, int)> _ordering = new();
    private int[] _peopleOf = [];
    private int[] _peopleHeld = [];
    private bool[] _hasPower = [];

    public IReadOnlyList<PlayerHolding> PlayerHoldings { get; set; } = Array.Empty<PlayerHolding>();

    private int[] _playerDist = [];

    /// <summary>
    /// Recount systems, border cells, contacts and each civ's best settlement candidate from the grid.
    /// </summary>
    private void Census()
    {
        int n = State.Civs.Count;
        if (_fronts.Length < n)
        {
            // Growing to twice the civ count, and at least 16, keeps founding from reallocating
            // every tick. Existing border lists are carried over rather than rebuilt.
            int cap = Math.Max(16, n * 2);
            _fronts = new int[cap];
            _candidate = new int[cap];
            _income = new double[cap];
            _popCap = new double[cap];
            _unrestSum = new double[cap];
        }
        foreach (Civ c in State.Civs)
            c.Systems = c.ProtectedSystems = 0;
        for (int i = 0; i < n; i++)
            _candidate[i] = -1;
        if (_border.Length < n)
        {
            List<int>[] grown = new List<int>[Math.Max(16, n * 2)];
            for (int i = 0; i < grown.Length; i++)
                grown[i] = i < _border.Length ? _border[i] : [];
            _border = grown;
        }
        for (int c = 0; c < n; c++)
            _border[c].Clear();
        // Civs founded later in this tick have ids at or past this count and no slot in the
        // per-civ arrays, so every per-civ loop until the next Census skips them.
        _censusCivs = n;
        _contacts.Clear();
        SystemCell[] systems = State.Systems;
        for (int i = 0; i < systems.Length; i++)
        {
            int owner = systems[i].Owner;
            if (owner < 0)
                continue;
            Civ holder = State.Civs[owner];
            holder.Systems++;
            if (Map.Protected[i])
                holder.ProtectedSystems++;
            bool bordered = false;
            foreach (int n2 in Map.Neighbours[i])
            {
                int other = systems[n2].Owner;
                if (other >= 0)
                {
                    // The n2 > i test counts each cell-to-cell edge once, from its lower end, so a
                    // pair's contact number is the count of shared borders rather than double
                    // that.
                    if (other != owner && n2 > i)
                        _contacts[Key(owner, other)] = _contacts.GetValueOrDefault(Key(owner, other)) + 1;
                    if (other != owner && !bordered)
                    {
                        bordered = true;
                        // A cell joins its owner's border list once, however many foreign
                        // neighbours it has.
                        _border[owner].Add(i);
                    }
                }
                else if (!Map.Protected[n2] && !systems[n2].PlayerHeld)
                {
                    int cur = _candidate[owner];
                    // The best free neighbour by settlement value, ties to the lower index.
                    if (cur < 0) _candidate[owner] = n2;
                    else
                    {
                        double v = SettleValue(holder, n2), cv = SettleValue(holder, cur);
                        if (v > cv || (v == cv && n2 < cur))
                            _candidate[owner] = n2;
                    }
                }
            }
        }
    }

    // ---- diplomacy -----------------------------------------------------------------------------------------

    private void Diplomacy(ref SplitMix rng)
    {
        Hauls();
        foreach (var (key, contact) in _contacts)
        {
            // Undoes Key: the high half is always the lower id, so a < b here.
            int a = (int)(key >> 32), b = (int)(key & 0xFFFFFFFF);
            Civ ca = State.Civs[a], cb = State.Civs[b];
            Relation r = Rel(a, b);
            // Long borders count at most six cells, so a sprawling shared frontier cannot dominate
            // the drift.
            int weight = Math.Min(contact, 6);
            bool pirate = ca.Kind == CivKind.Pirate || cb.Kind == CivKind.Pirate;
            bool war = AtWar(a, b);
            double delta = 0;
            if (!war && !pirate)
            {
                TradePair(ca, cb, weight);
                delta += (r.Value > -30 ? 0.008 : 0.003) * weight;
            }
            if (PirateAllies(ca, cb))
                delta += 0.004 * weight;
            else
            {
                delta -= 0.006 * weight * (0.3 + (ca.Expansion + cb.Expansion) / 2);
                if (pirate)
                    delta -= 0.005 * weight;
            }
            if (Config.ThreatMemory)
                delta -= WearPerWar * (ThreatOf(a, b) + ThreatOf(b, a));
            Pact? pact = PactOf(a, b);
            if (pact is not null)
                delta += pact.Kind == PactKind.Defensive ? 0.01 : 0.004;
            // At war, the peace-time terms above are discarded: relations creep up by 0.005 plus
            // up to 0.01 more as the wearier side tires.
            if (war)
                delta = 0.005 + 0.01 * Math.Max(ca.WarWeariness, cb.WarWeariness);
            // Noise of up to plus or minus 0.03 per tick.
            delta += (rng.NextDouble() - 0.5) * 0.06;
            // A rare border incident between neighbours at peace.
            if (!war && rng.NextDouble() < WearRecovery * weight && !PirateAllies(ca, cb))
                delta -= 5;
            r.Value = Math.Clamp(r.Value + delta, -100, 100);
        }
        foreach (Civ c in State.Civs)
            if (c.Id < _censusCivs && Turn(c))
                ConsiderPacts(c);
    }

    // ---- wars and the front --------------------------------------------------------------------------------

    private void Wars(ref SplitMix rng)
    {
        // Wars are settled before new ones are considered, so a civ leaving a war can be weighed
        // for the next one in the same tick.
        Peace();
        foreach (Civ c in State.Civs)
            if (c.Id < _censusCivs && Turn(c))
                ConsiderWar(c);
        foreach (Civ c in State.Civs)
            if (c.Id < _censusCivs && c.Kind == CivKind.Pirate && Turn(c))
                Raid(c);
        // Pirate polities found raider dens only while the player holds systems.
        if (PlayerHoldings.Count > 0)
            foreach (Civ c in State.Civs)
                if (c.Id < _censusCivs && c.Kind == CivKind.Pirate && Turn(c))
                    FoundRaiderDen(c);
    }

    private void EndWar(int index)
    {
        War w = State.Wars[index];
        State.Wars.RemoveAt(index);
        _wars.Remove(Key(w.A, w.B));
        Relation r = Rel(w.A, w.B);
        // The relation is lifted to at least -25 and left there if already higher. A truce then
        // runs for the configured ticks.
        r.Value = Math.Max(r.Value, -25); // white peace, not warmth
        r.TruceUntil = State.Tick + Config.TruceTicks;
        // Only sieges between these two sides are abandoned. Attacks by either side on third
        // parties continue.
        foreach (SystemCell c in State.Systems)
            if (c.Attacker >= 0 && ((c.Attacker == w.A && c.Owner == w.B) || (c.Attacker == w.B && c.Owner == w.A)))
            {
                c.Attacker = -1;
                c.Control = 0;
            }
    }

    private void Fronts(ref SplitMix rng)
    {
        int n = State.Civs.Count;
        for (int c = 0; c < n; c++)
            _fronts[c] = 0;
        SystemCell[] systems = State.Systems;
        foreach (SystemCell c in systems)
        {
            c.Front = false;
            c.Blockaded = false;
        }
        // With no wars anywhere, every siege is cleared and the front pass stops.
        if (State.Wars.Count == 0)
        {
            foreach (SystemCell c in systems)
            {
                c.Attacker = -1;
                c.Control = 0;
            }
            return;
        }
        // A front is an owned cell that touches a cell of an enemy its owner is at war with.
        for (int i = 0; i < systems.Length; i++)
        {
            int owner = systems[i].Owner;
            if (owner < 0)
                continue;
            foreach (int nb in Map.Neighbours[i])
            {
                int other = systems[nb].Owner;
                if (other >= 0 && other != owner && AtWar(owner, other))
                {
                    systems[i].Front = true;
                    _fronts[owner]++;
                    break;
                }
            }
        }
        // Front flags and front counts are fixed by the pass above. A capture later in this loop
        // does not change the strength or front status of cells visited after it this tick.
        for (int i = 0; i < systems.Length; i++)
        {
            SystemCell cell = systems[i];
            if (!cell.Front)
            {
                cell.Attacker = -1;
                cell.Control = 0;
                continue;
            }
            Civ defender = State.Civs[cell.Owner];
            // The strongest enemy neighbour is the attacker; a new attacker starts from nothing.
            int attacker = -1;
            double attack = 0;
            foreach (int nb in Map.Neighbours[i])
            {
                int other = systems[nb].Owner;
                if (other >= 0 && other != cell.Owner && AtWar(cell.Owner, other))
                {
                    double s = Strength(State.Civs[other], nb);
                    if (attacker < 0 || s > attack)
                    {
                        attacker = other;
                        attack = s;
                    }
                }
            }
            // A change of attacker throws away progress made by the previous one.
            if (attacker != cell.Attacker)
            {
                cell.Attacker = attacker;
                cell.Control = 0;
            }
            double defence = Strength(defender, i) * (i == defender.Capital ? 1.5 : 1);
            // Protected and player-held cells keep an attacker but never lose control, and are
            // never marked blockaded.
            if (Map.Protected[i] || cell.PlayerHeld)
            {
                cell.Control = 0;
                continue;
            }
            // Edge lies between -1 and 1. The tiny term keeps it finite when both sides field
            // nothing. With attack 3 and defence 1 the edge is 0.5, adding 0.03 per tick before
            // noise of up to plus or minus 0.02.
            double edge = (attack - defence) / (attack + defence + 1e-9);
            // The cell counts as blockaded when the attacker deploys more than one and a half
            // times the defence.
            cell.Blockaded = attack > 1.5 * defence;
            if (!Contested(i, attacker, cell.Owner))
            {
                cell.Control = 0;
                continue;
            }
            cell.Control = Math.Clamp(cell.Control + 0.06 * edge + (rng.NextDouble() - 0.5) * 0.04, 0, 1);
            if (cell.Control < 1)
                continue;
            // Full control: the system changes hands.
            int loser = cell.Owner;
            Transfer(i, attacker);
            Grabbed(attacker, i, 1, loser);
            cell.Unrest = Math.Min(1, cell.Unrest + 0.25);
            cell.Prosperity *= 0.7;
            cell.Works = Math.Max(0, cell.Works - 1);
            cell.Attacker = -1;
            cell.Control = 0;
            cell.Front = false;
            foreach (War w in State.Wars)
                if (w.A == attacker && w.B == loser)
                {
                    // Score counts A's gains up and B's gains down. The first system taken in a
                    // reporting round names the headline.
                    w.Score++;
                    if (w.TakenA++ == 0)
                        w.FirstA = i;
                }
                else if (w.B == attacker && w.A == loser)
                {
                    w.Score--;
                    if (w.TakenB++ == 0)
                        w.FirstB = i;
                }
        }
        foreach (Civ c in State.Civs)
            if (_fronts[c.Id] > 0)
                LoseWarships(c, Math.Min(0.02, 0.0006 * _fronts[c.Id]));
        // At most one report per side of a war per headline gap.
        foreach (War w in State.Wars)
            if (w.TakenA + w.TakenB != 0 && State.Tick - w.LastNews >= HeadlineGapTicks)
            {
                w.LastNews = State.Tick;
                if (w.TakenA > 0)
                    FrontNews(w.A, w.B, w.FirstA, w.TakenA);
                if (w.TakenB > 0)
                    FrontNews(w.B, w.A, w.FirstB, w.TakenB);
                w.TakenB = w.TakenA = 0;
            }
    }

    // A round's take against one nation, named by the first system taken.
    private void FrontNews(int taker, int loser, int first, int count)
    {
        string text = count == 1
            ? $"{State.Civs[taker].Name} takes {Map.Names[first]} from {State.Civs[loser].Name}"
            : $"{State.Civs[taker].Name} takes {Map.Names[first]} and {count - 1} more {(count == 2 ? "system" : "systems")} from {State.Civs[loser].Name}";
        News(NewsKind.FrontShifted, taker, loser, first, text);
    }

    /// <summary>
    /// What a civ deploys at one system: its military spread over its front cells, scaled by supply,
    /// stability and reach.
    /// </summary>
    private double Strength(Civ c, int system) =>
        c.Military / Math.Max(1, _fronts[c.Id]) * Supply(c) * (0.6 + 0.4 * c.Stability) * Reach(system);

    /// <summary>Reach of a system, 1 at distance zero, halving ten systems out.</summary>
    private double Reach(int system) => 1 / (1 + ReachLoss * Math.Max(0, DistanceOf(system)));

    /// <summary>
    /// Move a system to a new owner (or to nobody), keeping both censuses, clearing any raider den
    /// and taking the system out of its rebellion.
    /// </summary>
    private void Transfer(int system, int to)
    {
        SystemCell cell = State.Systems[system];
        if (cell.Owner >= 0)
        {
            Civ from = State.Civs[cell.Owner];
            from.Systems--;
            if (Map.Protected[system])
                from.ProtectedSystems--;
        }
        cell.Owner = to;
        // Tenure restarts on every change of hands, including to nobody when the new owner is
        // negative.
        cell.HeldSince = State.Tick;
        if (cell.RaiderDenGuard > 0)
        {
            cell.RaiderDenGuard = 0;
            RaiderDenGone(system);
        }
        if (cell.Rebellion >= 0)
        {
            // The cell leaves its rebellion's member list and keeps no rebellion id.
            State.Rebellions.FirstOrDefault(r => r.Id == cell.Rebellion)?.Members.Remove(system);
            cell.Rebellion = -1;
        }
        if (to >= 0)
        {
            Civ gainer = State.Civs[to];
            gainer.Systems++;
            if (Map.Protected[system])
                gainer.ProtectedSystems++;
        }
    }
}
