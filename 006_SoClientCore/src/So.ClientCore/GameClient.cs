using System.Buffers;
using System.Net;
using System.Text.Json;
using LiteNetLib;
using LiteNetLib.Utils;
using So.Contracts;
using So.Link;
using So.Protocol;
using So.Catalog;
using So.Sim;
using So.Sim.Flight;
using So.Sim.Fitting;
using So.Sim.Licences;
using So.Sim.Net;
using So.Sim.Mining;
using So.Sim.Languages;
using So.Sim.Skills;
using So.Sim.World;

namespace So.ClientCore;

public sealed partial class GameClient : IDisposable, IFleetControl
{
    private readonly HashSet<Guid> _adminCommands = [];

    public List<AdminNotice> AdminNotices { get; } = [];
    public IReadOnlyList<MagazineInfo> Magazines { get; private set; } = [];

    /// <summary>
    /// Each burst is stored with the time it was recorded.
    /// </summary>
    private readonly List<(long At, BurstInfo Burst)> _bursts = [];

    private readonly Dictionary<uint, CraftEntry> _craft = [];
    /// <summary>
    /// Chipped rocks are held in arrival order.
    /// </summary>
    readonly Queue<RockChipped> _chipped = new();
    /// <summary>
    /// Each owed fraction is stored with the time it was recorded.
    /// </summary>
    readonly Dictionary<uint, (double Fraction, long At)> _chipOwed = new();

    /// <summary>The catalogs as the public game data they are: this client's, loaded from
    /// what shipped, and what the server answered its hello with. Every rule here reads
    /// the set; every check against the code cut compares it to the server's.</summary>
    public CatalogSet Catalogs { get; private set; } = CatalogSet.Current;

    /// <summary>Chart notices since the last ListChartNotices, in the server's own order.</summary>
    private readonly List<ChartNotice> _chartNotices = [];
    private readonly List<ThroatReadingInfo> _readings = [];

    /// <summary>Every system this client has heard of. The first World names the home
    /// and its links only; map information travels after that, per system and revoked,
    /// rather than rediscovered as people fly around (Living-World Jump-Gate
    /// Architecture). Sent system by system because the web transport's sends carry no
    /// size beyond the buffer itself and a whole-map World reportet on web is cut down
    /// to the reachable links, so nothing learned by sinking a check could be told back.</summary>
    private readonly HashSet<uint> _edgeSystems = [];

    /// <summary>Each system's civilisation view, as this client has heard of it.</summary>
    private readonly Dictionary<uint, CivView> _civViews = [];
    private readonly Dictionary<(uint, uint), ColonyInfo> _colonies = [];
    private readonly List<ColonyReport> _colonyReports = [];

    private readonly ClientLinkLayer _linkLayer = new();
    // Writing goes into one buffer, allocation-free at input rate; the memory a send keeps is that one buffer.
    private readonly ProtoWriter _writer = new();
    private readonly byte[] _packet = new byte[64];
    /// <summary>
    /// The input, state and pilot buffers and the tick and target histories below are all sized
    /// History. They are kept parallel, one slot per remembered tick.
    /// </summary>
    private readonly ShipInput[] _inputs = new ShipInput[History];
    private readonly ShipState[] _states = new ShipState[History];
    private readonly PilotState[] _pilots = new PilotState[History];
    private readonly List<Body> _bodies = [];
    private IReadOnlyList<GravityWell> _wells = [];
    private IReadOnlyList<SpaceField> _zones = [];
    private int[] _orbitIndex = [];
    private Vec2[] _orbitAt = [];
    /// <summary>
    /// long.MinValue means orbits have not been placed for any tick yet.
    /// </summary>
    private long _orbitPlaced = long.MinValue;

    // The two Keplerian ticks of every orbiting body, overwritten per snapshot
    private Vec2[] _orbitPrev = [];
    private Vec2[] _orbitNow = [];
    private readonly List<Body> _drawnBodies = [];
    private readonly long[] _ticks = new long[History];
    private readonly uint[] _targetHistory = new uint[History];
    private Vec2[] _drawnFrom = [];
    private Vec2[] _drawnTo = [];
    private IReadOnlyList<StarBody> _stars = [];
    private int _lastSlack = TargetSlackTicks;
    private readonly Dictionary<uint, RemoteView> _remotes = [];
    public ReplayLog Replay { get; } = new();

    /// <summary>
    /// Held traffic waits here under link conditions. Due is a Clock reading in milliseconds, and
    /// items leave in queue order.
    /// </summary>
    private readonly Queue<(long Due, byte[] Bytes, DeliveryMethod Method)> _inbound = [];
    private readonly Queue<(long Due, byte[] Bytes, DeliveryMethod Method)> _outbound = [];
    public double TimeScale { get; private set; } = 1;

    // The last tick the TimeScale was adopted at, so a held message is not undone
    private long _clockStepGuard = long.MinValue;
    /// <summary>
    /// long.MinValue means no tick has had its wells read yet.
    /// </summary>
    private long _wellsAtTick = long.MinValue;

    public string SectorName { get; private set; } = "";
    /// <summary>
    /// This is half of long.MinValue rather than the minimum itself. Any tick up to long.MaxValue /
    /// 2 minus this value still fits in a long. Subtracting long.MinValue would overflow for any
    /// positive tick.
    /// </summary>
    private long _viewSentTick = long.MinValue / 2;
    private readonly SnapshotHistory _baselines = new();
    public IReadOnlyList<ProjectileView> Projectiles { get; private set; } = [];
    private readonly Dictionary<uint, AsteroidView> _asteroids = [];
    private readonly List<Asteroid> _rocks = [];
    /// <summary>
    /// This holds the last time each asteroid was seen, so rocks gone quiet can be listed as stale.
    /// </summary>
    private readonly Dictionary<uint, long> _asteroidSeen = [];
    private readonly List<uint> _staleRocks = [];
    private readonly HashSet<uint> _goneRocks = [];
    /// <summary>
    /// -1 means no sector has been entered yet.
    /// </summary>
    private long _sectorSince = -1;
    private readonly List<uint> _staleRemotes = [];
    private readonly Queue<AsteroidView> _brokenRocks = [];
    public IReadOnlyList<ScrapView> Scrap { get; private set; } = [];

    /// <summary>Turns client-side prediction of your own mining on and off, for
    /// comparison; on by default, and invisible except in latency.</summary>
    public bool PredictMining { get; set; } = true;

    // ice is spent the instant the keys go down, not a snapshot later
    readonly List<PredictedShot> _predictedShots = [];
    /// <summary>
    /// Shots the server has confirmed, kept apart from those still only predicted.
    /// </summary>
    readonly HashSet<uint> _confirmedShots = [];

    // driver-module cooldown, counted down locally between confirmations so the
    // overheat tint holds without asking the server every three seconds
    private int[] _driverCooldowns = new int[Fit.Starter.Drivers.Count];

    /// <summary>Every fit the server has told this client about, the pilot's own included.</summary>
    private readonly Dictionary<uint, Fit> _fits = [];

    /// <summary>Turning this off stops the ship being sent at all, including the stop an
    /// empty input sends when the pilot lets go. For a headless client, so the pilot the
    /// game teleports into it when its tutorial ends does not start to sail.</summary>
    public bool SendInputs { get; set; } = true;

    /// <summary>Names and faces the server has answered for; a face is overwritten
    /// the moment a snapshot carries a new skin, without asking again.</summary>
    private readonly Dictionary<uint, string> _names = [];
    private readonly Dictionary<uint, string> _faces = [];

    /// <summary>Profile looks the server has asked this client about. An empty
    /// face means a player (or multiplayer ghost) who has none; absent means not
    /// asked yet. No negative caching: a test expects removing the face to make
    /// the next request ask again.</summary>
    private readonly Dictionary<uint, (string Name, string Face)> _profileLooks = [];
    private readonly Dictionary<uint, NpcShipEntry> _npcs = [];

    private readonly List<ChatLine> _chat = [];
    private readonly HashSet<Guid> _chatCommands = [];
    /// <summary>
    /// A set has no order, so this queue keeps the order in which chat commands were added.
    /// </summary>
    private readonly Queue<Guid> _chatCommandOrder = [];
    private readonly SortedSet<uint> _known = [];
    private readonly List<uint> _route = [];
    // The canonical sector map and the origin this client proves among. Riverworld is a
    // mode of the ordinary game (One Universe), so it is not an origin and shares this
    // one map; the close-doors probe still keeps two realms apart. Assigned before the
    // connection opens, because the first World is read against it.
    public Galaxy Galaxy { get; init; } = Galaxy.Launch;
    public double Security { get; private set; } = 1;
    public string Faction { get; private set; } = "";
    private readonly Dictionary<uint, HiddenSiteInfo> _hidden = [];
    private readonly List<WatchAlert> _watchLog = [];

    public IReadOnlyList<HiddenSiteInfo> LastHiddenFinds { get; private set; } = [];

    /// <summary>The news of the place defences on this client's sector, in the
    /// order they happened. Read from the recent log that rides every snapshot
    /// the blockade exists in, so every crew present on that sector shows the
    /// same lines, offline in company and against the host alike.</summary>
    readonly List<CampNotice> _campNotices = [];
    readonly List<SpaceField> _siteStorms = [];
    /// <summary>
    /// uint.MaxValue stands for no system.
    /// </summary>
    private uint _echoSystem = uint.MaxValue;

    /// <summary>
    /// Ids in this set are kept as phantoms, apart from the live remotes.
    /// </summary>
    private readonly HashSet<uint> _phantoms = [];
    private readonly Dictionary<int, FaunaView> _faunaPacks = [];
    private readonly List<FaunaNotice> _faunaLog = [];
    private readonly List<FleetReport> _notices = [];
    private readonly HashSet<uint> _ownLive = [];
    private readonly HashSet<uint> _scanned = [];
    private Dictionary<uint, HeldName> _heldNames = [];
    private readonly List<HeldName> _heldIncoming = [];
    private readonly Dictionary<uint, PlaceLabel> _labelCache = [];
    private readonly Dictionary<uint, string> _nameCache = [];
    private readonly Dictionary<(uint, string), string> _bodyCache = [];
    private string _labelOrigin = "";
    private readonly Dictionary<uint, string> _whys = [];
    private readonly Dictionary<uint, HistorySiteInfo> _historySites = [];

    /// <summary>What this client last lost selling a hull, kept until the next one; read by the
    /// screen, which phrases it rather than receiving a message.</summary>
    public string LostHull { get; private set; } = "";

    /// <summary>Scripts this client has earned, by scrap and then partly. Kept between
    /// ascensions (Alien Languages); the server holds the authoritative copy.</summary>
    private readonly Dictionary<uint, AlienScript> _scripts = [];

    public IReadOnlyList<LanguageInfo> Languages { get; private set; } = [];

    public IReadOnlyDictionary<uint, PlaceName> PlaceNames { get; private set; } =
        new Dictionary<uint, PlaceName>();

    public IReadOnlyList<AlienTransmission> Transmissions { get; private set; } = [];
    // A star's drawn disc and the sign it lights with, learnt from the gravity wells and
    // never edited by the general ceiling
    public Dictionary<uint, double> StarDims { get; } = [];

    /// <summary>The additional name layers this system carries. One your script does not read
    /// scans as static; a pocket's glyphs are that scan's alone, never stored.</summary>
    public IReadOnlyList<NameLayer> NameLayersHere { get; private set; } = [];

    private readonly Dictionary<uint, NameLayer[]> _nameLayers = [];
    private readonly HashSet<uint> _layersAsked = [];
    private readonly Dictionary<uint, SignalReading> _signalReadings = [];
    private readonly Dictionary<uint, LightBeam> _beams = [];

    /// <summary>Which of four measured directions the beam is pointed along this tick,
    /// once it is lit; every other change of heading goes to the server.</summary>
    private int _lightAimSent = -1;
    private long _lightSentAt = long.MinValue;
    private IReadOnlyList<DarkZone> _dark = [];
    private IReadOnlyList<LightDroneView> _drones = [];

    /// <summary>Rocks this pilot had mined before, so a lode already worked does not
    /// credit twice (Deepest Living Lode).</summary>
    private readonly HashSet<uint> _lodeWorked = [];

    public JobInfo[] Jobs { get; private set; } = [];
    public StoryLineInfo[] Stories { get; private set; } = [];
    public So.Contracts.ShipmentInfo[] ShipmentLines { get; private set; } = [];
    private readonly List<AuctionNotice> _auctionNotices = [];
    private readonly List<InsuranceClaim> _claims = [];
    private readonly Dictionary<uint, long> _abandonedUntilMs = [];
    public BoardMemory SeenBoards { get; } = new();
    private readonly List<ServerNotice> _serverNotices = [];

    /// <summary>Every cosmetic mark the client has a drawing for, sent in welcome; never empty,
    /// since a server trimmed to nothing is an incompatible client, not an empty one (Cosmetic Marks).</summary>
    private readonly List<ArtKey> _artKeys = [];

    /// <summary>The marks on what is seen, kept as it was heard and dropped when nothing sends
    /// one anymore: a crep's code, and its ship's code apart from it, under the crep's name as a
    /// second and lesser fallback (Cosmetic Marks).</summary>
    private readonly Dictionary<(uint Entity, uint Ship), BodyMarkCode> _bodyMarks = [];
    public CollectorStatus Collector { get; private set; } = new();

    /// <summary>The mercy's cut timer, as the server last told it: open, and from what
    /// tick. Open means the guild is cutting; pay before then and you are free.</summary>
    public ShreddingNotice Shredding { get; private set; } = new();

    /// <summary>How many venues at each place one trip now reaches, as the server last told it
    /// when the pilot settled at a place (Jetmax Gateway Course).</summary>
    public SkimStatus Skim { get; private set; } = new();
    /// <summary>
    /// Ordinal comparison makes the keys exact and case-sensitive, so keys that differ only in case
    /// stay separate.
    /// </summary>
    private readonly Dictionary<string, PlansView> _plans = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ReadyToFlyView> _readyToFly = new(StringComparer.Ordinal);

    public HullTraining Training { get; private set; } = new();

    /// <summary>The clock the mark-expiry ages against, and the wake deadline a timed mark is
    /// waiting on; a test puts a synthetic a day on from both at once, exactly as it would for
    /// any monster, so an expired mark is watched with its owner gone rather than imitated.</summary>
    public TimeProvider RenewalClock { get; set; } = TimeProvider.System;
    private readonly HashSet<Guid> _reportCommands = [];

    /// <summary>A detour to reach a destination: jumps to this system first, in order;
    /// a destination is a furthest jump the outs are reachable from (Motion Graphs).</summary>
    private readonly List<uint> _routeVia = [];

    /// <summary>The order along the way to the destination: each point is reached
    /// before the next is aimed at, so a spine of symposia, trial corridors and cited
    /// gates is a walk rather than one jump. Riding the route counts the points
    /// through; the route through is all of them ahead, so the whole of it shows on
    /// the map rather than each point as it falls.</summary>
    private readonly List<uint> _waypoints = [];
    private readonly HashSet<uint> _fuelStops = [];

    /// <summary>The public lane catalogue the client saw with the world.</summary>
    public IReadOnlyList<KnownGateInfo> KnownGateList { get; private set; } =
        Array.Empty<KnownGateInfo>();

    /// <summary>The network's own edges, the outs the map draws both ways: from, to.</summary>
    public IReadOnlyList<(uint, uint)> RouteOuts { get; private set; } =
        Array.Empty<(uint, uint)>();

    /// <summary>Hidden lanes this pilot knows, for the map to draw as yours alone.</summary>
    public IReadOnlyList<(uint, uint)> HiddenLanes { get; private set; } =
        Array.Empty<(uint, uint)>();

    /// <summary>The scan each ship has been asked about, kept until asked again.</summary>
    private readonly Dictionary<uint, ShipScanReport> _shipScans = [];

    /// <summary>Ship id, or module id for a probe: when each target's lock
    /// expires, read to show how long remains and judged against.</summary>
    private readonly Dictionary<uint, long> _locks = [];

    /// <summary>The subsystem the next attempt tries first, chosen from the window.</summary>
    public HackSystemCode HackPick { get; set; } = HackSystemCode.Startup;

    private readonly List<DockPad> _pads = [];
    /// <summary>
    /// -1 matches no set of pads, so the first request always refills.
    /// </summary>
    private int _padsFor = -1;
    private readonly List<ShelterNotice> _shelterNotices = [];
    private readonly List<XpGain> _xpGains = [];

    /// <summary>Experience and unspent points from the progression snapshot; the server
    /// adds the XP and the client drops its cache so the new sheet is asked for once, every
    /// time, no matter how small the gain (Progress Report).</summary>
    public So.Sim.Skills.SkillSet Skills { get; private set; } = new(null!);

    /// <summary>
    /// Skill keys use the same exact, case-sensitive comparison.
    /// </summary>
    private readonly Dictionary<string, string> _selectedSkills = new(StringComparer.Ordinal);

    /// <summary>Pilots who can see the viewer's named First Pilot badge, by pilot, mapped to
    /// the badge and its name, both of them what the server computed when the snapshot arrived
    /// rather than anything this client decided (Fleet Register).</summary>
    private readonly Dictionary<uint, (string Key, string Name)> _badges = [];

    /// <summary>Pilots who can see a class badge, mapped to the grade's number; the
    /// client turns the number back into the grade's name when it draws the badge, so the
    /// render never judges a grade and the grade itself is what this stores (Fleet Register).</summary>
    private readonly Dictionary<uint, int> _grades = [];

    /// <summary>Licences with their votes in, kept so every member known to vote on one can
    /// show the count without asking; informational only, since the tallying and the credit
    /// both live on the server (Fleet Register).</summary>
    private readonly HashSet<uint> _returned = [];

    // Setlists: what this owner still holds, by song, and the titles that have
    // arrived since the last drain, in arrival order; the client plays the first and
    // holds the rest, which is accrued, never oblivious, and ends with roll credits.
    private readonly Dictionary<string, SongOwned> _songs = new(StringComparer.Ordinal);
    private readonly Queue<string> _songArrivals = new();

    /// <summary>The cue requests the server has pushed since the last drain, in arrival order;
    /// the client plays the first and holds the rest, the same accrual the arrivals get (Setlists).</summary>
    private readonly Queue<MusicCue> _musicCues = new();

    /// <summary>The music this client has brought from wherever it was launched; never
    /// confiscated, so a session zone credits songs played from outside Sound Test (Setlists).</summary>
    private readonly HashSet<string> _songsHeard = new(StringComparer.Ordinal);
    public StarOverlay StarOverlay { get; private set; } = StarOverlay.Empty;

    /// <summary>Sovereign contracts as this client heard of them, in the
    /// order the server said them, dedup'd against what was already told.
    /// Read by the panel: the rights and the consequence, said in full, while
    /// the patron is still deciding and cannot open the document.</summary>
    private readonly List<SovereignNotice> _sovereignLog = [];
    private readonly HashSet<Guid> _storeCommands = [];
    private readonly Dictionary<uint, ShipSkin> _shipSkins = [];
    private readonly Dictionary<Guid, StoreOrder> _orders = [];
    private readonly Dictionary<(uint System, uint Body), StationSkin> _stationSkins = [];
    private readonly List<GalaxyHeadline> _news = [];
    private Dictionary<uint, StrategicSystemInfo> _strategicSystems = [];
    private Dictionary<int, StrategicCivInfo> _civs = [];

    /// <summary>When the map as a whole was last asked for, so a shop overview can
    /// be asked once a minute rather than on every re-render.</summary>
    private DateTime _mapAsked = DateTime.MinValue;

    /// <summary>Scans this client has read, by kind level and system: enough to draw
    /// the map without asking, for as long as it lasts (World Scans).</summary>
    private readonly Dictionary<(ScanKindCode Kind, uint Level, uint System), KnownScan> _scans = [];

    /// <summary>Scans this client has read with a readiMade device, disguised or not,
    /// which address the system as a whole rather than the ring they point along (Charted Vectors).</summary>
    private readonly Dictionary<(ScanKindCode, uint, uint), ScanGear> _scanGear = [];

    /// <summary>When each ship's scan was asked for, so there is an interval between
    /// scans (Ship Scan): a ship scans what it sees, once, until the pilot
    /// asks for it again.</summary>
    private readonly Dictionary<uint, DateTime> _shipScanAt = [];

    private readonly Dictionary<uint, SurveyDataView> _surveyData = [];
    private readonly Dictionary<Guid, int> _surveyOre = [];
    private readonly Dictionary<(uint, int), SurveyDataView> _suggestions = [];
    private readonly Dictionary<(uint, int), DateTime> _surveyAsked = [];

    /// <summary>Warp points this client has ever heard of, so one hidden stops being
    /// heard of, for the route finder and the compendium alike (Surveying).</summary>
    private readonly HashSet<uint> _seamSeen = [];

    /// <summary>Warp's sighting, as the last reading said: zero when the rest is
    /// unknown this trip, and DARK (2) once the last stretch will take paying
    /// attention to. The closing seconds read as 2 as well, and a ring seen is the
    /// clue either way, so the client keeps its own memory (Warping in Revolt).</summary>
    public double BlindSight { get; private set; } = 1.0;

    /// <summary>Links formed with Tackle modules: the link, then the fork that watches it
    /// (Watching a lock). Council One's test run is the fork at either end.</summary>
    public IReadOnlyList<TackleLinkInfo> Links { get; private set; } = [];

    /// <summary>Holdings and claims as the server last sent them, for the TERRITORY screen
    /// (Living World Sovereign Claims): saying, not judging, in the client's own words.</summary>
    private readonly Dictionary<uint, TerritoryView> _territory = [];

    /// <summary>The common law's bulletins these panels had asked to see, in arrival
    /// order, marked read and made answerable once dealt with; what is arriving now
    /// comes from ActiveContracts (The Pay You Owe).</summary>
    private readonly List<TerritoryNotice> _territoryNotices = [];

    /// <summary>How much work was asked, how much was paid to whom, where. Filled in by
    /// TradeDeskInfo, and read directly by the sales table and the trade-demand note
    /// rather than asked for again, because both want data that arrives by itself anyway
    /// (the world, every commodity's overview) and the round trip would have to come
    /// before a number could be rendered, which a number never waits for.</summary>
    private readonly Dictionary<TradeDeskKind, TradeDeskView> _tradeDesk = [];

    /// <summary>Persistent prices rising again: a cost lapsed and the server has fallen
    /// back to standard, or the player has been quiet past the rule's limit. Said once,
    /// here, rather than by reading the rules booklet.</summary>
    private readonly List<PriceAlertNotice> _priceNotices = [];

    /// <summary>Expeditions known for what they are: a distress wave so far, with the
    /// system it left from, a sighting, position and when; judged fresh or stale when
    /// read. A third of a whisper that was never answered.</summary>
    readonly List<PocketSignal> _pocketSignals = [];
    readonly HashSet<uint> _pocketAnswered = [];

    /// <summary>Most recent wreck markings: position and when.</summary>
    private readonly Dictionary<(long Layer, long Id), (Vec2 Position, DateTime At)> _wreckMarks = [];
    private readonly List<SeenJump> _seenJumps = [];
    public GameClient(string host, int port, string token,
        string build = "so-client/0.1", LinkConditions? link = null,
        string? pilotName = null, string? inviteCode = null, string? origin = null,
        LinkPublicKey? linkKey = null, Guid? installId = null)
    {
        _build = build;
        // An empty Guid counts as no id and gets a fresh one, so Guid.Empty is never sent as an
        // install id.
        InstallId = installId is { } i && i != Guid.Empty ? i : Guid.NewGuid();
        _link = link;
        // The generator exists only when link conditions are given. It is seeded from them, so the
        // same seed drops the same frames in the same order.
        _linkRandom = link is null ? null! : new Random(link.Seed);
        var listener = new EventBasedNetListener();
        listener.PeerConnectedEvent += peer =>
        {
            // A new connection clears the last refusal's reason, so an old reason never describes
            // the current link.
            _peer = peer;
            DisconnectReason = null;
            var hello = new Hello
            {
                ProtocolVersion = 193,
                ClientBuild = build,
                InstallId = InstallId,
                Origin = origin ?? "sol",
                RealmStart = RealmStart,
                // Sent honestly: the hash already covers the sim rule as well as the
                // catalogs, so one comparison at the server catches a rule change too
                ContentHash = Catalogs.Hash,
                CatalogSerial = Catalogs.Serial,
                WorldHash = So.Sim.SimBuild.WorldHashOf(Galaxy),
                SimBuild = So.Sim.SimBuild.Id,
            };
            // A HelloEdit hook may replace the hello. A missing hook, or one that returns null,
            // sends the hello built here.
            Send(HelloEdit?.Invoke(hello) ?? hello);
        };
        listener.NetworkReceiveEvent += OnReceive;
        listener.PeerDisconnectedEvent += (_, info) =>
        {
            // The host says why in the data it refuses with
            var detail = info.AdditionalData is { } data && data.AvailableBytes > 0
                && data.TryGetString(out var text) ? $": {text}" : "";
            DisconnectReason = info.Reason + detail;
        };
        // AutoRecycle hands each reader back to the pool as soon as the receive handler returns,
        // so any bytes kept past the callback must be copied out first, as OnReceive does before
        // queuing.
        _net = new NetManager(listener, _linkLayer) { AutoRecycle = true };
        // Port 0 lets the system choose the local port. A local host binds the loopback addresses
        // only.
        if (IsThisPc(host))
            _net.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0);
        else
            _net.Start();
        var connect = new NetDataWriter();
        connect.Put(token);
        // A pilot name takes precedence over an invite code, and only one of them is ever written
        // after the token. With neither, the payload is the token alone.
        var secret = pilotName ?? inviteCode;
        if (secret != null) connect.Put(secret);

        // Too large to be delivered is too large to connect with: the host would never
        // even hear the request. Refused before an attempt, under a title that names the
        // cause rather than a handshake timeout.
        if (connect.Length + 107 + ConnectRequestHeader > 1432)
        {
            DisconnectReason = CredentialTooLarge;
            return;
        }
        // The host's real key, named beside the address the connect goes to: the payload
        // is encrypted to it and only it. A host running a build that holds no remembered
        // block can still be reached: the connect waits for its key, fetched over the
        // same unreliable channel the game uses, which then remembers it for next time.
        var expected = linkKey ?? (IsThisPc(host) ? LinkKeys.Local(port) : null);
        if (expected is not null)
        {
            _linkLayer.SetHost(expected);
            _net.Connect(host, port, connect);
        }
        else
        {
            // The payload is already built and sized, so the deferred connect sends exactly these
            // bytes once the key is known.
            _connectLater = (host, port, connect);
            _linkKeyFetch = LinkKeys.FetchOrRememberedAsync(host);
        }
    }

    /// <summary>Whether the host is this machine; the local link then starts on
    /// loopback instead of all interfaces.</summary>
    private static bool IsThisPc(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
        || (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip));
    private void OnReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod method)
    {
        // This span is valid only inside this callback. Deliver reads it synchronously, and the
        // delayed path copies it.
        var bytes = reader.GetRemainingBytesSpan();
        // With no link conditions, every frame is delivered at once and no loss is rolled. That is
        // also why _linkRandom may stay null.
        if (_link is null)
        {
            Deliver(bytes, method);
            return;
        }
        // Loss is an honesty probe, never an input to simulation correctness:
        // reliable traffic still learns the latency. An unreliable frame that lost
        // the race against a newler one is simply not delivered below either.
        if (Lost(method)) return;
        // The copy is needed because the span points into the recycled reader. Due is in Clock
        // milliseconds: received at 1000 with OneWayDelayMs 80, the frame is due at 1080. With a
        // constant delay the queue stays in arrival order.
        _inbound.Enqueue((Clock.ElapsedMilliseconds + _link.OneWayDelayMs, bytes.ToArray(), method));
    }

    /// <summary>
    /// NextDouble() * 100 falls in [0, 100), so LossPercent is on a 0 to 100 scale. 0 never drops
    /// and 100 always drops, and 5 drops about five frames in a hundred.
    /// </summary>
    private bool Lost(DeliveryMethod method) =>
        method == DeliveryMethod.Unreliable && _linkRandom.NextDouble() * 100 < _link!.LossPercent;
}
