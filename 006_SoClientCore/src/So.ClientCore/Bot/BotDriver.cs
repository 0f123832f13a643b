/*
 * Drives one ship from a decision-making brain: each tick Apply reads the client into a BotView
 * through Observe, hands it to Brain.Tick, and Execute turns the returned order into ShipInput
 * plus one-off requests such as trades, repair, refuel, jumps and target changes. Private fields
 * carry state between ticks: hit and blame tracking, dock-scoped latches reset when a new dock is
 * seen, and per-order latches reset when the order kind changes. Hold switches to a manual mode
 * where only a Steer destination is followed, and Release returns control. Pause and Hold clear
 * the same tracking fields so the next tick starts without stale state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using So.Contracts;
using So.Sim;
using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.World;

namespace So.ClientCore.Bot;

/// <summary>
/// Owns the brain for one session and turns its decisions into input.
/// </summary>
public sealed class BotDriver
{
    /// <summary>A threat pulls the ship off whatever it is doing.</summary>
    public const double DangerRange = 3000;

    /// <summary>How long the ship counts as under attack after the last hit.</summary>
    public const double AttackMemory = 10;
    /// <summary>
    /// Summed shield, armour and hull from the previous flying Observe; -1 means no baseline, so
    /// the first reading after construction, Pause or Hold is never counted as a hit.
    /// </summary>
    double _lastDefences = -1;
    /// <summary>
    /// Time of the last detected drop in defences; UnderAttack stays true for AttackMemory seconds
    /// after it.
    /// </summary>
    double _hitAt = double.MinValue;
    /// <summary>
    /// Start and latest time of a run of hits with nobody blamed. Example: unblamed hits at 10, 11
    /// and 12.5 give a span of 2.5 ≥ HazardAfter, so Hazard holds until 22.5; a gap over
    /// AttackMemory starts a new run, and any blamed hit clears it.
    /// </summary>
    double _unblamedSince = double.MinValue;
    double _lastUnblamedAt = double.MinValue;

    /// <summary>How long hits with nobody to blame must go on before they count as a hazard.</summary>
    public const double HazardAfter = 2;

    /// <summary>How far the assist's destination may drift before it is aimed again.</summary>
    const double Keep = 150;
    /// <summary>
    /// Ship blamed for the most recent hit, or 0; it is kept until the next hit is detected.
    /// </summary>
    uint _attacker;
    /// <summary>
    /// Dock-scoped state, reset in Observe whenever a different docked body id appears; the view
    /// counters snapshot ServicesViews and MarketViews on arrival so only replies received after
    /// docking are used.
    /// </summary>
    uint _dockedAt;
    int _servicesAtDock;
    int _marketAtDock;
    /// <summary>
    /// Throttle for service and market queries: at most one every 2 seconds and no more than 5 per
    /// dock.
    /// </summary>
    double _askedAt = double.MinValue;
    int _asksAtDock;
    bool _repairSent;
    bool _fuelSent;
    /// <summary>
    /// MarketViews value at which the last batch of sell trades went out, so each market reply
    /// triggers at most one batch.
    /// </summary>
    int _soldAtView = -1;
    /// <summary>
    /// Order kind executed on the previous tick; a change resets the latches below.
    /// </summary>
    BotOrderKind _lastKind = BotOrderKind.None;
    bool _jumpSent;
    /// <summary>
    /// Time the current order began, used by Pulse to time presses.
    /// </summary>
    double _pressFrom;
    BotMining _mining = BotMining.Off;
    bool _mineAsked;
    /// <summary>
    /// Asteroid chosen by the manual mining path; 0 when none.
    /// </summary>
    uint _manualRock;
    List<BotPlace> _belts = new();
    List<BotJump> _jumps = new();
    (uint System, double At) _placesFor = (uint.MaxValue, double.MinValue);

    public BotDriver(int seed = 1, int jumpAfter = 3)
    {
        // Order starts as None so it is set before any tick runs.
        Brain = new BotBrain(seed, jumpAfter);
        Progress = new BotProgress();
        Order = BotOrder.None;
    }

    /// <summary>The brain that decides what to do.</summary>
    public BotBrain Brain { get; }

    /// <summary>Tracks progression and acts while docked.</summary>
    public BotProgress Progress { get; }

    /// <summary>The order decided on the last tick.</summary>
    public BotOrder Order { get; private set; }

    /// <summary>Whether the brain is running.</summary>
    public bool Active => !Brain.Paused;

    /// <summary>Stops the brain and hands the helm back.</summary>
    public void Pause(GameClient? c, AutoMine autoMine, FlightAssistPilot assist)
    {
        Brain.Pause();
        if (c != null && autoMine.Engaged) autoMine.Toggle(c);
        assist.Disengage();
        Order = BotOrder.None;
        // Forgetting the dock makes Observe treat the current dock as new on resume, so services
        // and market are fetched again.
        _dockedAt = 0;
        // Without this, damage taken while paused would register as a fresh hit on the next
        // observation.
        _lastDefences = -1;
        // Forces Execute to see a kind change next time and reset its per-order latches.
        _lastKind = BotOrderKind.None;
        _manualRock = 0;
    }

    /// <inheritdoc cref="Pause"/>
    public void Resume() => Brain.Resume();

    /// <summary>The player is flying by hand while the bot waits.</summary>
    public bool Held { get; private set; }

    /// <summary>The last view decided upon, for the surface.</summary>
    public BotView? LastView { get; private set; }

    /// <summary>The ship is flying and badly damaged, threatened or under attack.</summary>
    public bool InDanger
    {
        get
        {
            var v = LastView;
            return v is { Online: true, Flying: true, Docked: false }
                && (v.Structure < 0.5 || v.HostileNear || v.UnderAttack);
        }
    }

    /// <summary>Whether the client is in a session with a ship in flight.</summary>
    public static bool InGame(GameClient? c) => c != null && c.Flying && c.InSession;

    /// <summary>Hands control to the player; the bot only follows a chosen destination.</summary>
    public void Hold(GameClient? c, AutoMine autoMine, FlightAssistPilot assist)
    {
        // Returning early keeps repeated calls from clearing a Steer chosen after the first Hold.
        if (Held) return;
        Held = true;
        Steer = null;
        if (c != null && autoMine.Engaged) autoMine.Toggle(c);
        assist.Disengage();
        Order = BotOrder.None;
        _dockedAt = 0;
        _lastDefences = -1;
        _lastKind = BotOrderKind.None;
        _manualRock = 0;
    }

    /// <summary>A destination chosen in the world.</summary>
    public BotOrder? Steer { get; set; }

    /// <summary>Gives control back to the bot.</summary>
    public void Release()
    {
        if (!Held) return;
        Held = false;
        Steer = null;
        // With no view, InDanger reads false until the next Observe.
        LastView = null;
        if (!Brain.Paused) Brain.Resume();
    }

    /// <summary>One tick of the body, returning the input to send on.</summary>
    public ShipInput Apply(GameClient c, ShipInput manual, AutoMine autoMine, FlightAssistPilot assist, double now)
    {
        // The brain still ticks on a view that carries only the time, and the player's input
        // passes through untouched.
        if (c == null || Brain.Paused)
        {
            Order = Brain.Tick(new BotView { Now = now });
            return manual;
        }
        if (Held)
        {
            // Observing while held keeps hit tracking and LastView current even though the brain
            // is not consulted.
            var h = Observe(c, autoMine, now);
            LastView = h;
            if (Steer is { } dest && h.Online && h.Flying)
            {
                Order = dest;
                // progression is false so Progress does not act while the player holds the helm.
                return Execute(c, dest, autoMine, assist, now, progression: false);
            }
            // Once the steer destination is gone, whatever the last order left engaged is undone a
            // single time.
            if (_lastKind != BotOrderKind.None)
            {
                if (_lastKind == BotOrderKind.Mine) StopMining(c, autoMine);
                assist.Disengage();
                _lastKind = BotOrderKind.None;
            }
            Order = BotOrder.None;
            if (manual.Thrust || manual.Turn != 0 || manual.Brake || manual.Fire || manual.Mine || manual.Afterburner) return manual;
            // With no keys pressed, the ship brakes above speed 1 rather than drifting.
            return ShipInput.None with { Brake = h.Flying && !h.Docked && h.Speed > 1.0 };
        }
        Order = Brain.Tick(Observe(c, autoMine, now));
        return Execute(c, Order, autoMine, assist, now);
    }

    /// <summary>What the client holds, as the brain reads it.</summary>
    public BotView Observe(GameClient c, AutoMine autoMine, double now)
    {
        // Online means a welcome was received and either no disconnect reason is set or the
        // connection is still up.
        bool online = c.Welcome != null && (c.DisconnectReason == null || c.Connected);
        // Offline or not flying yields a bare view; hit, dock and place tracking are left
        // untouched.
        if (!online || !c.Flying) return new BotView { Online = online, Flying = c.Flying, Now = now };
        uint me = c.Welcome!.YourShipId;
        var p = c.Predicted.Position;
        var permilles = c.OwnDefenses.Shield + c.OwnDefenses.Armour + c.OwnDefenses.Hull;
        // Any drop of the summed defences since the last reading counts as a hit. Blame goes first
        // to a remote targeting this ship with Firing set, then to the owner of a foreign
        // projectile within 400, then to the nearest remote targeting this ship.
        if (_lastDefences >= 0 && permilles < _lastDefences - 1e-6)
        {
            _hitAt = now;
            _attacker = 0;
            foreach (var r in c.Remotes)
                if (r.Combat.Target == me && (r.Combat.Flags & ShipFlags.Firing) != 0) { _attacker = r.Id; break; }
            if (_attacker == 0)
                foreach (var s in c.Projectiles)
                    if (s.Owner != me && (s.Position - p).Length < 400) { _attacker = s.Owner; break; }
            if (_attacker == 0)
                _attacker = c.Remotes.Where(r => r.Combat.Target == me)
                    .OrderBy(r => (r.Present.Position - p).Length).Select(r => r.Id).FirstOrDefault();
            // A blamed hit ends any unblamed run; an unblamed hit starts one if none is open or
            // the previous unblamed hit is older than AttackMemory.
            if (_attacker != 0) _unblamedSince = double.MinValue;
            else if (_unblamedSince == double.MinValue || now - _lastUnblamedAt > AttackMemory) _unblamedSince = now;
            if (_attacker == 0) _lastUnblamedAt = now;
        }
        _lastDefences = permilles;
        bool hostile = false;
        foreach (var r in c.Remotes)
            if (TargetLocks.Locks(c, r) && (r.Present.Position - p).Length < DangerRange) { hostile = true; break; }
        var f = c.OwnFit.Defenses;
        // Shields are left out. Example: armour 30 and hull 50 of 100 + 100 give 0.4; a fit with
        // no armour or hull maximum reads 1.
        double structure = f.ArmourMax + f.HullMax > 0
            ? Math.Min(1, (c.OwnDefenses.Armour + c.OwnDefenses.Hull) / (f.ArmourMax + f.HullMax)) : 1;
        var dock = c.DockedBody;
        if (dock.HasValue && dock.Value.Id != _dockedAt)
        {
            _dockedAt = dock.Value.Id;
            _servicesAtDock = c.ServicesViews;
            _marketAtDock = c.MarketViews;
            _repairSent = _fuelSent = false;
            _soldAtView = -1;
            _askedAt = double.MinValue;
            _asksAtDock = 0;
        }
        // Clearing on undock makes re-docking at the same body count as a new dock.
        if (!dock.HasValue) _dockedAt = 0;
        // Replies are accepted only if they arrived after docking and name the current system and
        // body, so a stale reply from another station is ignored.
        var services = dock is { } here && c.ServicesViews > _servicesAtDock && c.Services is { } sv
            && sv.SystemId == c.SystemId && sv.BodyId == here.Id ? sv : null;
        var market = dock is { } buyer && c.MarketViews > _marketAtDock && c.Market is { } mv
            && mv.SystemId == c.SystemId && mv.BodyId == buyer.Id ? mv : null;
        // Keeps asking while either reply is missing, within the throttle.
        if (dock.HasValue && (services == null || market == null)
            && now - _askedAt > 2 && _asksAtDock < 5)
        {
            _askedAt = now;
            _asksAtDock++;
            if (services == null) c.QueryServices();
            if (market == null) c.QueryMarket();
        }
        // Mined tonnes in the hold are split by whether the market shows a positive bid for that
        // commodity.
        double sellable = 0, unsellable = 0;
        if (market != null)
        {
            foreach (var line in market.Hold)
            {
                if (!IsMined(line.Commodity) || line.Tonnes <= 1e-6) continue;
                if (market.Lines.Any(l => l.Commodity == line.Commodity && l.Bid > 0))
                    sellable += line.Tonnes;
                else unsellable += line.Tonnes;
            }
        }
        var hull = c.Hull;
        RefreshPlaces(c, now);
        // A zero cargo capacity reads as a full hold; NeedsFuel ignores a free refuel while
        // docked, and RockInReach is only checked in flight.
        return new BotView
        {
            Online = true, Flying = true, Now = now, SystemId = c.SystemId, Position = p, Speed = c.Predicted.Speed,
            Docked = dock.HasValue, DockedAt = dock?.Id ?? 0,
            DockedName = dock is { } docked ? ClientText.Name(docked.Name) : "",
            Dockable = c.DockableBody?.Id ?? 0,
            Structure = structure,
            Cargo = hull.CargoCapacity > 0 ? c.Predicted.CargoMass / hull.CargoCapacity : 1,
            Helpless = c.OwnHelpless,
            HostileNear = hostile,
            UnderAttack = now - _hitAt < AttackMemory,
            Attacker = _attacker,
            Hazard = _attacker == 0 && _unblamedSince != double.MinValue
                && now - _lastUnblamedAt < AttackMemory && _lastUnblamedAt - _unblamedSince >= HazardAfter,
            RockInReach = dock == null && AutoMine.Pick(c, p) != 0,
            Mining = _mining,
            ServicesKnown = services != null,
            MarketKnown = market != null,
            NeedsRepair = services != null && services.RepairCost > 0,
            NeedsFuel = c.Fuel is { } full && full.Capacity - full.Fuel > 1e-6 && (dock == null || full.PricePerUnit > 0),
            Sellable = sellable, Unsellable = unsellable,
            FuelJumps = c.FuelJumps, JumpCharging = c.JumpCharging,
            JumpRefused = c.Jump is { State: JumpState.Interdicted or JumpState.Failed },
            Belts = _belts, Ports = Ports(c), Jumps = _jumps,
        };
    }

    /// <summary>
    /// Belts and jumps are rebuilt when the system changes or 5 seconds pass; ports are rebuilt on
    /// every Observe.
    /// </summary>
    void RefreshPlaces(GameClient c, double now)
    {
        if (_placesFor.System == c.SystemId && now - _placesFor.At < 5) return;
        _placesFor = (c.SystemId, now);
        _belts = Belts(c);
        _jumps = Jumps(c);
    }

    /// <summary>Ore and ice are what the bot will sell.</summary>
    public static bool IsMined(string commodity) =>
        commodity.StartsWith("ore.", StringComparison.Ordinal) || commodity.StartsWith("ice.", StringComparison.Ordinal);

    /// <summary>
    /// Progress is installed as the brain's hook on first use and updated each tick unless
    /// progression is false.
    /// </summary>
    ShipInput Execute(GameClient c, BotOrder order, AutoMine autoMine, FlightAssistPilot assist, double now, bool progression = true)
    {
        Brain.Hook ??= Progress;
        if (progression) Progress.Update(c, Brain, now);
        var input = ShipInput.None;
        if (order.Kind != _lastKind)
        {
            if (_lastKind == BotOrderKind.Mine) StopMining(c, autoMine);
            // The flight assist survives a change between TravelTo and Dock so an approach in
            // progress is not restarted.
            if (order.Kind is not (BotOrderKind.TravelTo or BotOrderKind.Dock)) assist.Disengage();
            // Entering a new kind re-arms the jump request, restarts the press timing and, for
            // Mine, forgets the previous mining result.
            _jumpSent = false;
            _pressFrom = now;
            if (order.Kind == BotOrderKind.Mine) { _mining = BotMining.Off; _mineAsked = false; }
            _lastKind = order.Kind;
        }
        switch (order.Kind)
        {
            case BotOrderKind.None:
                return ShipInput.None;
            case BotOrderKind.Halt:
                if (autoMine.Engaged) autoMine.Toggle(c);
                assist.Disengage();
                return input with { Brake = c.DockedBody == null && c.Predicted.Speed > 1.0 };
            case BotOrderKind.Launch:
                // Interact is pulsed only while docked.
                return input with { Interact = c.DockedBody != null && Pulse(now) };
            case BotOrderKind.TravelTo:
                return Travel(c, order.At, order.Stop, assist);
            case BotOrderKind.Dock:
                // Once the ordered body is dockable, the ship brakes and pulses Interact; until
                // then it flies to the body's current position, falling back to order.At when the
                // body is not listed.
                if (c.DockableBody is { } d && d.Id == order.Id)
                {
                    assist.Disengage();
                    return Defend(c, input with { Brake = true, Interact = Pulse(now) }, order.Defend);
                }
                var at = order.At;
                foreach (var b in c.Bodies) if (b.Id == order.Id) at = b.Position;
                return Defend(c, Travel(c, at, order.Stop, assist), order.Defend);
            case BotOrderKind.Mine:
                return Mine(c, autoMine, input);
            case BotOrderKind.Sell:
                // Sells every mined commodity with a positive bid once per market reply, at limit
                // price 0.
                if (c.Market is { } m && c.MarketViews != _soldAtView)
                {
                    _soldAtView = c.MarketViews;
                    foreach (var line in m.Hold)
                        if (IsMined(line.Commodity) && line.Tonnes > 1e-6
                            && m.Lines.Any(l => l.Commodity == line.Commodity && l.Bid > 0))
                            c.Trade(line.Commodity, line.Tonnes, sell: true, limitPrice: 0);
                }
                return input;
            case BotOrderKind.Repair:
                // Repair and refuel latches are cleared only when a new dock is seen, so each is
                // sent once per dock.
                if (!_repairSent) { _repairSent = true; c.Repair(); }
                return input;
            case BotOrderKind.Refuel:
                if (!_fuelSent) { _fuelSent = true; c.Refuel(0); }
                return input;
            case BotOrderKind.Jump:
                // The jump is requested once per Jump order and not while a jump is charging; the
                // ship brakes meanwhile.
                if (!_jumpSent && !c.JumpCharging) { _jumpSent = true; c.RequestJump(order.Id); }
                return input with { Brake = c.Predicted.Speed > 1.0 };
            default:
                return input;
        }
    }

    /// <summary>
    /// True for the first 0.3 of every 1.5 seconds since the order began. Example: start 10, now
    /// 10.2 gives true, 10.5 false, 11.6 (1.6 % 1.5 = 0.1) true again.
    /// </summary>
    bool Pulse(double now) => ((now - _pressFrom) % 1.5) < 0.3;

    /// <summary>
    /// With Approach unlocked, the assist flies and is re-aimed only if disengaged, missing a
    /// destination, off by more than Keep, or using a range more than 1 away from max(1, stop).
    /// </summary>
    static ShipInput Travel(GameClient c, Vec2 at, double stop, FlightAssistPilot assist)
    {
        if (FlightAssistPilot.Unlocked(c, AssistMode.Approach))
        {
            if (!assist.Engaged || assist.Destination is not { } d || (d - at).Length > Keep
                || Math.Abs(assist.Range - Math.Max(1, stop)) > 1)
                assist.TravelTo(c, at, stop);
            return ShipInput.None;
        }
        assist.Disengage();
        // Otherwise it steers to the point stop away from the target on the ship's side. Example:
        // ship at (1000,0), target at origin, stop 200 gives (200,0); when already inside stop, or
        // stop ≤ 0, it aims at the target itself.
        var away = c.Predicted.Position - at;
        var point = away.Length > stop && stop > 0 ? at + away * (stop / away.Length) : at;
        return PilotSteer.Toward(c, point, c.Hull.MaxSpeed);
    }

    /// <summary>Fires back at the attacker, if there is one to fire at.</summary>
    static ShipInput Defend(GameClient c, ShipInput input, uint attacker)
    {
        // Nothing is done for an attacker not among the remotes or flagged InBubble or Cloaked;
        // otherwise it is targeted and fire is held until it is within 900.
        if (attacker == 0) return input;
        var r = c.Remotes.FirstOrDefault(r => r.Id == attacker);
        if (r == null || (r.Combat.Flags & (ShipFlags.InBubble | ShipFlags.Cloaked)) != 0) return input;
        c.Target = attacker;
        return input with { Fire = (r.Present.Position - c.Predicted.Position).Length < 900 };
    }

    ShipInput Mine(GameClient c, AutoMine autoMine, ShipInput input)
    {
        // With auto-mine unlocked, a stop reason from the previous engagement is reported without
        // toggling again; only a stop that maps to Off re-engages, after clearing the target.
        if (c.AutoMineUnlocked)
        {
            if (autoMine.Engaged) { _mining = BotMining.Working; _mineAsked = true; return input; }
            if (_mineAsked)
            {
                _mining = autoMine.LastStop switch
                {
                    AutoMineStop.HoldFull => BotMining.HoldFull,
                    AutoMineStop.RockEmpty or AutoMineStop.NoRock => BotMining.NoRock,
                    AutoMineStop.Unreachable => BotMining.Unreachable,
                    _ => BotMining.Off
                };
                if (_mining != BotMining.Off) return input;
            }
            c.Target = 0;
            _mineAsked = true;
            _mining = autoMine.Toggle(c) switch
            {
                AutoMineStop.None => BotMining.Working,
                AutoMineStop.NoRock => BotMining.NoRock,
                AutoMineStop.HoldFull => BotMining.HoldFull,
                _ => BotMining.Off
            };
            return input;
        }
        // The manual path reports Unreachable without laser reach and HoldFull when less than 1e-6
        // capacity remains.
        var f = c.OwnFit;
        var reach = MiningPilot.LaserReach(f);
        if (reach <= 0) { _mining = BotMining.Unreachable; return input; }
        if (c.Hull.CargoCapacity - c.Predicted.CargoMass <= 1e-6) { _mining = BotMining.HoldFull; return input; }
        // The current rock is kept while it has ore; once exhausted the next is picked near it,
        // otherwise the one nearest the ship.
        var held = _manualRock == 0 ? null : c.FindAsteroid(_manualRock);
        if (held is not { Tonnes: > 1e-6 }) _manualRock = held is { } r
            ? AutoMine.PickNext(c, r.Position) : AutoMine.Pick(c, c.Predicted.Position);
        if (_manualRock == 0) _manualRock = AutoMine.Pick(c, c.Predicted.Position);
        if (_manualRock == 0) { _mining = BotMining.NoRock; return input; }
        if (c.FindAsteroid(_manualRock) is not { } rock) { _mining = BotMining.NoRock; return input; }
        _mining = BotMining.Working;
        c.Target = _manualRock;
        // The stop point lies on the line from the rock centre toward the ship at rock radius plus
        // standoff; (0,-1) stands in as the direction when the ship sits on the centre.
        var toward = c.Predicted.Position - rock.Position;
        var axis = toward.Length > 1e-6 ? toward * (1 / toward.Length) : new Vec2(0, -1);
        var standoff = MiningPilot.Standoff(f, f.Hull.Defenses.HitRadius);
        var stopAt = rock.Position + axis * (rock.Radius + standoff);
        // range is measured to the rock's surface, so the laser fires during the approach as soon
        // as the surface is within reach.
        var range = toward.Length - rock.Radius;
        // The ship keeps closing until it is 20 inside reach and within standoff of the stop
        // point, then brakes above speed 2 and mines in place.
        if (range > reach - 20 || (c.Predicted.Position - stopAt).Length > standoff)
        {
            var s = PilotSteer.Toward(c, stopAt, 160);
            return s with { Mine = range < reach };
        }
        return input with { Brake = c.Predicted.Speed > 2, Mine = true };
    }

    void StopMining(GameClient c, AutoMine autoMine)
    {
        // Shared by order changes and held mode so both leave mining fully off.
        if (autoMine.Engaged) autoMine.Toggle(c);
        _manualRock = 0;
        _mineAsked = false;
        _mining = BotMining.Off;
    }

    /// <summary>
    /// Belt ids are the 1-based index in the system's belt list; each is named after the nearest
    /// body and sized by its larger radius.
    /// </summary>
    static List<BotPlace> Belts(GameClient c)
    {
        var r = new List<BotPlace>();
        if (c.Galaxy.Find(c.SystemId) is not { } system) return r;
        for (int i = 0; i < system.Belts.Count; i++)
        {
            var f = system.Belts[i];
            var station = c.Bodies.Count == 0 ? null
                : c.Bodies.MinBy(x => (x.Position - f.Centre).Length).Name;
            var near = station == null ? ClientText.T("the belt") : ClientText.F("the belt by {0}", ClientText.Name(station));
            r.Add(new BotPlace((uint)(i + 1), near, f.Centre, Math.Max(f.RadiusAlong, f.RadiusAcross)));
        }
        return r;
    }

    /// <summary>
    /// Ports are all listed bodies not flagged NoDock.
    /// </summary>
    static List<BotPlace> Ports(GameClient c) =>
        c.Bodies.Where(b => !b.NoDock).Select(b => new BotPlace(b.Id, ClientText.Name(b.Name), b.Position, b.Radius)).ToList();

    /// <summary>
    /// Offers only known neighbours that have a dockable body and security at least min(0.5,
    /// current). Example: from 0.3 a neighbour needs 0.3; from 0.8 it needs 0.5.
    /// </summary>
    static List<BotJump> Jumps(GameClient c)
    {
        var r = new List<BotJump>();
        if (c.Galaxy.Find(c.SystemId) is not { } here) return r;
        foreach (uint id in c.Galaxy.JumpNeighbours(c.SystemId))
        {
            if (!c.Known.Contains(id)) continue;
            var to = c.Galaxy.Find(id);
            if (to == null) continue;
            if (!to.Bodies.Any(b => b.Dockable) || to.Security < Math.Min(0.5, here.Security)) continue;
            r.Add(new BotJump(id, ClientText.Name(to.Name), here.ArrivalPoint(to, c.OrbitNow), to.Belts.Count > 0));
        }
        return r;
    }
}
