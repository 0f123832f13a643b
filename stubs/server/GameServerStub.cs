// Stand-in for the game server. The real server is not part of this project; this plain program
// answers what So.ClientCore's GameClient needs to connect and play, on loopback only:
//   - a LiteNetLib NetManager behind So.Link's ServerLinkLayer, over a key pair whose public half
//     is registered where a local client looks (LinkKeys.Local);
//   - the connect request: a connect token (checked offline against the sign-in stand-in's key,
//     or the dev token), then the pilot name or an invite code; a refusal names its reason;
//   - reliable messages through So.Protocol.Wire: Hello -> Welcome, SectorInfo, ShipFit, Wallet,
//     SkillSheet, and AdminStatus to staff; Ping -> Pong; a command -> CommandReceipt; JumpRequest ->
//     JumpStatus; ChatSay -> ChatLine; BugReport -> CommandReceipt; StartOverRequest -> StartOverManifest,
//     and its confirm with the manifest's stamp wipes the pilot (the connection ends "pilot_reset");
//     MarketQuery -> MarketView of the docked station's So.Sim market; BarCommand -> BarView of the
//     docked body's port bar as So.Sim's PortBars places it;
//   - a 30 Hz loop stepping one So.Sim SectorWorld per system with the players' ships, fed by
//     their input packets, sending unreliable snapshots through So.Sim.Net.SimPackets.
using System.Diagnostics;
using System.Net;
using LiteNetLib;
using LiteNetLib.Utils;
using So.Contracts;
using So.Link;
using So.Protocol;
using So.Sim;
using So.Sim.Combat;
using So.Sim.Competitions;
using So.Sim.Economy;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Net;
using So.Sim.Social;
using So.Sim.World;
using So.Stub.Sso;
using SimBodyKind = So.Sim.World.BodyKind;
using WireBodyKind = So.Contracts.BodyKind;

namespace So.Stub.Server;

public sealed class GameServerStub : IDisposable
{
    public const int TickRate = 30;
    /// <summary>A snapshot every third tick: ten a second.</summary>
    public const int SnapshotEvery = 3;
    /// <summary>How long a jump charges before the ship leaves.</summary>
    public const int ChargeTicks = 150;

    sealed class Player
    {
        public required NetPeer Peer { get; init; }
        public required string Name { get; init; }
        public Guid Session { get; } = Guid.NewGuid();
        public bool Welcomed;
        public string Origin = "sol";
        public uint SystemId;
        public ShipId Ship;
        public InputBuffer Inputs = new();
        public SnapshotHistory Sent = new();
        public long Ack;
        public uint Target;
        public ShipInput LastInput;
        public uint JumpTo;
        public long DepartTick = -1;
        public long StartOverStamp;
        public readonly List<(object Asked, long Due)> Later = [];
    }

    readonly LinkKeyPair _key;
    readonly byte[]? _ssoKey;
    readonly string? _devToken;
    readonly HashSet<string> _invites;
    readonly HashSet<string> _staff;
    readonly NetManager _net;
    readonly Galaxy _galaxy = Galaxy.Launch;
    readonly Dictionary<int, Player> _players = [];
    readonly Dictionary<uint, SectorWorld> _worlds = [];
    readonly byte[] _packet = new byte[64 * 1024];
    readonly Thread _loop;
    volatile bool _stop;
    long _lineId;
    long _stamps;

    /// <summary>The loopback port the server listens on.</summary>
    public int Port { get; }

    /// <summary>The server's tick: every system's sector stands at it.</summary>
    public long Tick { get; private set; }

    /// <param name="port">0 picks a free loopback port.</param>
    /// <param name="key">The link key pair; a fresh one when not given.</param>
    /// <param name="ssoKey">The sign-in stand-in's signing key; connect tokens it signed are accepted.</param>
    /// <param name="devToken">A token accepted as it is (the dev token file's).</param>
    /// <param name="invites">Invite codes accepted in place of a token.</param>
    /// <param name="staff">Pilot names told they are staff (an admin, not yet elevated).</param>
    public GameServerStub(int port = 0, LinkKeyPair? key = null, byte[]? ssoKey = null,
        string? devToken = null, IEnumerable<string>? invites = null, IEnumerable<string>? staff = null)
    {
        _key = key ?? LinkKeyPair.Generate();
        _ssoKey = ssoKey;
        _devToken = devToken;
        _invites = new HashSet<string>(invites ?? [], StringComparer.Ordinal);
        _staff = new HashSet<string>(staff ?? [], StringComparer.Ordinal);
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

    void Run()
    {
        var clock = Stopwatch.StartNew();
        long steps = 0;
        while (!_stop)
        {
            _net.PollEvents();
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
        string? who = Admit(token, secret);
        if (who is null)
        {
            var refusal = new NetDataWriter();
            refusal.Put("account_required");
            request.Reject(refusal);
            return;
        }
        var peer = request.Accept();
        _players[peer.Id] = new Player { Peer = peer, Name = who };
    }

    /// <summary>The pilot's name when the request may play, else null: an invite code plays as a
    /// guest; a signed-in or dev token plays under the pilot name sent with it.</summary>
    string? Admit(string token, string? secret)
    {
        if (secret != null && _invites.Contains(secret)) return "Guest";
        string? account = _ssoKey is null ? null : SsoStub.PlayerOf(token, _ssoKey, DateTimeOffset.UtcNow);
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
                Enter(p, Galaxy.SolId, Galaxy.SolSpawn + Galaxy.SpawnGridOffset(p.Peer.Id));
                if (_staff.Contains(p.Name))
                    Send(p, new AdminStatus { Role = AdminRole.Admin });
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
            Send(p, new CommandReceipt { CommandId = id, Accepted = true });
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
            case MarketQuery or BarCommand:
                // Asked at the dock the client's flight already stands at: answered when the sector reaches its
                // tick, the tick after the last input heard (the input of the frame that asked may come behind it).
                p.Later.Add((message, p.Inputs.ClientTick + 1));
                break;
        }
    }

    /// <summary>The station's answers to what was asked by the tick the sector has reached.</summary>
    void Answer(Player p)
    {
        while (p.Later is [var (asked, due), ..] && due <= Tick)
        {
            p.Later.RemoveAt(0);
            if (asked is BarCommand) Send(p, Bar(p));
            else if (Docked(p) is { } spec) Send(p, Board(p, spec));
        }
    }

    /// <summary>The market of the station the player is docked at; null away from one.</summary>
    MarketSpec? Docked(Player p)
    {
        uint body = _worlds[p.SystemId].GetPilot(p.Ship).DockedBody;
        return MarketBuilder.Cached(_galaxy, EconomyCatalog.Default).FirstOrDefault(m => m.SystemId == p.SystemId && m.BodyId == body);
    }

    /// <summary>The station's board at its opening prices, as So.Sim's market quotes them to this pilot.</summary>
    MarketView Board(Player p, MarketSpec spec)
    {
        var market = new Market(spec);
        return new MarketView
        {
            SystemId = spec.SystemId, BodyId = spec.BodyId, Class = (MarketClassCode)spec.Class,
            Lines = [.. spec.Lines.Select((line, i) => new MarketLine
            {
                Commodity = line.Commodity.Id, Ask = market.AskOf(i), Bid = market.BidPerTonne(i, p.Session, 0, 1),
                Demand = market.Demand(i, p.Session), Stock = market.Stock(i), Trend = market.Trend(i),
            })],
            HoldCapacity = _worlds[p.SystemId].GetFit(p.Ship).Stats.CargoCapacity, SaleFee = EconomyCatalog.Default.SaleFee,
        };
    }

    /// <summary>The bar of the body the player is docked at: the joint PortBars rolls for its market
    /// and faction, with the round's card; none where it rolls none.</summary>
    BarView Bar(Player p)
    {
        uint body = _worlds[p.SystemId].GetPilot(p.Ship).DockedBody;
        string faction = Factions.OfSystem(_galaxy.Find(p.SystemId)) ?? "";
        var kind = Docked(p) is { } spec && PortBars.Rolls(spec.Class, faction, p.SystemId, body) ? PortBars.KindFor(faction) : default;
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

    /// <summary>Puts the player's ship into a system and tells the client all it starts from.</summary>
    void Enter(Player p, uint systemId, Vec2 at)
    {
        var world = WorldOf(systemId);
        var fit = Fit.Starter;
        p.SystemId = systemId;
        p.Ship = world.Spawn(new ShipState(at, Vec2.Zero, 0, 0), fit.Defenses, fit);
        p.Inputs = new InputBuffer();
        p.Sent = new SnapshotHistory();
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
        Send(p, new Wallet());
        Send(p, new SkillSheet());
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
        NoDock = b.NoDock || b.Landing != LandingClass.Port,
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
        foreach (var body in system.SimBodies()) world.AddBody(body);
        world.SetOrbits(system.Orbits, 0);
        foreach (var well in system.Wells) world.AddWell(well);
        foreach (var star in system.Stars) world.AddStar(star);
        foreach (var field in system.Fields) world.AddZone(field);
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
        _worlds[p.SystemId].Despawn(p.Ship);
        p.DepartTick = -1;
        Enter(p, to.Id, to.ArrivalPoint(from, Tick));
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
            world.GetDefenses(p.Ship), flags, world.GetTarget(p.Ship), OwnDockedBody: pilot.DockedBody);
        int length = SimPackets.WriteSnapshot(_packet, snapshot, p.Sent, p.Ack);
        p.Peer.Send(_packet, 0, length, DeliveryMethod.Unreliable);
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
