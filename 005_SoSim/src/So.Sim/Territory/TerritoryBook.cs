using System.Text.Json;
using So.Sim.World;
using So.Sim.Strategy;
using So.Sim.Survey;
using So.Sim.Traffic;

namespace So.Sim.Territory;

/// <summary>
/// The galaxy's changed holdings.
///
/// Only holdings walk. A body still in its launch state is NOT held - not one record for
/// every planet in the galaxy, most of which nobody ever fights over.
/// </summary>
public sealed class TerritoryBook
    {
        /// <summary>
        /// Sorted keys make Changed, Contested and Sync walk holdings in (system, body) order, so
        /// every run visits them alike.
        /// </summary>
        private readonly SortedDictionary<(uint System, uint Body), Holding> _changed = new();

        public TerritoryBook(Galaxy galaxy, ConquestRules rules)
        {
            Galaxy = galaxy;
            Rules = rules;
        }

        public Galaxy Galaxy { get; }
        public ConquestRules Rules { get; }

        /// <summary>
        /// The galaxy book this one mirrors - so conquest news reaches the public rolling
        /// feed. Ownerless in tests, where the feed is nowhere and changes nothing.
        /// </summary>
        public GalaxyState? State { get; set; }

        /// <summary>Every holding that has left its launch state.</summary>
        public IEnumerable<Holding> Changed => _changed.Values;

    /// <summary>
    /// Found a station on a system - bodies the generator never made, because §4 promises
    /// none. They sit beside every other and the galaxy book persists them with the rest.
    /// </summary>
    public void AddBody(uint system, SystemBody body)
    {
        if (!_founded.TryGetValue(system, out var list))
        {
            _founded[system] = list = new();
        }
        // A body whose id is already listed is ignored; the first one added is kept.
        if (list.All(b => b.Id != body.Id))
        {
            list.Add(body);
        }
    }
    private readonly SortedDictionary<uint, List<SystemBody>> _founded = new();

    /// <summary>A system's founded bodies - what a reload brings back.</summary>
    public IReadOnlyList<SystemBody> Founded(uint system)
        => _founded.TryGetValue(system, out var list) ? list : new List<SystemBody>();

    /// <summary>Every body a system holds, founded ones included.</summary>
    public IEnumerable<SystemBody> BodiesOf(StarSystem s)
        => _founded.TryGetValue(s.Id, out var extra) ? s.Bodies.Concat(extra) : s.Bodies;

    /// <summary>
    /// Private fittings - on no planet, and kept in no book they could strand. They live
    /// here and nowhere else, so a reload that cannot name a body drops it rather than
    /// leaving an owner with a blackout nobody can lift.
    /// </summary>
    public void AddPrivateBody(uint system, SystemBody body)
    {
        if (!_private.TryGetValue(system, out var list))
        {
            _private[system] = list = new();
        }
        // As with founded bodies, a repeated id is ignored and the first entry stands.
        if (list.All(b => b.Id != body.Id))
        {
            list.Add(body);
        }
    }
    private readonly SortedDictionary<uint, List<SystemBody>> _private = new();

    /// <summary>A system's private fittings with their holdings - what a survey lists.</summary>
    public IEnumerable<(SystemBody Body, Holding Holding)> PrivateInSystem(uint system)
    {
        if (!_private.TryGetValue(system, out var list))
        {
            return Array.Empty<(SystemBody, Holding)>();
        }
        // Each private fitting's holding is fetched through Get, so an unchanged fitting shows its
        // launch snapshot.
        return list.OrderBy(b => b.Id).Select(b => (b, Get(system, b.Id)));
    }

    /// <summary>Sealed here - an NPC fort boxing the system in.</summary>
    public bool IsSealed(uint system, uint body)
        => (_sealed ??= NpcForts.SealedBodies(Galaxy)).Contains((system, body));
    /// <summary>
    /// Built once on first use from the galaxy and never rebuilt afterwards.
    /// </summary>
    private HashSet<(uint, uint)>? _sealed;

    /// <summary>Held against capture - by rule or by a fort in reach.</summary>
    private bool Guarded(uint system, uint body)
        => TerritoryRules.IsProtected(Galaxy, system) || IsSealed(system, body);

    /// <summary>
    /// The one body by id - a world orbiting a system, or a private fitting on none. Null
    /// when the system does not hold it: a fitting may only be erected where its own belt
    /// holds it.
    /// </summary>
    public SystemBody? BodyOf(uint system, uint body)
    {
        var s = Galaxy.Find(system);
        if (s is null)
        {
            return null;
        }
        // Worlds and founded bodies are searched before private fittings, so a shared id resolves
        // to the world.
        var found = BodiesOf(s).FirstOrDefault(b => b.Id == body);
        if (found is null && _private.TryGetValue(system, out var fittings))
        {
            found = fittings.FirstOrDefault(b => b.Id == body);
        }
        return found;
    }

    /// <summary>The launch state of an unchanged body - nobody's, and claimable only where it should be.</summary>
    public Holding? Launch(uint system, uint body)
    {
        var s = Galaxy.Find(system);
        SystemBody? b;
        if (s is null || (b = BodyOf(system, body)) is null)
        {
            return null;
        }
        // Every body with an id at or above FirstId takes this branch, whatever its kind. It is
        // never guarded and never gets launch defences.
        if (b.Id >= StationFounding.FirstId)
        {
            // A station is not a planet: nobody's, and claimable even inside a player
            // system, whose bodies above all are not.
            return Conquest.Start(system, body, isProtected: false, claimable: true, Holder.Nobody, Array.Empty<DefenceUnit>());
        }
        var owner = TerritoryRules.LaunchHolder(s);
        var guarded = Guarded(system, body);
        return Conquest.Start(
            system, body, guarded,
            TerritoryRules.Claimable(b),
            owner,
            TerritoryRules.LaunchDefences(s, b, owner, guarded));
    }

    /// <summary>The body's record - a launch snapshot when it has never changed.</summary>
    public Holding? Get(uint system, uint body)
        => _changed.TryGetValue((system, body), out var h) ? h : Launch(system, body);

    /// <summary>Every body in a system with its holding.</summary>
    public IEnumerable<(SystemBody Body, Holding Holding)> InSystem(uint system)
    {
        var s = Galaxy.Find(system);
        if (s is null)
        {
            return Array.Empty<(SystemBody, Holding)>();
        }
        // Get cannot be null here, because each body came from this system's own list.
        return BodiesOf(s).OrderBy(b => b.Id).Select(b => (b, Get(system, b.Id)!));
    }

    /// <summary>Who holds a system - none unless one holder holds everything.</summary>
    public Holder Controller(uint system)
        => TerritoryRules.Controller(InSystem(system).Select(x => (x.Body, x.Holding.Owner)));

    /// <summary>The body's controller refused by bloc - a pirate never reaches one.</summary>
    public bool HasAccess(uint system, uint body, Guid account, bool trader = false, bool citizen = false)
        => !_changed.TryGetValue((system, body), out var h) || Conquest.HasAccess(h, account, trader, citizen);

        /// <summary>Every holding with a war on.</summary>
        public IEnumerable<Holding> Contested
            => _changed.Values.Where(h => h.Phase == HoldingPhase.Contested);

    /// <summary>Apply one event to a body's holding.</summary>
    public Conquest.Result Apply(uint system, uint body, TerritoryEvent e)
    {
        var current = Get(system, body);
        if (current is null)
        {
            return new(Conquest.Start(system, body, true, false, Holder.Nobody, Array.Empty<DefenceUnit>()), TerritoryRefusal.Invalid, Array.Empty<TerritoryEffect>());
        }
        var result = Conquest.Apply(current, e, Rules);
        // Refused events and events that hand back the same instance store nothing, so the book
        // holds only real changes.
        if (!result.Accepted || ReferenceEquals(result.Next, current))
        {
            return result;
        }
        _changed[(system, body)] = result.Next;
        // Only an owner change reaches the public feed. Shelter bodies never do.
        if (result.Next.Owner != current.Owner && !Shelters.IsShelterBody(body))
        {
            State?.RecordHolding(system, body, Name(result.Next.Owner), Name(current.Owner), result.Next.Owner.IsPlayer);
        }

        return result;
    }


    /// <summary>
    /// A winning faction walks in with its main force - the holdings follow the system.
    /// </summary>
    /// <remarks>
    /// An NPC system thins its auto defences to the fleet's economy (§25): what the faction
    /// holds does not go free just because it took the body holding it.
    /// </remarks>
    public List<uint> FollowOwner(uint system, Holder holder, double supply)
    {
        var moved = new List<uint>();
        // This is only for NPC takeovers. A player holder moves no holdings and gets an empty
        // list.
        if (holder.IsPlayer)
        {
            return moved;
        }
        // The holdings are snapshotted first, so each body is judged by its holding before this
        // pass writes any.
        foreach (var (b, h) in InSystem(system).ToArray())
        {
            // Only plain held bodies change hands. Protected, unclaimable, player-owned, contested
            // and already-owned bodies are left alone.
            if (h.Protected || !h.Claimable || h.Owner.IsPlayer || h.Phase != HoldingPhase.Held || h.Owner == holder)
            {
                continue;
            }
            var garrison = WarEconomy.Thin(TerritoryRules.Garrison(b, holder), supply);
            // The fortress layers are stationary works, not the baseline garrison: they stay on
            // the world whatever the fleet's supply. Only the auto placement thins.
            var layers = StarForts.Layers(h.Defences);
            // Thinned garrison first, then the fortress layers carried over unchanged.
            var defences = new DefenceUnit[garrison.Length + layers.Length];
            int n = 0;
            garrison.CopyTo(defences, n); n += garrison.Length;
            layers.CopyTo(defences, n); n += layers.Length;
            // Any occupation in progress is cleared with the change of owner.
            var next = h with { Owner = holder, Defences = defences, Occupier = Holder.Nobody, Occupied = 0 };
            _changed[(system, b.Id)] = next;
            // This is always false: the player case returned at the top.
            State?.RecordHolding(system, b.Id, Name(holder), Name(h.Owner), false);
            moved.Add(b.Id);
        }
        return moved;
    }

    /// <summary>Build an NPC system's defences up after the build clock - 0 means hold.</summary>
    /// <remarks>
    /// §25's bill: the works draw the system's own economy down. A war that has choked the
    /// supply below cost pauses the build at its sub-unit accumulator - it never buys matter
    /// it cannot afford. Returns each body whose holding moved - applied or wrecked - so the
    /// sim can report them.
    /// </remarks>
    public List<(uint Body, bool Applied)> BuildUp(uint system, double now, double factor, Func<uint, bool>? underAttack = null)
    {
        var moved = new List<(uint, bool)>();
        var galaxySys = Galaxy.Find(system);
        if (galaxySys is null)
        {
            return moved;
        }
        foreach (var (b, h) in InSystem(system).ToArray())
        {
            if (!NpcDefence.Builds(h))
            {
                continue;
            }
            // A body being fought for keeps no fleet waiting, and the no-progress cache must
            // not carry a broken quiet window across a siege.
            var fought = underAttack?.Invoke(b.Id) == true;
            // A cached quiet window is trusted only for the same holding instance and the same
            // factor, and only before its Until time. Any change to either forces a full step.
            if (SkipQuiet && !fought && _quiet.TryGetValue((system, b.Id), out var q)
                && ReferenceEquals(q.Holding, h) && q.Factor == factor && now < q.Until)
            {
                QuietSkips++;
                continue;
            }
            var caps = NpcDefence.Scale(NpcDefence.Caps(galaxySys, b, h.Owner, h.Protected), factor);
            var output = NpcDefence.Output(galaxySys, b, h.Protected, factor);
            var n = NpcDefence.Step(h, caps, output, now, fought);
            // Step hands back the same instance when nothing was built or lost.
            if (ReferenceEquals(n, h))
            {
                // No progress: quiet until the next unit can be bought.
                if (!fought)
                {
                    // A fought body is never cached, so no quiet window outlives a siege.
                    _quiet[(system, b.Id)] = (h, factor, NpcDefence.QuietUntil(h, caps, output));
                }
                continue;
            }
            // Progress ends any quiet window at once.
            _quiet.Remove((system, b.Id));
            _changed[(system, b.Id)] = n;
            // Applied is true when the defences array itself was replaced, compared by reference.
            moved.Add((b.Id, n.Defences != h.Defences));
        }
        return moved;
    }

    /// <summary>Skip the per-body grid while the bodies are quiet - off only by the identity test.</summary>
    public bool SkipQuiet { get; set; } = true;

    /// <summary>How many body grids the quiet cache saved.</summary>
    public long QuietSkips { get; private set; }

    // When each body's grid next has work - valid only while the body's holding (reference)
    // and the supply factor stay as they were.
    private readonly Dictionary<(uint, uint), (Holding Holding, double Factor, double Until)> _quiet = new();

        /// <summary>Load a persisted holding.</summary>
        public void Load(Holding h)
        {
            var guarded = Guarded(h.System, h.Body);
            // Protection is recomputed from current rules and forts on load, so a saved flag
            // cannot outlast its cause.
            _changed[(h.System, h.Body)] = h.Protected == guarded ? h : h with { Protected = guarded };
        }

    /// <summary>
    /// Carry the changes onto a shared book and tell the state about each flip. The sync
    /// set is the one this book has changed - not a rescan of the galaxy, which is what
    /// this exists to stop.
    /// </summary>
    public void Sync(GalaxyState state)
    {
        // From here on this book's holding flips report to the shared state.
        State = state;
        foreach (var h in _changed.Values)
        {
            // A shelter's seize-back is a market's truth, not the galaxy's - the system record
            // still names its planted faction once claim-back ends, so a launch snapshot that
            // compares against it would see the flag return and re-plant the shelter. §16.16.
            if (Shelters.IsShelterBody(h.Body))
            {
                continue;
            }
            // Entries are written only where the owner differs from launch. A holding back with
            // its launch owner writes nothing, and this does not remove any earlier entry.
            var launch = Launch(h.System, h.Body);
            if (launch is not null && launch.Owner != h.Owner)
            {
                state.Holdings[(h.System, h.Body)] = Name(h.Owner);
            }
        }
    }

        /// <summary>A holder as its stable name - §210 territory save format.</summary>
        public static string Name(Holder h) => h.Kind switch
        {
            HolderKind.Faction => h.Faction,
            HolderKind.Player => "player:" + h.Account.ToString("D"),
            _ => ""
        };

        /// <summary>
        /// Fields are excluded, so only public properties are serialized.
        /// </summary>
        public static string ToJson(Holding h) => JsonSerializer.Serialize(h, Json);
        public static Holding FromJson(string json)
            => JsonSerializer.Deserialize<Holding>(json, Json)
                ?? throw new InvalidDataException("Empty holding.");

    private static readonly JsonSerializerOptions Json = new() { IncludeFields = false };
    }
