// Stand-in for the game server. The real server is not part of this project; this plain program
// answers what So.ClientCore's GameClient needs to connect and play, on loopback only:
//   - a LiteNetLib NetManager behind So.Link's ServerLinkLayer, over a key pair whose public half
//     is registered where a local client looks (LinkKeys.Local);
//   - the connect request: a connect token (checked offline against the sign-in stand-in's key,
//     or the dev token), then the pilot name or an invite code; a refusal names its reason;
//   - reliable messages through So.Protocol.Wire: Hello -> Welcome, SectorInfo, ShipFit, Wallet,
//     SkillSheet, KnownSystems (the system and its lanes), TutorialProgress (a character id per
//     connection, its TutorialUpdate kept), and AdminStatus to staff; Ping -> Pong; a command ->
//     CommandReceipt; JumpRequest -> JumpStatus; ChatSay -> ChatLine; BugReport -> CommandReceipt; StartOverRequest -> StartOverManifest,
//     and its confirm with the manifest's stamp wipes the pilot (the connection ends "pilot_reset");
//     a player who signed in with the platform hears when the token runs out (SessionDeadline), and
//     SessionRenew -> SessionDeadline for the renewed token; AssistantAsk -> AssistantReply from
//     So.Assistant's own engine, and AssistantConfirm sends the confirmed plan's command on as any
//     command (AssistantCancel drops it); CrewCommand -> CrewView (So.Sim's crew rules: the seats, the docked port's hiring board, a hire
//     joining the roster); CraftingQuery -> CraftingView (the recipes the origin knows, the docked
//     market's facilities); JobBoardQuery -> JobBoard (the docked port's offer from So.Sim's job boards);
//     MarketQuery -> MarketView of the docked station's So.Sim market with the ore aboard; a sale of ore
//     (TradeOrder) -> TradeResult with the balance, and the MarketView after it; BarCommand -> BarView of the
//     docked body's port bar as So.Sim's PortBars places it;
//   - a 30 Hz loop stepping one So.Sim SectorWorld per system, with its asteroid fields, and the players'
//     ships, fed by their input packets, sending unreliable snapshots through So.Sim.Net.SimPackets that
//     carry the ore aboard and the rocks about the ship (new or changed ones first, each again before the
//     client forgets it, and the ones gone).
//   - what the real server sends on rules this stand-in does not keep (a job taken on, the fuel in
//     the tank, a protection timer, the roster's names) is sent to a pilot as given (Tell).
using System.Diagnostics;
using System.Net;
using LiteNetLib;
using LiteNetLib.Utils;
using So.Assistant;
using So.Contracts;
using So.Link;
using So.Protocol;
using So.Sim;
using So.Sim.Combat;
using So.Sim.Crafting;
using So.Sim.Crew;
using So.Sim.Economy;
using So.Sim.Encounters;
using So.Sim.Competitions;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Logistics;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.Social;
using So.Sim.World;
using So.Stub.Sso;
using SimBodyKind = So.Sim.World.BodyKind;
using WireBodyKind = So.Contracts.BodyKind;

namespace So.Stub.Server;

public sealed class GameServerStub : IDisposable
{
    public const int TickRate = SimConstants.SimulationTickHz;
    /// <summary>A snapshot every third tick: ten a second.</summary>
    public const int SnapshotEvery = 3;
    /// <summary>How long a jump charges before the ship leaves.</summary>
    public const int ChargeTicks = 150;
    /// <summary>What a new pilot's wallet holds, as So.Sim's player agents start (AgentWorld).</summary>
    public const long StartingCredits = 10000;
    /// <summary>How far about the ship a snapshot tells of rocks: as far as the client forgets the ones it is
    /// not told of again (GameClient.StaleAsteroidRange).</summary>
    const double RockRange = 4000;
    /// <summary>Ticks after which a rock is told of again; the client forgets one it has not heard of in 450.</summary>
    const long RockRefresh = 300;
    /// <summary>The most one rock (its id, five doubles, five bytes) and one gone rock's id take in a snapshot.</summary>
    const int RockBytes = 50, GoneBytes = 5;

    sealed class Player
    {
        public required NetPeer Peer { get; init; }
        public required string Name { get; init; }
        /// <summary>The platform account the connect token was issued to; null for the dev token or an invite.</summary>
        public string? Account { get; init; }
        public DateTimeOffset Expires;
        public Guid Session { get; } = Guid.NewGuid();
        public bool Welcomed;
        public string Origin = "sol";
        public uint SystemId;
        public ShipId Ship;
        public InputBuffer Inputs = new();
        public SnapshotHistory Sent = new();
        /// <summary>The rocks the client was told of, as told, and the tick it was told.</summary>
        public Dictionary<uint, (AsteroidView View, long Tick)> Rocks = [];
        public long Ack;
        public uint Target;
        public ShipInput LastInput;
        public uint JumpTo;
        public long DepartTick = -1;
        public long StartOverStamp;
        public long Credits = StartingCredits;
        /// <summary>The assistant's proposed plans awaiting the pilot's word, by plan id: their commands.</summary>
        public readonly Dictionary<Guid, object> Plans = [];
        /// <summary>The character this connection flies, and the tutorial it has done.</summary>
        public readonly Guid Character = Guid.NewGuid();
        public TutorialProgress Tutorial = new();
        /// <summary>The pilot's people as So.Sim's crew rules keep them.</summary>
        public EncounterAccount People = new();
        public readonly List<(object Asked, long Due)> Later = [];
    }

    readonly LinkKeyPair _key;
    readonly byte[]? _ssoKey;
    readonly string? _devToken;
    readonly HashSet<string> _invites;
    readonly HashSet<string> _staff;
    readonly OreHold _hold;
    readonly NetManager _net;
    readonly Galaxy _galaxy = Galaxy.Launch;
    readonly Dictionary<int, Player> _players = [];
    readonly Dictionary<uint, SectorWorld> _worlds = [];
    readonly Dictionary<(uint System, uint Body), Market> _markets = [];
    readonly AssistantEngine _assistant = new(HelpCorpus.Default, null);
    readonly JobBoards _boards = new(Galaxy.Launch, EconomyCatalog.Default, MarketBuilder.Cached(Galaxy.Launch, EconomyCatalog.Default), Galaxy.Launch.Seed);
    readonly byte[] _packet = new byte[64 * 1024];
    readonly System.Collections.Concurrent.ConcurrentQueue<(string Pilot, object Message)> _told = new();
    readonly Thread _loop;
    volatile bool _stop;
    long _lineId;
    long _stamps;

    /// <summary>The loopback port the server listens on.</summary>
    public int Port { get; }

    /// <summary>Raised, on the server's thread, with each command answered with its receipt.</summary>
    public event Action<object>? Answered;

    /// <summary>The server's tick: every system's sector stands at it.</summary>
    public long Tick { get; private set; }

    /// <param name="port">0 picks a free loopback port.</param>
    /// <param name="key">The link key pair; a fresh one when not given.</param>
    /// <param name="ssoKey">The sign-in stand-in's signing key; connect tokens it signed are accepted.</param>
    /// <param name="devToken">A token accepted as it is (the dev token file's).</param>
    /// <param name="invites">Invite codes accepted in place of a token.</param>
    /// <param name="staff">Pilot names told they are staff (an admin, not yet elevated).</param>
    /// <param name="hold">The ore a pilot's ship carries when it comes in; none when not given.</param>
    public GameServerStub(int port = 0, LinkKeyPair? key = null, byte[]? ssoKey = null,
        string? devToken = null, IEnumerable<string>? invites = null, IEnumerable<string>? staff = null, OreHold hold = default)
    {
        _key = key ?? LinkKeyPair.Generate();
        _ssoKey = ssoKey;
        _devToken = devToken;
        _invites = new HashSet<string>(invites ?? [], StringComparer.Ordinal);
        _staff = new HashSet<string>(staff ?? [], StringComparer.Ordinal);
        _hold = hold;
        var listener = new EventBasedNetListener();
        listener.ConnectionRequestEvent += OnRequest;
        listener.NetworkReceiveEvent += OnReceive;
        listener.PeerDisconnectedEvent += OnDisconnected;
        _net = new NetManager(listener, new ServerLinkLayer(_key)) { AutoRecycle = true };
        if (!_net.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, port))
            throw new InvalidOperationException($"The game server stand-in could not listen on port {port}.");
        Port = _net.LocalPort;
        LinkKeys.Register(Port, _key.Public);
        _loop = new Thread(Run) { IsBackground = true, Name = "game server stand-in" };
        _loop.Start();
    }

    public void Dispose()
    {
        _stop = true;
        _loop.Join();
        _net.Stop();
        LinkKeys.Unregister(Port, _key.Public);
    }

    /// <summary>Sends a pilot, by name, a message the real server sends on rules this stand-in does not keep:
    /// a job taken on, the fuel in the tank, a protection timer, the roster's names. Sent as given, on the
    /// server's own thread.</summary>
    public void Tell(string pilot, object message) => _told.Enqueue((pilot, message));

    void Run()
    {
        var clock = Stopwatch.StartNew();
        long steps = 0;
        while (!_stop)
        {
            _net.PollEvents();
            while (_told.TryDequeue(out var told))
                foreach (var p in _players.Values)
                    if (p.Welcomed && p.Name == told.Pilot) Send(p, told.Message);
            long due = clock.ElapsedMilliseconds * TickRate / 1000;
            // A stall is not made up for beyond a few ticks.
            if (due - steps > 4) steps = due - 4;
            if (steps < due)
            {
                steps++;
                Step();
                continue;
            }
            Thread.Sleep(1);
        }
    }

    // ---- connecting -------------------------------------------------------------------------

    void OnRequest(ConnectionRequest request)
    {
        string token = request.Data.TryGetString(out var t) ? t : "";
        string? secret = request.Data.TryGetString(out var s) && s.Length > 0 ? s : null;
        string? who = Admit(token, secret, out string? account);
        if (who is null)
        {
            var refusal = new NetDataWriter();
            refusal.Put("account_required");
            request.Reject(refusal);
            return;
        }
        var peer = request.Accept();
        _players[peer.Id] = new Player { Peer = peer, Name = who, Account = account, Expires = account is null ? default : SsoStub.ExpiresOf(token) };
    }

    /// <summary>The pilot's name when the request may play, else null: an invite code plays as a
    /// guest; a signed-in or dev token plays under the pilot name sent with it.</summary>
    string? Admit(string token, string? secret, out string? account)
    {
        account = null;
        if (secret != null && _invites.Contains(secret)) return "Guest";
        account = _ssoKey is null ? null : SsoStub.PlayerOf(token, _ssoKey, DateTimeOffset.UtcNow);
        if (account is null && (_devToken is null || token != _devToken)) return null;
        string name = secret ?? account ?? "Pilot";
        return name.Length > 32 ? name[..32] : name;
    }

    void OnDisconnected(NetPeer peer, DisconnectInfo info)
    {
        if (!_players.Remove(peer.Id, out var p) || !p.Welcomed) return;
        _worlds[p.SystemId].Despawn(p.Ship);
    }

    // ---- messages -------------------------------------------------------------------------------

    void OnReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod method)
    {
        if (!_players.TryGetValue(peer.Id, out var p)) return;
        var bytes = reader.GetRemainingBytesSpan();
        if (method == DeliveryMethod.Unreliable)
        {
            InputPacket packet;
            try { packet = SimPackets.ReadInput(bytes); }
            catch (SimPacketException) { return; }
            p.Inputs.Receive(packet, Tick + 1);
            p.Ack = Math.Max(p.Ack, packet.AckSnapshotTick);
            p.Target = packet.Target;
            return;
        }
        object message;
        try { message = Wire.Decode(bytes); }
        catch (Exception e) when (e is ProtocolException or ArgumentException or IndexOutOfRangeException) { return; }
        Handle(p, message);
    }

    void Handle(Player p, object message)
    {
        switch (message)
        {
            case Hello hello when !p.Welcomed:
                if (hello.Origin.Length > 0) p.Origin = hello.Origin;
                Enter(p, Galaxy.SolId, Galaxy.SolSpawn + Galaxy.SpawnGridOffset(p.Peer.Id), _hold.Total, _hold);
                Send(p, p.Tutorial with { CharacterId = p.Character });
                if (_staff.Contains(p.Name))
                    Send(p, new AdminStatus { Role = AdminRole.Admin });
                if (p.Account != null) Send(p, Deadline(p, SessionRenewOutcome.Started));
                return;
            case Ping ping:
                Send(p, new Pong { ClientTimeMs = ping.ClientTimeMs, ServerTick = Tick });
                return;
        }
        if (!p.Welcomed) return;
        // Every command names itself and hears back that it was taken; a chat line's answer is the
        // line itself (the client files any receipt for one as a refusal); a start over's confirm is
        // answered below.
        if (message is not (ChatSay or StartOverRequest { Stamp: not 0 })
            && message.GetType().GetProperty("CommandId")?.GetValue(message) is Guid id && id != Guid.Empty)
        {
            Send(p, new CommandReceipt { CommandId = id, Accepted = true });
            Answered?.Invoke(message);
        }
        switch (message)
        {
            case BugReport report:
                // Filed for whoever runs the server; the report's answer is a receipt of its own.
                Console.WriteLine($"Bug report from {p.Name} ({report.Category}, {report.Context.SectorId}): {report.Description}");
                Send(p, new CommandReceipt { CommandId = Guid.NewGuid(), Accepted = true });
                break;
            case StartOverRequest { Stamp: 0 }:
                Send(p, StartOverManifest(p));
                break;
            case StartOverRequest confirm:
                bool current = confirm.Stamp == p.StartOverStamp;
                Send(p, new CommandReceipt { CommandId = confirm.CommandId, Accepted = current, Reason = current ? ReasonCode.None : ReasonCode.Stale });
                if (current)
                {
                    // The pilot is wiped: its ship goes with the connection, and the client signs in again.
                    var reason = new NetDataWriter();
                    reason.Put("pilot_reset");
                    p.Peer.Disconnect(reason);
                }
                break;
            case ChatSay say:
                var line = new ChatLine
                {
                    Kind = ChatKind.Player, Sender = p.Name, Text = say.Text, ServerTick = Tick,
                    SenderShipId = p.Ship.Value, LineId = ++_lineId,
                };
                foreach (var other in _players.Values)
                    if (other.Welcomed) Send(other, line);
                break;
            case JumpRequest jump:
                Send(p, Jump(p, jump));
                break;
            case SessionRenew renew when p.Account != null:
                Send(p, Renew(p, renew));
                break;
            case AssistantConfirm confirm when p.Plans.Remove(confirm.PlanId, out var command):
                Handle(p, command);
                break;
            case TutorialUpdate update:
                p.Tutorial = new TutorialProgress { Completed = update.Completed, TourAnswered = update.TourAnswered, CharacterId = p.Character };
                break;
            case AssistantCancel cancel:
                p.Plans.Remove(cancel.PlanId);
                break;
            case MarketQuery or BarCommand or AssistantAsk or CrewCommand or CraftingQuery or JobBoardQuery or TradeOrder { Sell: true }:
                // Asked where the client's flight already stands (at a dock, say): answered when the sector reaches
                // its tick, the tick after the last input heard (the input of the frame that asked may come behind it).
                p.Later.Add((message, p.Inputs.ClientTick + 1));
                break;
        }
    }

    /// <summary>The body the player's ship is docked at; 0 in flight.</summary>
    uint DockedAt(Player p) => WorldOf(p.SystemId).GetPilot(p.Ship).DockedBody;

    /// <summary>The pilot's crew after a command: the seats its hull gives, the hiring board of the port it
    /// is docked at, and a hire from that board joining the roster where there is room.</summary>
    CrewView Crew(Player p, CrewCommand command)
    {
        uint docked = DockedAt(p);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        int tier = WorldOf(p.SystemId).GetFit(p.Ship).Hull.Tier, seats = CrewRules.Seats(tier, 0, false);
        var board = docked == 0 ? [] : CrewRules.Board(p.SystemId, docked, p.Origin, now / 86_400, 0, 0, "", "",
            So.Sim.Social.Rates.Nph[Math.Clamp(tier, 0, 6)], [.. CrewRules.Members(p.People).Select(n => n.Key)], now);
        if (command.Kind == CrewCommandCode.Hire && board.Find(c => c.Key == command.Key) is { } hired
            && CrewRules.PlaceFor(p.People, seats) is { Length: > 0 } place)
        {
            CrewRules.Join(p.People, hired, place, now, "board");
            board.Remove(hired);
        }
        return new CrewView
        {
            Seats = seats, HullSeats = seats, Reserve = CrewRules.Reserve(seats), Docked = docked != 0, NowUnixSeconds = now,
            Members = [.. CrewRules.Living(p.People).Select(n => new CrewMemberInfo
            {
                Key = n.Key, Name = n.Name, Portrait = n.Crew.Portrait, Role = n.Crew.Role, People = n.Crew.People,
                Level = n.Crew.Level, Status = n.Crew.Status, Quirk = n.Crew.Quirk, JoinedUnixSeconds = n.Crew.Joined,
            })],
            Board = [.. board.Select(c => new CrewCandidateInfo
            {
                Key = c.Key, Name = c.Name, Portrait = c.Portrait, Role = c.Role, People = c.People, Level = c.Level,
                Fee = c.Fee, Quirk = c.Quirk, Source = c.Source, ExpiresUnixSeconds = c.Expires,
            })],
        };
    }

    /// <summary>What the workshop at the docked port offers: its market's facilities and the recipes the
    /// pilot's origin knows from the start.</summary>
    CraftingView Crafting(Player p)
    {
        uint docked = DockedAt(p);
        var catalog = CraftingCatalog.Default;
        var market = MarketAt(p.SystemId, docked)?.Spec;
        return new CraftingView
        {
            SystemId = p.SystemId, BodyId = docked, ServerTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Facilities = market is null ? [] : [.. catalog.FacilitiesAt(market.Class).Select(f => f.Id)],
            Known = [.. OriginRecipes.KnownFor(catalog, p.Origin, catalog.StarterRecipes.Select(r => r.Id))],
        };
    }

    /// <summary>The docked port's job board: this hour's offer.</summary>
    JobBoard Board(Player p)
    {
        uint docked = DockedAt(p);
        var here = MarketAt(p.SystemId, docked)?.Spec;
        var offer = here is null ? null : _boards.Offer(here, JobBoards.WindowAt(DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        return new JobBoard
        {
            SystemId = p.SystemId, BodyId = docked, MaxActive = JobRules.MaxActive,
            Offers = offer is null ? [] : [new JobInfo
            {
                Id = offer.Id, Kind = (JobKindCode)offer.Kind, IssuerSystem = offer.IssuerSystem, IssuerBody = offer.IssuerBody,
                TargetSystem = offer.TargetSystem, TargetBody = offer.TargetBody, Item = offer.Item, Quantity = offer.Quantity,
                Reward = offer.Reward, Deposit = offer.Deposit, DeadlineMinutes = offer.DeadlineMinutes, Tier = offer.Tier,
                Danger = offer.Danger, Status = JobStatusCode.Offered, Faction = offer.Faction, SiteX = offer.SiteX, SiteY = offer.SiteY,
                Grade = offer.Grade, PartySize = offer.PartySize, PlannerMinutes = offer.PlannerMinutes,
                TargetName = MarketAt(offer.TargetSystem, offer.TargetBody)?.Spec.Name ?? "",
            }],
        };
    }

    /// <summary>The station's answers to what was asked by the tick the sector has reached.</summary>
    void Answer(Player p)
    {
        while (p.Later is [var (asked, due), ..] && due <= Tick)
        {
            p.Later.RemoveAt(0);
            switch (asked)
            {
                case BarCommand: Send(p, Bar(p)); break;
                case MarketQuery when Docked(p) is { } market: Send(p, Board(p, market)); break;
                case TradeOrder sale when Docked(p) is { } market: Sell(p, market, sale); break;
                case AssistantAsk ask: Send(p, Answer(p, ask)); break;
                case CrewCommand crew: Send(p, Crew(p, crew)); break;
                case CraftingQuery: Send(p, Crafting(p)); break;
                case JobBoardQuery: Send(p, Board(p)); break;
            }
        }
    }

    /// <summary>The market of the station the player is docked at; null away from one.</summary>
    Market? Docked(Player p) => MarketAt(p.SystemId, DockedAt(p));

    /// <summary>The station's board, as So.Sim's market quotes it to this pilot.</summary>
    MarketView Board(Player p, Market market)
    {
        var spec = market.Spec;
        return new MarketView
        {
            SystemId = spec.SystemId, BodyId = spec.BodyId, Class = (MarketClassCode)spec.Class,
            Lines = [.. spec.Lines.Select((line, i) => new MarketLine
            {
                Commodity = line.Commodity.Id, Ask = market.AskOf(i), Bid = market.BidPerTonne(i, p.Session, 0, 1),
                Demand = market.Demand(i, p.Session), Stock = market.Stock(i), Trend = market.Trend(i),
            })],
            Hold = Hold(p), HoldCapacity = _worlds[p.SystemId].GetFit(p.Ship).Stats.CargoCapacity, SaleFee = EconomyCatalog.Default.SaleFee,
        };
    }

    /// <summary>The ore aboard, each by the commodity it sells as.</summary>
    CargoLine[] Hold(Player p)
    {
        var ore = _worlds[p.SystemId].GetOre(p.Ship);
        var economy = EconomyCatalog.Default;
        return [.. economy.Commodities.Where(c => economy.ForOre(c.OreType) == c && ore[c.OreType] > 1e-9)
            .Select(c => new CargoLine { Commodity = c.Id, Tonnes = ore[c.OreType] })];
    }

    /// <summary>A sale of ore aboard to the docked station's market at the price So.Sim's market quotes: the ore
    /// leaves the hold and the pay, less the sale fee, goes to the wallet; told with the board after it.</summary>
    void Sell(Player p, Market market, TradeOrder order)
    {
        var world = _worlds[p.SystemId];
        var economy = EconomyCatalog.Default;
        int line = market.Spec.IndexOf(order.Commodity);
        var ore = world.GetOre(p.Ship);
        if (line < 0 || economy.Find(order.Commodity) is not { } sold || economy.ForOre(sold.OreType) != sold) return;
        double tonnes = Math.Min(order.Tonnes, ore[sold.OreType]);
        if (!(tonnes > 1e-9)) return;
        var sale = market.QuoteSell(line, p.Session, tonnes, economy.SaleFee);
        market.ApplySell(line, p.Session, tonnes);
        world.SetCargo(p.Ship, world.Get(p.Ship).CargoMass - tonnes);
        world.SetOre(p.Ship, ore.Add(sold.OreType, -tonnes));
        p.Credits += sale.Net;
        Send(p, new TradeResult
        {
            CommandId = order.CommandId, Commodity = order.Commodity, Tonnes = tonnes, Sell = true,
            Credits = sale.Net, Fee = sale.Fee, Balance = p.Credits,
        });
        Send(p, Board(p, market));
    }

    /// <summary>The bar of the body the player is docked at: the joint PortBars rolls for its market
    /// and faction, with the round's card; none where it rolls none.</summary>
    BarView Bar(Player p)
    {
        uint body = DockedAt(p);
        string faction = Factions.OfSystem(_galaxy.Find(p.SystemId)) ?? "";
        var kind = Docked(p) is { } market && PortBars.Rolls(market.Spec.Class, faction, p.SystemId, body) ? PortBars.KindFor(faction) : default;
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), round = PortBars.RoundAt(now);
        var card = kind == default ? null : PortBars.Card(kind, p.SystemId, body, round);
        return new BarView
        {
            SystemId = p.SystemId, BodyId = body, Kind = (BarKindCode)kind, NowUnixSeconds = now,
            Round = round, RoundEndsUnixSeconds = (round + 1) * PortBars.RoundSeconds,
            Entrants = card?.Entrants ?? [], OddsMilli = card?.OddsMilli ?? [],
            StakeCap = Racing.CapFor(0), MinStake = Racing.MinStake,
            RumourPrices = PortBars.RumourPrices, StoryPrice = PortBars.StoryPrice, BuildCredits = PortBars.BuildCredits,
        };
    }

    /// <summary>What a start over would take from this pilot: the one ship it flies and where it began;
    /// the stamp its confirm must carry back.</summary>
    StartOverManifest StartOverManifest(Player p)
    {
        p.StartOverStamp = ++_stamps;
        return new StartOverManifest { Stamp = p.StartOverStamp, Origin = p.Origin, Ships = 1 };
    }

    /// <summary>A renewal: a fresh token for the same account moves the deadline to its expiry.</summary>
    SessionDeadline Renew(Player p, SessionRenew renew)
    {
        string? who = renew.RefreshRefused ? null : SsoStub.PlayerOf(renew.AccessToken, _ssoKey!, DateTimeOffset.UtcNow);
        var outcome = who is null ? SessionRenewOutcome.Refused
            : who != p.Account ? SessionRenewOutcome.WrongIdentity
            : SessionRenewOutcome.Renewed;
        if (outcome == SessionRenewOutcome.Renewed) p.Expires = SsoStub.ExpiresOf(renew.AccessToken);
        return Deadline(p, outcome);
    }

    static SessionDeadline Deadline(Player p, SessionRenewOutcome outcome) => new()
    {
        ExpiresInMs = (long)Math.Max(0, (p.Expires - DateTimeOffset.UtcNow).TotalMilliseconds), Outcome = outcome,
    };

    /// <summary>The assistant's answer to what the pilot typed, given by So.Assistant's engine from
    /// where the pilot is; a proposed plan's command is kept, under the ids the reply names, until
    /// the pilot confirms or cancels it.</summary>
    AssistantReply Answer(Player p, AssistantAsk ask)
    {
        var plan = _assistant.AnswerFast(ask.Text, Sees(p), ask.HelpOnly);
        var reply = plan.Reply with { RequestId = ask.RequestId };
        if (plan.Command is not { } command) return reply;
        reply = reply with { PlanId = Guid.NewGuid(), CommandId = Guid.NewGuid() };
        p.Plans[reply.PlanId] = Planner.WithCommandId(command, reply.CommandId);
        return reply;
    }

    /// <summary>What the assistant may know of a pilot: the system and its lanes, where the ship is
    /// docked, the wallet, the ore aboard, and the docked body's market.</summary>
    AssistantView Sees(Player p)
    {
        var world = _worlds[p.SystemId];
        var docked = DockedAt(p);
        var market = MarketAt(p.SystemId, docked);
        var economy = EconomyCatalog.Default;
        return new AssistantView
        {
            SystemId = p.SystemId, SystemName = _galaxy.Find(p.SystemId)!.Name,
            DockedBodyId = docked, DockedName = docked == 0 ? "" : world.Bodies.First(b => b.Id == docked).Name,
            Bodies = [.. world.Bodies.Where(b => b.Kind != SimBodyKind.Star).Select(b =>
                new ViewBody(b.Id, b.Name, b.Kind.ToString().ToLowerInvariant()) { HasMarket = MarketAt(p.SystemId, b.Id) is not null })],
            KnownSystems = [.. _galaxy.JumpNeighbours(p.SystemId).Append(p.SystemId)
                .Select(id => new ViewNamed(id.ToString(), _galaxy.Find(id)?.Name ?? ""))],
            RouteTo = to => _galaxy.JumpRoute(p.SystemId, to) is { Count: > 1 } route ? route.Skip(1).ToList() : null,
            Credits = p.Credits,
            Hold = Hold(p),
            HoldFree = world.GoodsRoom(p.Ship),
            Market = market is null ? [] : Board(p, market).Lines,
            SaleFee = economy.SaleFee,
            Items = [.. economy.Commodities.Select(c => new ViewNamed(c.Id, c.Name))],
        };
    }

    /// <summary>A body's market, built by So.Sim from the galaxy, or null where the body has none.</summary>
    Market? MarketAt(uint system, uint body)
    {
        if (_markets.TryGetValue((system, body), out var market)) return market;
        var spec = MarketBuilder.Cached(_galaxy, EconomyCatalog.Default).FirstOrDefault(m => m.SystemId == system && m.BodyId == body);
        return spec is null ? null : _markets[(system, body)] = new Market(spec);
    }

    JumpStatus Jump(Player p, JumpRequest request)
    {
        if (request.Cancel)
        {
            bool charging = p.DepartTick >= 0;
            p.DepartTick = -1;
            return new JumpStatus { State = charging ? JumpState.Cancelled : JumpState.Idle, DestinationSystemId = p.JumpTo };
        }
        var refusal = _galaxy.Find(request.DestinationSystemId) is null ? JumpRefusal.UnknownSystem
            : !_galaxy.JumpLinked(p.SystemId, request.DestinationSystemId) ? JumpRefusal.NoLane
            : JumpRefusal.None;
        if (refusal != JumpRefusal.None)
            return new JumpStatus { State = JumpState.Refused, DestinationSystemId = request.DestinationSystemId, Refusal = refusal };
        p.JumpTo = request.DestinationSystemId;
        p.DepartTick = Tick + ChargeTicks;
        return new JumpStatus { State = JumpState.Charging, DestinationSystemId = p.JumpTo, DepartTick = p.DepartTick };
    }

    /// <summary>Puts the player's ship into a system, with the cargo and ore it carries in, and tells the client
    /// all it starts from.</summary>
    void Enter(Player p, uint systemId, Vec2 at, double cargo, OreHold ore)
    {
        var world = WorldOf(systemId);
        var fit = Fit.Starter;
        p.SystemId = systemId;
        p.Ship = world.Spawn(new ShipState(at, Vec2.Zero, 0, cargo), fit.Defenses, fit);
        world.SetOre(p.Ship, ore);
        p.Inputs = new InputBuffer();
        p.Sent = new SnapshotHistory();
        p.Rocks = [];
        p.Ack = 0;
        p.Target = 0;
        p.Welcomed = true;
        var system = _galaxy.Find(systemId)!;
        Send(p, new Welcome
        {
            SessionId = p.Session, ServerTick = Tick, TickRate = TickRate, YourShipId = p.Ship.Value,
            OrbitClock = 0, Origin = p.Origin,
        });
        Send(p, new SectorInfo
        {
            Name = system.Name, SystemId = systemId, Security = system.Security, Faction = system.Faction,
            Bodies = [.. world.Bodies.Where(b => b.Kind != SimBodyKind.Star).Select(Info)],
        });
        Send(p, new ShipFit
        {
            ShipId = p.Ship.Value, HullId = fit.Layout.HullId,
            Modules = [.. fit.Layout.Entries.Select(e => new FittedModule { Socket = e.Socket, Module = e.Module })],
        });
        Send(p, new Wallet { Credits = p.Credits });
        Send(p, new SkillSheet());
        // The pilot's chart grows by the system entered and the lanes out of it.
        Send(p, new KnownSystems { SystemIds = [systemId, .. _galaxy.JumpNeighbours(systemId)], Added = true });
    }

    static BodyInfo Info(Body b) => new()
    {
        Id = b.Id, Name = b.Name, X = b.Position.X, Y = b.Position.Y, Radius = b.Radius,
        Kind = b.Kind switch
        {
            SimBodyKind.Moon => WireBodyKind.Moon,
            SimBodyKind.Station => WireBodyKind.Station,
            _ => WireBodyKind.Planet,
        },
        ProtectedRadius = b.KeepOut,
        NoDock = b.NoDock,
        Landing = b.Landing switch
        {
            LandingClass.Port => LandingCode.Port,
            LandingClass.Scenic => LandingCode.Scenic,
            _ => LandingCode.NoLanding,
        },
    };

    /// <summary>The sector of a system, built from the galaxy the client builds too.</summary>
    SectorWorld WorldOf(uint systemId)
    {
        if (_worlds.TryGetValue(systemId, out var world)) return world;
        var system = _galaxy.Find(systemId)!;
        world = new SectorWorld(Tick);
        foreach (var body in system.SimBodies()) world.AddBody(body with { NoDock = body.NoDock || body.Landing != LandingClass.Port });
        world.SetOrbits(system.Orbits, 0);
        foreach (var well in system.Wells) world.AddWell(well);
        foreach (var star in system.Stars) world.AddStar(star);
        foreach (var field in system.Fields) world.AddZone(field);
        foreach (var rocks in AsteroidFieldSpec.SectorFields(system)) world.AddField(rocks);
        world.Edge = system.Edge;
        return _worlds[systemId] = world;
    }

    void Send(Player p, object message) => p.Peer.Send(Wire.Encode(message), DeliveryMethod.ReliableOrdered);

    // ---- the tick -------------------------------------------------------------------------------

    void Step()
    {
        long next = Tick + 1;
        foreach (var (systemId, world) in _worlds)
        {
            var inputs = new Dictionary<uint, ShipInput>();
            foreach (var p in _players.Values)
            {
                if (!p.Welcomed || p.SystemId != systemId) continue;
                p.LastInput = p.Inputs.Take(next);
                inputs[p.Ship.Value] = p.LastInput;
                world.SetTarget(p.Ship, p.Target);
            }
            world.Step(id => inputs.GetValueOrDefault(id.Value, ShipInput.None));
        }
        Tick = next;

        foreach (var p in _players.Values)
            if (p.Welcomed && p.DepartTick >= 0 && Tick >= p.DepartTick) Arrive(p);
        foreach (var p in _players.Values)
            if (p.Welcomed) Answer(p);
        if (Tick % SnapshotEvery != 0) return;
        foreach (var p in _players.Values)
            if (p.Welcomed) SendSnapshot(p);
    }

    void Arrive(Player p)
    {
        var from = _galaxy.Find(p.SystemId)!;
        var to = _galaxy.Find(p.JumpTo)!;
        var (ore, cargo) = (_worlds[p.SystemId].GetOre(p.Ship), _worlds[p.SystemId].Get(p.Ship).CargoMass);
        _worlds[p.SystemId].Despawn(p.Ship);
        p.DepartTick = -1;
        Enter(p, to.Id, to.ArrivalPoint(from, Tick), cargo, ore);
        Send(p, new JumpStatus { State = JumpState.Arrived, DestinationSystemId = to.Id });
    }

    void SendSnapshot(Player p)
    {
        var world = _worlds[p.SystemId];
        var pilot = world.GetPilot(p.Ship);
        var flags = (pilot.Docked ? ShipFlags.Docked : ShipFlags.None)
            | (pilot.LastInteract ? ShipFlags.LastInteract : ShipFlags.None);
        var others = _players.Values
            .Where(o => o != p && o.Welcomed && o.SystemId == p.SystemId)
            .Select(o => new RemoteShip(o.Ship.Value, world.Get(o.Ship), o.LastInput, View(world, o.Ship)))
            .ToArray();
        // Before the client's first input there is no lead to measure: the slack it aims for.
        int slack = p.Inputs.ClientTick < 0 ? 2 : (int)Math.Clamp(p.Inputs.ClientTick - Tick, int.MinValue, int.MaxValue);
        var snapshot = new Snapshot(Tick, slack, p.Ship.Value, world.Get(p.Ship), others,
            world.GetDefenses(p.Ship), flags, world.GetTarget(p.Ship), OwnDockedBody: pilot.DockedBody, OwnOre: world.GetOre(p.Ship));
        // The rocks take what room the rest leaves in one datagram.
        int room = p.Peer.GetMaxSinglePacketSize(DeliveryMethod.Unreliable) - SimPackets.WriteSnapshot(_packet, snapshot, p.Sent, p.Ack);
        var (rocks, gone) = Rocks(p, world, world.Get(p.Ship).Position, room);
        int length = SimPackets.WriteSnapshot(_packet, snapshot with { Asteroids = rocks, GoneAsteroids = gone }, p.Sent, p.Ack);
        p.Peer.Send(_packet, 0, length, DeliveryMethod.Unreliable);
    }

    /// <summary>What a snapshot tells of rocks, in <paramref name="room"/> bytes: the ones told of that are gone;
    /// the rocks within <see cref="RockRange"/> the client has not been told of as they are, nearest first, then
    /// the ones told of longest ago, again before the client forgets them.</summary>
    (AsteroidView[] Rocks, uint[] Gone) Rocks(Player p, SectorWorld world, Vec2 at, int room)
    {
        uint[] gone = [.. p.Rocks.Keys.Where(id => world.FindAsteroid(id) is null).Take(Math.Max(0, room / GoneBytes))];
        foreach (uint id in gone) p.Rocks.Remove(id);
        room -= gone.Length * GoneBytes;
        long? Told(AsteroidView rock) => p.Rocks.TryGetValue(rock.Id, out var told) && told.View == rock ? told.Tick : null;
        AsteroidView[] rocks = [.. world.Asteroids.Where(a => (a.Position - at).Length < RockRange)
            .Select(a => new AsteroidView(a.Id, a.Position, a.Radius, a.Ore, a.Tonnes, a.StartTonnes))
            .Where(rock => !(Told(rock) > Tick - RockRefresh))
            .OrderBy(Told).ThenBy(rock => (rock.Position - at).Length)
            .Take(Math.Max(0, room / RockBytes))];
        foreach (var rock in rocks) p.Rocks[rock.Id] = (rock, Tick);
        return (rocks, gone);
    }

    static CombatView View(SectorWorld world, ShipId id)
    {
        var d = world.GetDefenses(id);
        var max = world.GetDefenseStats(id);
        var docked = world.GetPilot(id).Docked ? ShipFlags.Docked : ShipFlags.None;
        return new CombatView(CombatView.Share(d.Shield, max.ShieldMax), CombatView.Share(d.Armour, max.ArmourMax),
            CombatView.Share(d.Hull, max.HullMax), docked, world.GetTarget(id));
    }
}
