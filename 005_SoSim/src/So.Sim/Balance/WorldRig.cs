using So.Sim.Economy;
using So.Sim.History;
using So.Sim.Strategy;
using So.Sim.Territory;
using So.Sim.Traffic;
using So.Sim.World;

namespace So.Sim.Balance;

/// <summary>
/// One galaxy with its living world: the strategic reign, its markets, traffic and territory.
/// Holders hold when control arrives.
/// </summary>
public sealed class WorldRig
{
    public Galaxy Galaxy { get; }
    public HistoryRecord History { get; }
    public StrategicSim Strategy { get; private set; }
    public TerritoryBook Territory { get; }
    public TrafficSim? Traffic { get; private set; }
    public long HostTick { get; private set; }

    /// <summary>Cut the reign off from the host: no strategic advance, no sync and no market
    /// controls.</summary>
    public bool LiveOff { get; }

    /// <summary>How many in-game days one strategic period is. The engine keeps thirty of them to
    /// the in-game month.</summary>
    public const int DaysPerMonth = 30;

    /// <summary>
    /// This is mixed into the galaxy seed, so traffic draws a stream of its own rather than the
    /// galaxy's.
    /// </summary>
    public const ulong TrafficMix = 23734338349058371UL;

    /// <summary>
    /// For example, with 4 ticks a day a month is 120 strategic ticks, and tick 180 reads as month
    /// 1.5.
    /// </summary>
    public double Month => (double)Strategy.Tick / (DaysPerMonth * Strategy.TicksPerDay);

    /// <summary>Host ticks in one strategic period.</summary>
    public const long HostTicksPerStrategic = SimConstants.SimulationTickHz * 600L;

    /// <summary>
    /// This is the market step the host tick falls in, truncated. For example, a 60 s step at 30 Hz
    /// is 1,800 ticks, so host tick 5,000 is step 2.
    /// </summary>
    private long MarketStep => (long)(HostTick / (_economy.MarketStepSeconds * SimConstants.SimulationTickHz));

    public IReadOnlyCollection<MarketSpec> Specs => _specs.Values;
    public Dictionary<uint, long> Deliveries { get; } = [];
    /// <summary>
    /// There is one counter per event kind, indexed by the kind's number, so the kinds must run 0
    /// to n-1.
    /// </summary>
    public long[] EventCounts { get; } = new long[Enum.GetValues<TrafficEventKind>().Length];

    /// <summary>Fires after each abstract traffic period.</summary>
    public Action? AfterPeriod { get; set; }

    public Action? AfterSync { get; set; }

    /// <summary>Stop the host driving the reign: reality holds where it is while the engine's own run
    /// keeps going. Used to measure what the world does apart from the campaigns.</summary>
    public bool FrozenStrategy { get; set; }

    /// <summary>The shared clock epoch the strategic clock counts from.</summary>
    private readonly double _clockBase = 1_800_000_000;

    /// <summary>
    /// Clock seconds are the base plus tick × TickMinutes × 60. For example, 10-minute ticks put
    /// tick 6 at base + 3,600.
    /// </summary>
    private double StrategicClock => _clockBase + Strategy.Tick * Strategy.Config.TickMinutes * 60.0;

    public WorldRig(Galaxy galaxy, StrategicConfig? config = null, HistoryRecord? history = null,
                    bool liveOff = false)
    {
        LiveOff = liveOff;
        Galaxy = galaxy;
        // A history that is not passed in is generated from the secret and the galaxy seed, so a
        // given galaxy always gets the same one.
        History = history ?? DeepHistory.Generate(galaxy,
            DeepHistory.SeedFrom(DevSecret, galaxy.Seed),
            galaxy.Plan is not null ? HistoryConfig.Plan : null);
        Strategy = LaunchStrategy.Build(galaxy, History, config ?? StrategicConfig.Live);
        Strategy.OrderCatalog = _economy;
        CivIdentity.Register(Strategy.Civs, History);
        _specs = MarketChain.Build(galaxy, _economy, History);
        Territory = new TerritoryBook(galaxy, new ConquestRules());
        // Relic systems are fixed at construction; a site added to the history later is not a
        // relic here.
        _relics = History.Sites.Where(p => Ruins.Relic(p.Kind)).Select(p => p.System).ToHashSet();
        // This runs even when LiveOff is set, so front hops and garrisons are in place before the
        // first market asks ApplyWar for them.
        SyncWar();
    }

    /// <summary>The string both sides of the language seed from. Visible here and only here.</summary>
    public static ReadOnlySpan<byte> DevSecret => "so-dev-language-secret-v1"u8;

    /// <summary>
    /// The market at one place, its controls current. Created on first asking. Its lines rest at the
    /// share the holding civ's prices allow; without a treasury holding the place they rest at one.
    /// </summary>
    public Market MarketAt(uint system, uint body)
    {
        MarketSpec? spec = _specs.GetValueOrDefault((system, body));
        // A place with no spec yields null despite the return type; callers must check.
        if (spec is null) return null!;
        var fresh = false;
        if (!_markets.TryGetValue((system, body), out Market? market))
        {
            // A new market gets its war conditions before the first read.
            _markets[(system, body)] = market = new Market(spec, MarketStep);
            ApplyWar(market);
            fresh = true;
        }
        // A fenced line serves no one's share; the rest follow the treasury that holds the place.
        // Events that change any of this call Sync before anything reads the market.
        if (!LiveOff && (market.RestTick != Strategy.Tick || fresh))
        {
            Civ? custodian = Strategy.TreasuryAt((int)system);
            // An unheld place that has never rested is left alone. Once a place has rested, it is
            // re-rested each new tick, so losing the treasury brings its lines back to one.
            if (custodian is not null || market.RestTick != long.MinValue || fresh)
                market.SetRest(MarketStep,
                    spec.Lines.Select(l => custodian is null || l.Fence
                        ? 1.0
                        : Strategy.PriceShare((int)system, CivEconomy.GroupOf(l.Commodity))).ToArray(),
                    Strategy.Tick, fresh);
        }
        // The market is caught up on every read, not only after a re-rest.
        market.CatchUp(MarketStep);
        return market;
    }

    /// <summary>Start the traffic layer over this galaxy, with the living systems' motive pull as a
    /// second demand layer and their purses as the real one.</summary>
    public void AttachTraffic(TrafficConfig? config = null)
    {
        Traffic = new TrafficSim(Galaxy, _economy, [.. _specs.Values],
            MarketAt, Galaxy.Seed ^ TrafficMix, config) { OrbitClockOffset = 0L };
        // The territory reads traffic's state before the population is placed, and Sync then
        // publishes the reign over both.
        Territory.Sync(Traffic.State);
        Traffic.Populate(HostTick);
        Sync();
    }

    /// <summary>One strategic period: reality's traffic first, then the engine's advance (which may
    /// change the reign), then the sync.</summary>
    public void StepStrategic()
    {
        RunTraffic(HostTicksPerStrategic);
        // TickMinutes is turned into milliseconds: 10 minutes is 600,000. Sync still runs when the
        // advance is skipped.
        if (!FrozenStrategy && !LiveOff) Strategy.Advance(Strategy.Config.TickMinutes * 60000L);
        Sync();
    }

    /// <summary>The engine alone, without traffic, and the same month of the reign. For measuring
    /// what reality's presence adds to the reign.</summary>
    public void StepStrategicNoTraffic()
    {
        if (!FrozenStrategy && !LiveOff) Strategy.Advance(Strategy.Config.TickMinutes * 60000L);
        Sync();
    }

    /// <summary>Advance reality by an amount in host ticks, through whole periods.</summary>
    public void RunTraffic(long hostTicks)
    {
        TrafficSim? t = Traffic;
        // Without traffic, the clock still moves by exactly the amount asked.
        if (t is null) { HostTick += hostTicks; return; }
        long end = HostTick + hostTicks;
        int period = t.Config.AbstractPeriodTicks;
        // Only whole periods run, so HostTick can pass end by up to one period minus one tick. For
        // example, period 100 and 250 asked advance 300, and the excess is not taken off the next
        // call.
        while (HostTick < end)
        {
            HostTick += period;
            t.StepAbstract(HostTick, false);
            DrainEvents(t);
            AfterPeriod?.Invoke();
        }
    }

    private TrafficEvent? _lastEvent;
    /// <summary>Events carry no stable stamp, so the last one seen marks where the new ones
    /// begin.</summary>
    private void DrainEvents(TrafficSim t)
    {
        IReadOnlyList<TrafficEvent> events = t.Events;
        int first = events.Count;
        // This walks back from the end to the last event already seen. If it is not found, as on
        // the first call, every event counts. A new event equal to the marker is taken as the
        // marker.
        while (first > 0 && !(_lastEvent is TrafficEvent seen && events[first - 1].Equals(seen)))
            first--;
        for (int i = first; i < events.Count; i++)
        {
            TrafficEvent e = events[i];
            EventCounts[(int)e.Kind]++;
            if (e.Kind == TrafficEventKind.Delivered) Deliveries[e.System] = Deliveries.GetValueOrDefault(e.System) + 1;
        }
        // An empty list keeps the old marker.
        if (events.Count > 0) _lastEvent = events[^1];
    }

    /// <summary>
    /// This map is empty and never written, so raid pressure rests on the den pulls alone.
    /// </summary>
    private static readonly Dictionary<uint, double> NoTerritoryPressure = new();

    /// <summary>What the world publishes after an advance, in the order the game's own Tick does it.</summary>
    public void Sync()
    {
        // With LiveOff nothing is published and AfterSync does not fire.
        if (LiveOff) return;
        CivIdentity.Register(Strategy.Civs, History);
        SyncWar();
        if (Traffic is { } t)
        {
            StrategicSim sim = Strategy;
            t.Purse = sim;
            GalaxyState s = t.State;
            for (int i = 0; i < s.Unrest.Length && i < sim.Map.Count; i++)
            {
                s.Unrest[i] = sim.State.Systems[i].Unrest;
                s.SecurityShift[i] = sim.SecurityShift(i);
            }
            s.SetRelation("sol", "pirate",
                (int)Math.Round(sim.RelationOf(0, 2), MidpointRounding.AwayFromZero));
            SyncLiving(sim, t);
            t.State.RaidPressure = RaidPressure.Publish(NoTerritoryPressure, sim.RaiderDenPulls);
        }
        AfterSync?.Invoke();
    }

    /// <summary>The live host's war couplings: the front's hop distances, every market's war demand,
    /// garrisons following a changed owner, and a periodic build-up of the holdings that changed.
    /// The follow runs only on owner change.</summary>
    private void SyncWar()
    {
        StrategicSim sim = Strategy;
        long from = System.Diagnostics.Stopwatch.GetTimestamp();
        _frontHops = WarEconomy.FrontHops(sim.Map, sim.State);
        from = Time("front hops", from);
        foreach (Market market in _markets.Values) ApplyWar(market);
        int n = Math.Min(sim.Map.Count, sim.State.Systems.Length);
        // The owner table is rebuilt when the map size changes. MinValue matches no owner, so
        // every system follows on the next pass.
        if (_garrisonOwner.Length != n)
        {
            _garrisonOwner = new int[n];
            Array.Fill(_garrisonOwner, int.MinValue);
        }
        for (int i = 0; i < n; i++)
        {
            int owner = sim.State.Systems[i].Owner;
            if (owner == _garrisonOwner[i]) continue;
            _garrisonOwner[i] = owner;
            // An unowned system is recorded but gets no garrison to follow.
            if (owner >= 0)
                Territory.FollowOwner((uint)i, Holder.Npc(GarrisonFaction(sim, owner)), sim.Supply(sim.Civs[owner]));
        }
        from = Time("garrison follow", from);
        // Build-up runs at most once every 36 strategic ticks, and on the first sync because the
        // next build-up tick starts at 0.
        if (sim.Tick >= _nextBuildUp)
        {
            _nextBuildUp = sim.Tick + 36;
            double clock = StrategicClock;
            // Distinct builds each system once however many of its holdings changed. The list is
            // fixed before BuildUp runs.
            foreach (uint system in Territory.Changed.Where(NpcDefence.Builds).Select(h => h.System).Distinct().ToArray())
                Territory.BuildUp(system, clock, OutputFactor(system), null);
        }
        Time("defence build-up", from);
    }

    /// <summary>Milliseconds spent in each stage of <see cref="SyncWar"/>, accumulated when this is set —
    /// held on the rig just like <see cref="EventCounts"/>, so a caller reads it after a run.</summary>
    public Dictionary<string, double>? SyncTimes { get; set; }
    private long Time(string stage, long from)
    {
        if (SyncTimes is not null)
            SyncTimes[stage] = SyncTimes.GetValueOrDefault(stage) + System.Diagnostics.Stopwatch.GetElapsedTime(from).TotalMilliseconds;
        // A fresh timestamp is returned so each stage's time starts after the bookkeeping; one is
        // taken even when SyncTimes is null.
        return System.Diagnostics.Stopwatch.GetTimestamp();
    }

    /// <summary>Build up a system's defences now, as a pilot's presence would.</summary>
    public void BuildUpAsIfPiloted(uint system) =>
        Territory.BuildUp(system, StrategicClock, OutputFactor(system), null);

    private int[] _garrisonOwner = [];
    private int[] _frontHops = [];
    private long _nextBuildUp;

    /// <summary>
    /// A market's war demand, from its system's front hops, and its blockade. The market is told
    /// only when either changes.
    /// </summary>
    private void ApplyWar(Market m)
    {
        int s = (int)m.Spec.SystemId;
        // A system beyond the front-hop table reads a neutral war demand of 1.0.
        double war = s < _frontHops.Length ? WarEconomy.Demand(_frontHops[s]) : 1.0;
        bool blocked = s < Strategy.State.Systems.Length && Strategy.State.Systems[s].Blockaded;
        // The values are compared exactly; any change at all resets the conditions.
        if (war != m.WarDemand || blocked != m.Blockaded) m.SetConditions(MarketStep, war, blocked);
    }

    /// <summary>
    /// The living systems published to traffic: blockades, the agents' pull, the agents themselves,
    /// and the celebrity ships at their current stops.
    /// </summary>
    private void SyncLiving(StrategicSim sim, TrafficSim traffic)
    {
        GalaxyState s = traffic.State;
        int n = Math.Min(s.Blockaded.Length, sim.Map.Count);
        for (int i = 0; i < n; i++)
        {
            s.Blockaded[i] = sim.State.Systems[i].Blockaded;
            foreach (var (kind, pull) in sim.AgentPull(i)) s.AgentPull[(byte)kind][i] = pull;
            // A relic draws pilgrims whoever owns it.
            if (_relics.Contains(i))
                s.AgentPull[(byte)AgentKind.Pilgrim][i] =
                    Math.Max(s.AgentPull[(byte)AgentKind.Pilgrim][i], 0.9);
        }
        traffic.SpawnAgents(HostTick);
        traffic.SpawnPeopleAgents(HostTick);
        foreach (CelebrityShip c in sim.State.Celebrities)
        {
            string fam = c.Civ >= 0 && c.Civ < sim.Civs.Count
                ? CivHulls.Of(sim.Civs[c.Civ], sim.Civs, History).Family
                : "";
            (string hull, string lit) = CelebrityHulls.Of(c.Kind, fam);
            // A celebrity kind with no hull is not spawned.
            if (hull.Length == 0) continue;
            int at = c.StopAt(sim.Tick);
            // A royal barge may stop at a frontier place that is neither a system nor a region.
            bool square = c.Kind == CelebrityKind.RoyalBarge
                && Galaxy.IsFrontier((uint)Math.Max(0, at));
            // A negative stop is skipped. A stop past the systems is kept only if it names a
            // region or, for a royal barge, a frontier place.
            if (at < 0 || (at >= Galaxy.Systems.Count && Galaxy.RegionOf((uint)at) is null
                         && !square)) continue;
            // Only a royal barge flies a flag: as an alien, under its realm's faction where that
            // faction has a book of its own.
            bool royal = c.Kind == CelebrityKind.RoyalBarge;
            traffic.SpawnCelebrity(c.Id, c.Name, hull, lit, c.Escorts, (uint)at, HostTick,
                royal ? "alien" : null,
                royal && c.Civ >= 0 && c.Civ < sim.Civs.Count && CivIdentity.IsCivBook(sim.Civs[c.Civ].Faction)
                    ? sim.Civs[c.Civ].Faction : null);
            traffic.SetCelebrityStop(c.Id, (uint)at);
        }
    }

    /// <summary>The realm named by a system's owner.</summary>
    public static string GarrisonFaction(StrategicSim sim, int civ)
    {
        Civ c = sim.Civs[civ];
        while (c.Parent >= 0 && c.Kind is not CivKind.Breakaway) c = sim.Civs[c.Parent];
        return c.Name;
    }

    /// <summary>
    /// How a system stands for a colony: weeks held, unrest, war demand, front and blockade. A place
    /// beyond the map reads calm.
    /// </summary>
    public Colonies.NpcColonyConditions ConditionsAt(uint system)
    {
        StrategicSim sim = Strategy;
        // The unsigned compare turns any index past the table into one test.
        if ((ulong)system >= (ulong)sim.State.Systems.Length) return Colonies.NpcColonyConditions.Calm;
        SystemCell row = sim.State.Systems[system];
        // The week is TicksPerDay × 7. For example, at 4 ticks a day, 56 ticks held is 2 weeks.
        double age = row.HeldSince <= long.MinValue / 4
            ? double.PositiveInfinity // a start place holds the system since the clock began
            : (double)(sim.Tick - row.HeldSince) / (sim.TicksPerDay * 7);
        double war = (ulong)system < (ulong)_frontHops.Length
            ? WarEconomy.Demand(_frontHops[(int)system])
            : 1.0;
        return new Colonies.NpcColonyConditions(age, row.Unrest, war, row.Front, row.Blockaded);
    }

    /// <summary>
    /// A colony's economy factor: how its place stands, and in open space its owner's supply
    /// strength on top.
    /// </summary>
    private double OutputFactor(uint system)
    {
        StrategicSim sim = Strategy;
        double condition = Colonies.NpcColonies.Vigour(ConditionsAt(system), Colonies.ColonyRules.Design);
        // Outside open space or beyond the map, only the conditions count.
        if (!Galaxy.IsOpenSpace(system) || (ulong)system >= (ulong)sim.State.Systems.Length) return condition;
        int owner = sim.State.Systems[(int)system].Owner;
        double carry = owner >= 0 && owner < sim.Civs.Count ? sim.Supply(sim.Civs[owner]) : 1.0;
        // Supply is clamped to 0 to 1, so it can only lower output; an unknown owner leaves it
        // unchanged.
        return condition * Math.Clamp(carry, 0, 1);
    }

    public double BaseSecurity(uint system) => Galaxy.SecurityOf(system);

    /// <summary>Who lives at a place, in the one rule the engine publishes. Returns (patrols,
    /// pirates, comets) parked there.</summary>
    public (int Patrols, int Pirates, int Comets) ResidentsAt(uint system)
    {
        SystemCell cell = Strategy.State.Systems[system];
        double s = Math.Clamp(BaseSecurity(system) + Strategy.SecurityShift((int)system), 0, 1);
        // Security is compared against a default TrafficConfig's threshold, not the attached
        // traffic's. Below 0.30 there are two raiders, up to the threshold one, above it none.
        int raiders = s <= new TrafficConfig().PirateSecurity + 1e-9 ? (s < 0.30 ? 2 : 1) : 0;
        bool hub = _specs.Keys.Any(k => k.System == system);
        // An unowned cell has no patrols. An owned cell has at least 1, or 2 at security 0.4 and
        // up, plus 1 on a front, at most 3.
        int patrols = cell.Owner < 0 ? 0
            : Math.Min(3, Math.Max(TrafficSim.LawPatrols(s, raiders, hub), 1 + (s >= 0.4 ? 1 : 0))
                          + (cell.Front ? 1 : 0));
        int comets = cell.Owner >= 0 && cell.Rebellion >= 0 ? 2 : 0;
        return (patrols, raiders, comets);
    }

    /// <summary>Posts and platforms at a system, alive.</summary>
    public (int Posts, int Platforms) DefendersAt(uint system)
    {
        int posts = 0, platforms = 0;
        foreach ((SystemBody _, Holding h) in Territory.InSystem(system))
            foreach (DefenceUnit d in h.Defences)
                if (d.Alive)
                {
                    if (d.Kind == DefenceKind.Platform) platforms++; else posts++;
                }
        return (posts, platforms);
    }

    public ulong RosterHash()
    {
        const ulong off = 14695981039346656037UL;
        TrafficSim? rt = Traffic;
        if (rt is null) return off;
        // Plain NPCs only: agents and celebrities stay out of the hash. Each brings its role, home
        // and faction name.
        return rt.Npcs.Where(n => n.Agent is null && n.Celebrity == 0)
            .Aggregate(off, (h, n) =>
            {
                h = SplitMix.Mix(h, n.Id);
                h = SplitMix.Mix(h, (byte)n.Role);
                h = SplitMix.Mix(h, n.Home);
                h = SplitMix.Mix(h, n.HomeBody);
                foreach (char c in n.Faction) h = SplitMix.Mix(h, c);
                return h;
            });
    }

    /// <summary>The first number in the realms' books that is not finite or has gone negative, or
    /// null when all of them are sound.</summary>
    public string? FirstBadNumber()
    {
        foreach (Civ civ in Strategy.Civs)
        {
            foreach ((string name, double value) in new (string, double)[]
                     {
                         ("population", civ.Population), ("strain", civ.Strain), ("tech", civ.Tech),
                         ("military", civ.Military), ("stability", civ.Stability),
                         ("expansion", civ.Expansion), ("tax", civ.Tax), ("weariness", civ.WarWeariness),
                     })
                if (!double.IsFinite(value)) return $"{civ.Name} {name} = {value}";
            double[]? stock = civ.Stock;
            // Stock may dip to -1e-6 without being reported, so rounding dust is not flagged.
            if (stock is not null && stock.Any(v => !double.IsFinite(v) || v < -1e-6))
                return civ.Name + " stock = " + string.Join(", ", stock);
            if (civ.Treasury < 0) return $"{civ.Name} treasury = {civ.Treasury}";
        }
        for (int i = 0; i < Strategy.State.Systems.Length; i++)
        {
            SystemCell cell = Strategy.State.Systems[i];
            if (!double.IsFinite(cell.Unrest) || !double.IsFinite(cell.Prosperity) || !double.IsFinite(cell.Control))
                return $"system {i} unrest {cell.Unrest} prosperity {cell.Prosperity} control {cell.Control}";
        }
        return null;
    }

    /// <summary>Plant a war: the defender's unprotected systems bordering the attacker become its
    /// goal, and the two fall out.</summary>
    public void PlantWar(int attacker, int defender)
    {
        // The front is the defender's unprotected systems with an attacker neighbour; it may be
        // empty.
        var front = Enumerable.Range(0, Strategy.Map.Count)
            .Where(s => Strategy.OwnerOf(s) == defender && !Strategy.Map.Protected[s]
                && Strategy.Map.Neighbours[s].Any(n => Strategy.OwnerOf(n) == attacker)).ToList();
        Strategy.State.Wars.Add(new War { A = attacker, B = defender, Start = Strategy.Tick,
            Goal = front, Reason = "planted",
            StartA = Strategy.Civs[attacker].Military,
            StartB = Strategy.Civs[defender].Military });
        Strategy.SetRelation(attacker, defender, -80);
        // The sim is rebuilt over the same map, state and config. History and OrderCatalog are set
        // again on the new instance.
        Strategy = new StrategicSim(Strategy.Map, Strategy.State, Strategy.Config) { History = History, OrderCatalog = _economy };
    }

    /// <summary>Adopt a state as this host's own simulation — the state every book continues from.</summary>
    public void Adopt(StrategicState state)
    {
        // The map and config are kept and only the state is swapped; Sync then publishes it.
        Strategy = new StrategicSim(Strategy.Map, state, Strategy.Config) { History = History, OrderCatalog = _economy };
        Sync();
    }

    /// <summary>Begin counting deliveries and events afresh.</summary>
    public void TakeDeliveries() { Deliveries.Clear(); Array.Clear(EventCounts); }
    private readonly Dictionary<(uint System, uint Body), MarketSpec> _specs;
    private readonly Dictionary<(uint, uint), Market> _markets = new();

    /// <summary>The economy catalog every market and order reads.</summary>
    private readonly EconomyCatalog _economy = EconomyCatalog.Default;
    private readonly HashSet<int> _relics;
}
