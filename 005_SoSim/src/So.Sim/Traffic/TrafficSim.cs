using System;
using System.Collections.Generic;
using System.Linq;
using So.Catalog;
using So.Sim.Fleet;
using So.Sim.Economy;
using So.Sim.Survey;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.World;

namespace So.Sim.Traffic;

/// <summary>
/// NPC traffic over the galaxy: haulers carry surplus to scarcity along real
/// trade routes, pirates prey in low-sec, pirate gates guard the pipe.
/// </summary>
public sealed partial class TrafficSim
{
    private readonly Galaxy _galaxy;
    private EconomyCatalog _catalog;
    private IReadOnlyList<MarketSpec> _specs;
    private readonly Func<uint, uint, Market> _marketAt;
    private readonly ulong _seed;
    private long _nextAbstract;
    private IReadOnlyList<MarketSpec>? _baseSpecs;
    private int _active;
    private long _orbitNow;

    public const int TenderDanger = 4;
    private int _encSystem;
    private double _encPressure;
    private bool _encBegun;
    private long _encTotal;
    public const double EdgeKeep = 1000;
    public const double ArrivalStandOff = 6000;
    public const uint EncounterIdBase = 0x3000_0000u;
    private uint _nextEncounter;
    private bool _launching;
    public const double HoldArrive = 50;
    public const uint WorkerIdBase = 0x4000_0000u;
    public const double MineOverheadSeconds = 2;
    public const double FullMargin = 0.05;
    private RiskView _everything;
    public const double LodeArrive = 300;
    private bool _arriving;
    public const long ArrivalFacingTicks = 60;
    private const int FlownCap = 100_000;
    public const double GateHaulShare = 0.25;
    public const double GatePatrolShare = 0.12;
    public const double GateReturnShare = 0.5;
    public const int GateReachJumps = 6;
    public const int GateFarJumps = 3;
    public const int GateCrossTicks = 90;
    public const double GateExit = 600;
    private int _dueAt;
    private const int PrefetchPerTick = 4096;
    private bool _encountered;
    private bool _spreading;
    private bool _fightRunning;
    public const uint LivingIdBase = 0x2000_0000u;
    private const uint AgentIdOffset = 0x1000u;
    private const uint ResidentIdOffset = 0x1_0000u;
    public const double SmugglerMargin = 0.05;
    public const int ResidentSlots = 32;
    public const int CivSlot = 8;
    public const int TenderSlot = 31;
    private const uint PeopleAgentIdOffset = 0x1800u;
    public const int GarrisonSlots = 128;
    public const int GarrisonUnitsPerBody = 8;
    private const uint GarrisonIdOffset = 0x100_0000u;
    public const int NameLimit = 32;
    public const long OfferTicks = 1_944_000;
    public const int MaxOffers = 2000;
    public const int MaxOffersPerMarket = 6;
    public const int MaxOffersPerCaptain = 2;
    public const int TradeRanksToOffer = 2;
    public const double OfferShare = 0.5;
    public const double OfferMaxTonnes = 40;
    public const double SellUnderAsk = 0.95;
    public const double SellOnward = 0.85;
    public const double BuyMargin = 0.9;
    private long _nextOffer;
    private long _offerSweep;
    private Dictionary<(uint, uint, string), (long Bid, uint Who)>? _buyIndex;
    private Dictionary<(uint, uint, string), (long Ask, double Tonnes, uint Who)>? _sellIndex;
    public const uint PatrolGroupIdBase = 0x2800_0000u;
    public const int PatrolGroupStride = 8;
    public const int MaxPatrolEscorts = 4;
    public const int PatrolGroupsPerCiv = 64;
    public const int ColonyGroupBase = 262_144;
    public const int WarGroupBase = 524_288;
    public const int HaulGroupBase = 786_432;
    public const int RaidGroupBase = 1_048_576;
    public const int TradeGroupBase = 1_310_720;
    public const uint CrewIdBase = 0x3C00_0000u;
    private uint _nextCrew;
    public const long HireTicks = 216_000;
    public const long HirePerTier = 2000;
    public const double CrewHours = 50;
    public const int MaxCrewShips = 2000;
    private const uint TurncoatIdOffset = 0x4000u;

    // Rogue camps. A camp's ships are standing members of the traffic,
    // addressed by camp and slot: raider slots first, then the camp's guns.
    public const uint   CampIdBase     = 0x3800_0000u;
    public const int    CampRaiderSlots = 6;
    public const int    CampGunFirst    = 6;
    public const int    CampGunSlots    = 2;

    // The ships' own code: building one, seeing its hull come home, and
    // moving a whole camp when its system changes.
    /// <summary>A camp ship's id, by camp and slot.</summary>
    public static uint CampShipId(uint camp, int slot) => CampIdBase + camp * (CampRaiderSlots + CampGunSlots) + (uint)slot;
    public Npc? CampShip(uint camp, int slot) => NpcById(CampShipId(camp, slot));
    public Npc AddCampRaider(uint camp, int slot, uint system, uint body, Vec2 offset, long tick)
    {
        // A raider that already exists is returned as it stands and is not moved to the new
        // system, body or offset.
        if (CampShip(camp, slot) is { } have) return have;
        var n = new Npc
        {
            Id = CampShipId(camp, slot), Role = NpcRole.Pirate, Faction = "pirate",
            Home = system, System = system,
            CampId = camp, CampBody = body, CampOffset = offset,
        };
        Insert(n); Reborn(n, tick, first: true);
        return n;
    }
    public bool ReviveCampShip(Npc n, long tick)
    {
        // Only dead raiders that are not Real come back here. Guns are brought back through
        // WakeCampGun instead.
        if (n.CampId == 0 || n.CampGun || n.Real || n.Activity != NpcActivity.Dead) return false;
        Reborn(n, tick, first: false); return true;
    }
    public void MoveCampShips(uint camp, uint system, uint body, Vec2 offset)
    {
        // Only raider slots move with the camp. A gun in the old system is moved the next time
        // WakeCampGun runs for the new system. Resetting CampProwl drops any sortie that was under
        // way.
        for (int i = 0; i < CampRaiderSlots; i++)
            if (CampShip(camp, i) is { } n)
            { n.Home = system; n.CampBody = body; n.CampOffset = offset; n.CampProwl = 0; }
    }
    /// <summary>Wake a camp gun: the ship is created when missing and set
    /// holding at <paramref name="at"/> for good.</summary>
    public Npc WakeCampGun(uint camp, int slot, uint system, Vec2 at,
                           string hull, string name, long tick)
    {
        var n = CampShip(camp, slot);
        if (n is null)
        {
            n = new Npc { Id = CampShipId(camp, slot), Role = NpcRole.Pirate,
                Faction = "pirate", Home = system, System = system,
                CampId = camp, CampGun = true, Encounter = true,
                Hull = hull, Name = name };
            Insert(n);
        }
        // A gun is re-placed only when it is dead, in another system, or not holding. A gun
        // already holding in this system keeps its old hull and name. A duration of long.MaxValue
        // - tick makes tick + duration exactly long.MaxValue, so the end time cannot overflow.
        if (n.Activity == NpcActivity.Dead || n.System != system || n.Activity != NpcActivity.Hold)
        { n.System = n.Home = system; n.HullShare = 1.0; n.Hull = hull; n.Name = name;
          // A gun has no patrol to fly home to: its whole life is this
          // hold. Never give it a short one.
          Hold(n, tick, at, NpcActivity.Hold, long.MaxValue - tick); }
        return n;
    }
    /// <summary>Pin an awake gun back onto its camp anchor.</summary>
    public void PaceCampGun(Npc n, Vec2 at) => PaceEncounterShip(n, at);
    /// <summary>A gun withdraws to the camp: dormant.</summary>
    public void SleepCampGun(Npc n, long tick)
    { if (n.CampGun && !n.Real && n.Activity != NpcActivity.Dead) Dormant(n, tick); }
    public void KillCampShip(Npc n, long tick) { if (n.CampId != 0 && !n.Real) Kill(n, tick); }

    // A camp raider's next leg: on along a sortie, back home, a sortie out
    // to a nearby lawless system, a linger beside the camp, or a cruise
    // around it.
    private bool CampLeg(Npc n, long tick, Vec2 at)
    {
        // At the sortie target each call spends one prowl count and sets no leg. Returning false
        // leaves the choice of leg to the caller.
        if (n.CampProwl > 0 && n.System == n.CampTarget)
        {
            n.CampProwl--;
            return false;
        }
        var goal = n.CampProwl > 0 ? n.CampTarget : n.Home;
        if (n.System != goal)                 // prowl started, still en route
        {
            // A usable route starts at the current system, so route[1] is the next hop and a route
            // of one entry gives nothing to jump to.
            var route = _galaxy.JumpRoute(n.System, goal, null);
            if (route is not null && route.Count > 1)
            { JumpTo(n, tick, at, route[1]); return true; }
            n.CampProwl = 0;                  // nothing to plan: back to the nest
            return false;
        }
        var rng = Rng(n, tick, 11);
        // A 15% chance of a sortie, and only when a lawless system is in reach and routable. The
        // ship then spends 3 to 6 legs at the target, since rng.Next() % 4 is 0 to 3.
        if (rng.NextDouble() < 0.15 && SortieTarget(n, rng) is { } hex
            && _galaxy.JumpRoute(n.System, hex, null) is { Count: > 1 } route2)
        {
            n.CampTarget = hex;
            n.CampProwl = 3 + (int)(rng.Next() % 4);
            JumpTo(n, tick, at, route2[1]); return true;
        }
        // A ship that is already holding never lingers twice in a row. Otherwise there is a 35%
        // chance of 120 to 360 seconds, converted to ticks, held 60 out from the camp point and up
        // to 60 to either side.
        if (n.Activity != NpcActivity.Hold && rng.NextDouble() < 0.35)
        {
            double seconds = 120 + rng.NextDouble() * 240;
            Hold(n, tick, CampGuardPoint(n, 60, (rng.NextDouble() - 0.5) * 120),
                 NpcActivity.Hold, (long)(seconds * SimConstants.SimulationTickHz));
            n.CampDocked = true; return true;
        }
        n.CampDocked = false;
        // A cruise waypoint lies 500 to 2000 out along the camp offset and up to 1500 to either
        // side.
        Cruise(n, tick, at, CruiseGoal.Waypoint,
               CampGuardPoint(n, 500 + rng.NextDouble() * 1500, (rng.NextDouble() - 0.5) * 3000));
        return true;
    }

    private bool CampUndock(Npc n, long tick, Vec2 at)
    {
        // Only docked camp raiders are undocked. The flag is cleared before NextLeg so the new leg
        // starts from an undocked ship.
        if (n.CampId == 0 || n.CampGun || !n.CampDocked) return false;
        n.CampDocked = false;
        NextLeg(n, tick, at);
        return true;
    }

    private uint? SortieTarget(Npc n, SplitMix rng)
    {
        // A system within three jumps under the pirate band; systems with
        // markets are preferred when any is in reach.
        var nearby = So.Sim.Survey.RogueCamps.Within(_galaxy, n.System, 3)
            .Select(x => x.System).Where(s => Security(s) <= Config.PirateSecurity + 1e-9).ToArray();
        if (nearby.Length == 0) return null;
        var fed = nearby.Where(_bySystem.ContainsKey).ToArray();
        var pool = fed.Length > 0 ? fed : nearby;
        return pool[rng.Next() % (uint)pool.Length];
    }

    // A point beside the camp's body: height out along the camp offset,
    // side across it.
    private Vec2 CampGuardPoint(Npc n, double height, double side)
    {
        // Clamping the length to 1 avoids dividing by zero. With a zero offset u is zero, so
        // height and side drop out and the point is the body itself.
        double d = Math.Max(1.0, n.CampOffset.Length);
        Vec2 u = n.CampOffset * (1.0 / d);
        // (-u.Y, u.X) is u turned a quarter turn, which gives the sideways direction.
        return BodyPosition(n.System, n.CampBody) + n.CampOffset + u * height + new Vec2(-u.Y, u.X) * side;
    }

    // ---- Jump Freighter charters ------------------------------------

    /// <summary>Charter outcomes since the last take, in order. The host
    /// drains this.</summary>
    public System.Collections.Generic.List<CharterOutcome> TakeCharterOutcomes()
    {
        // The outcomes are copied before clearing, so the caller owns the returned list.
        var all = new System.Collections.Generic.List<CharterOutcome>(_charterOutcomes);
        _charterOutcomes.Clear(); return all;
    }
    private readonly System.Collections.Generic.List<CharterOutcome> _charterOutcomes = new();

    /// <summary>Book an idle hauler in <paramref name="system"/> for a charter
    /// to the destination body, preferring one at the pickup's own body.
    /// Null when no idle hauler has room.</summary>
    public Npc? Charter(uint system, uint body, uint destSystem, uint destBody, double tonnes, uint tag, long tick)
    {
        // Charter 0 means "no charter" on every ship, so tag 0 is refused. A pickup at its own
        // destination body is refused too.
        if (tag == 0 || (system == destSystem && body == destBody)) return null;
        Npc? pick = null;
        foreach (var n in NpcsIn(system))
            if (n.Role == NpcRole.Hauler && n.Activity == NpcActivity.Docked && n.System == system
                && n.Charter == 0 && Config.HoldTonnes - n.Ore.Total >= tonnes - 1e-9)
            {
                // The first hauler with room is kept unless a later one sits at the pickup body.
                // The scan stops as soon as one at that body is held.
                if (pick is null || (n.Body == body && pick.Body != body)) pick = n;
                if (pick.Body == body) break;   // at the pickup body itself
            }
        if (pick is null) return null;
        // Cargo bound elsewhere, or too much of it to leave room for the
        // charter, is dropped.
        if (pick.Cargo is not null && (pick.DestSystem != destSystem || Config.HoldTonnes - pick.CargoTonnes < tonnes - 1e-9))
        {
            pick.Cargo = null; pick.CargoTonnes = 0; pick.CargoPaid = 0;
        }
        pick.Charter = tag; pick.CharterTonnes = tonnes;
        SetDestination(pick, destSystem, destBody);
        return pick;
    }
    private void EndCharter(Npc n, bool delivered, long tick)
    {
        // This is a no-op for ships without a charter. The outcome is recorded before the tag is
        // cleared, so it carries the charter's tag.
        if (n.Charter == 0) return;
        _charterOutcomes.Add(new CharterOutcome(n.Charter, delivered, n.Id, n.System, tick));
        n.Charter = 0; n.CharterTonnes = 0;
    }

    private readonly List<Npc> _npcs = new();
    /// <summary>Next-hop tables per station system, built once.</summary>
    private readonly Dictionary<uint, int[]> _hops = new();
    // Every market spec the sim runs on, grouped by system.
    private readonly Dictionary<uint, List<MarketSpec>> _bySystem = new();
    private readonly List<TrafficEvent> _events = new();
    /// <summary>Frontier market specs merged in beside the base ones.</summary>
    private IReadOnlyList<MarketSpec> _extraSpecs = Array.Empty<MarketSpec>();
    private long _period = -1, _periodCursor = -1;
    private int _sliceBudget = 1;

    private readonly List<Npc> _encounterWorkers = new();
    private readonly List<Npc> _encounterFree = new();
    private Dictionary<uint, List<Npc>> _encPirates = new(), _encHaulers = new();
    private Dictionary<uint, int> _encPatrols = new();
    private uint[] _encRaided = Array.Empty<uint>();
    private int _encWorker = -1;
    private readonly SortedDictionary<uint, int[]> _frontierHops = new();
    private readonly Dictionary<uint, int> _danger = new();
    // Who leads each fleet.
    private readonly SortedDictionary<Guid, EscortLeader> _leaders = new();
    // The last query's leader per group, kept across calls (null is an
    // answer: a fleet of one).
    private readonly Dictionary<Guid, EscortLeader?> _lastLeader = new();
    private readonly SortedDictionary<uint, EscortLeader> _guarded = new();
    private readonly List<FleetEvent> _fleetEvents = new();
    private readonly Dictionary<uint, int[]> _webHops = new();
    private readonly Dictionary<(bool, string), int[]> _homeHops = new();
    /// <summary>Which attacked ships already drew a reaction, keyed by
    /// ship id with the tick seen.</summary>
    private readonly Dictionary<uint, long> _attackReported = new();
    private Dictionary<(Vec2, Vec2, CruiseGoal, Vec2, double, HullStats, double, bool, AsteroidFieldSpec), long> _flown = new();
    private Dictionary<(Vec2, Vec2, CruiseGoal, Vec2, double, HullStats, double, bool, AsteroidFieldSpec), long> _flownOld = new();
    private readonly Dictionary<uint, TrafficGate[]> _gatesIn = new();
    private readonly SortedDictionary<uint, TrafficGate> _gateById = new();
    private readonly PriorityQueue<Npc, (long, uint)> _due = new();
    private readonly List<(Npc, long)> _dueSoon = new();
    private readonly List<uint> _dueList = new();
    private readonly SortedSet<uint> _dueLate = new();
    private readonly Dictionary<Guid, List<Npc>> _ownedBy = new();
    private readonly Dictionary<(Guid, uint), List<Npc>> _groups = new();
    private readonly Dictionary<uint, (Guid, uint)> _groupOf = new();
    private readonly SortedSet<uint> _convoyGuards = new();
    private readonly Dictionary<uint, List<Npc>> _ownedIn = new();
    private readonly HashSet<uint> _changed = new();
    private readonly Queue<(Npc tender, Npc miner, long at, ulong seed, EncounterSetup shape,
        (uint camp, long endsAt, long dockAt))> _fights = new();
    private readonly HashSet<uint> _fighting = new();
    private readonly EncounterModel.Calculation _fightCalc = new();

    private readonly SortedSet<uint> _escorts = new();

    private readonly SortedSet<uint> _watchScouts = new();

    /// <summary>Ships pressed into an escort team's service.</summary>
    private readonly SortedSet<uint> _hired = new();
    /// <summary>Each escort, by its owner.</summary>
    private readonly Dictionary<Guid, List<Npc>> _escortsByOwner = new();
    /// <summary>Each caravan, by its company.</summary>
    private readonly Dictionary<Guid, List<Npc>> _convoysByOwner = new();
    private readonly Dictionary<uint, List<Npc>> _npcIn = new();
    private readonly Dictionary<uint, Npc> _byShip = new();
    private readonly List<NpcOffer> _offers = new();
    private readonly SortedSet<int> _patrolGroups = new();
    public int HireDanger { get; set; } = 3;
    private readonly SortedDictionary<uint, (double, long)> _debris = new();
    private readonly Dictionary<(uint, int), (double Taken, long Tick)> _beltTaken = new();

    public TrafficSim(Galaxy galaxy, EconomyCatalog catalog, IReadOnlyList<MarketSpec> markets,
                      Func<uint, uint, Market> marketAt, ulong seed, TrafficConfig? config = null)
    {
        _galaxy = galaxy;
        _catalog = catalog;
        // Specs are kept in (system, body) order, and Merged restores the same order, so
        // per-system lists come out in body order.
        _specs = markets.OrderBy(m => m.SystemId).ThenBy(m => m.BodyId).ToArray();
        _marketAt = marketAt;
        _seed = seed;
        Config = config ?? new TrafficConfig();
        State = new GalaxyState(galaxy.Systems.Count);
        IndexSpecs();
    }

    private void IndexSpecs()
    {
        _bySystem.Clear();
        foreach (var spec in _specs)
        {
            if (!_bySystem.TryGetValue(spec.SystemId, out var list))
                _bySystem[spec.SystemId] = list = new List<MarketSpec>();
            list.Add(spec);
        }
    }

    public void UseEconomy(EconomyCatalog catalog, IReadOnlyList<MarketSpec> markets)
    {
        _catalog = catalog;
        _baseSpecs = markets;
        _specs = Merged();
        IndexSpecs();
    }

    // Base specs plus every frontier spec whose body the base lacks, in
    // (system, body) order.
    private MarketSpec[] Merged()
    {
        var baseSpecs = _baseSpecs ?? Array.Empty<MarketSpec>();
        return baseSpecs
            .Concat(_extraSpecs.Where(e => !baseSpecs.Any(b => b.SystemId == e.SystemId && b.BodyId == e.BodyId)))
            .OrderBy(m => m.SystemId).ThenBy(m => m.BodyId).ToArray();
    }

    /// <summary>Install the frontier's market specs; false when they are
    /// the very ones already installed.</summary>
    public bool UseFrontierMarkets(IReadOnlyList<MarketSpec> markets)
    {
        // Equality here means the same instances in the same order. Equal but rebuilt specs, or a
        // reordering, count as a change.
        if (markets.Count == _extraSpecs.Count
            && markets.Zip(_extraSpecs).All(p => ReferenceEquals(p.First, p.Second)))
            return false;
        // If UseEconomy never ran, the specs in use on the first frontier install become the base,
        // so later installs replace only the frontier part.
        _baseSpecs ??= _specs.ToArray();
        _extraSpecs = markets.ToArray();
        _specs = Merged();
        IndexSpecs();
        return true;
    }

    public TrafficConfig Config { get; }
    public GalaxyState State { get; }
    public Galaxy Galaxy => _galaxy;

    public IReadOnlyList<Npc> Npcs => _npcs;
    public IReadOnlyList<TrafficEvent> Events => _events;

    public long Deliveries { get; private set; }
    public double TonnesDelivered { get; private set; }
    public long HaulerCredits { get; private set; }
    public long HaulersLost { get; private set; }
    public long FightsStarted { get; private set; }
    public long PiratesDown { get; private set; }

    public int ActiveCount => _active;

    private bool AnyNpc(Func<Npc, bool> match)
    {
        for (int i = 0, end = FirstOwned(); i < end; i++)
            if (match(_npcs[i])) return true;
        return false;
    }

    public So.Sim.World.StarSystem Sys(uint id) => _galaxy.Find(id);

    // Offset from traffic's tick to the orbit clock while the host runs
    // survey asks on traffic's clock; null when it stops.
    public long? OrbitClockOffset { get; set; }
    private long OrbitNow => _orbitNow;
    /// <summary>
    /// When no offset is set, the orbit clock equals traffic's tick.
    /// </summary>
    private void Clock(long tick) => _orbitNow = tick + (OrbitClockOffset ?? 0);

    /// <summary>
    /// Only ids inside the SecurityShift array are shifted. Others use the system's own security.
    /// </summary>
    public double Security(uint id) => Sys(id).Security + (id < State.SecurityShift.Length ? State.SecurityShift[id] : 0);

    public int CorePirates(double security) => Pirates(security, 0.05, 4);
    private int OpenRaiders(double security) => Pirates(security, 0.1, 3);
    private int Pirates(double security, double step, int max)
    {
        // The negated test also returns 0 for a NaN security.
        if (!(security <= Config.PirateSecurity + 1e-9)) return 0;   // above the pirate band: lawful, no predators
        // One predator at the band edge, plus one per full step below it. At 0.12 below the band
        // with step 0.05 that is 1 + 2 = 3. The 1e-6 keeps exact multiples from rounding down.
        return Math.Min(max, 1 + (int)((Config.PirateSecurity - security) / step + 1e-6));
    }

    // -------------------------------------------------- spawning

    /// <summary>Target population: a fixed count per core system, over the
    /// whole galaxy (web 0) or one web's cores.</summary>
    public int PopulationOf(int web) => Config.PopulationPerCoreSystem *
        (web <= 0 ? _galaxy.Systems.Count : _galaxy.Origins[web - 1].CoreCount);

    /// <summary>
    /// A market system gets round((security - 0.6) * 10) patrols, at least one: 0.85 gives 2.5,
    /// rounded to 3, and 0.5 gives 1. There are never fewer patrols than pirates.
    /// </summary>
    public static int LawPatrols(double security, int pirates, bool market)
        => Math.Max(pirates, market ? Math.Max(1, (int)Math.Round((security - 0.6) * 10, MidpointRounding.AwayFromZero)) : 1);

    /// <summary>Web capitals are the contested capitals — bigger
    /// garrisons.</summary>
    private int CapitalBoost(uint system)
    {
        if (!_galaxy.IsWebCapital(system)) return 1;
        return 2;
    }

    /// <summary>Haulers organic to a market body, by its class.</summary>
    public static int HaulersAt(MarketClass market) => market switch
    {
        MarketClass.Capital => 4, MarketClass.Hub => 3, MarketClass.Port => 2, _ => 1,
    };

    /// <summary>Miners a system's belts hold: two per belt, at most four.</summary>
    public static int MinersIn(int belts) => Math.Min(4, belts * 2);

    /// <summary>A mining support tender: a miner whose hull class carries
    /// the mining_support trait.</summary>
    public static bool IsTender(Npc n)
    {
        if (n.Role != NpcRole.Miner) return false;
        // A hull with no catalog spec is never a tender.
        var spec = So.Sim.Fitting.HullCatalog.SpecForModel(n.Hull);
        return spec is not null && So.Sim.Fitting.HullTraits.Has(spec.ClassName, "mining_support");
    }

    /// <summary>Mend the rigs working beside a tender: every NPC miner of
    /// the same home and book mining in its system is back to full hull.</summary>
    private void TenderRepairs(Npc tender)
    {
        // Only non-Real miners that are actively mining for the same home and book are mended. The
        // tender itself is skipped.
        foreach (var n in NpcsIn(tender.System))
            if (!ReferenceEquals(n, tender) && n.Role == NpcRole.Miner && !n.Real
                && n.Activity == NpcActivity.Mine && n.Home == tender.Home && n.Book == tender.Book)
                n.HullShare = 1.0;
    }

    /// <summary>One salvage tug where there is any market, none otherwise.</summary>
    public static int SalvagersIn(int markets) => markets > 0 ? 1 : 0;
}
