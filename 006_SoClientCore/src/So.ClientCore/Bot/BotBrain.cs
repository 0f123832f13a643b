using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim;

namespace So.ClientCore.Bot;

/// <summary>
/// The autopilot's pilot. What should this ship do next, given what it can see?
/// It is a small state machine and nothing more clever: it sells what it mines,
/// goes and mines again, and jumps on to a new system every few circuits. Straight
/// line travel between places, no route planning, on purpose - the brain is the
/// part of the bot that can be replaced, judged and tested on its own, with no
/// game in the way.
/// </summary>
public sealed class BotBrain
{
    public BotTask Task { get; private set; }
    public string Status { get; private set; }
    public bool Paused { get; private set; }

    /// <summary>
    /// The same seed gives the same random choices for the same views, which keeps runs repeatable
    /// under test.
    /// </summary>
    public BotBrain(int seed = 1, int jumpAfter = JumpEvery)
    {
        _jumpAfter = jumpAfter;
        _rng = new Random(seed);
        // Keyed by kind and id: 'b' belts, 's' ports to sell at, 'j' jump systems. The value is
        // the time the avoidance ends.
        _avoid = new Dictionary<(char Kind, uint Id), double>();
        Status = ClientText.T("Bot: waiting for the server");
    }

    public const double FleeStructure = 0.5;

    /// Stop filling the hold this full. Three percent below full, because
    /// a full hold rejects the last unit exactly, mining forever against
    /// a top-up that can never finish.
    public const double FullHold = 0.97;

    /// How long to wait for the port's answers after docking, and for its
    /// announcements before the hook is asked whether anything is still going on.
    public const double DockDwell = 8;
    public const double InfoTimeout = 8;
    public const double LaunchTimeout = 20;
    public const double DockTimeout = 40;
    public const double MineStall = 120;
    public const double BeltEmpty = 30;
    public const double JumpTimeout = 90;
    public const double RecoverPause = 3;

    /// A ship that has stopped moving for this long has stopped trying: sitting
    /// at a place it cannot reach, or at a jump point the last system's point was
    /// mistaken for. Replan rather than waiting.
    public const double NoMovement = 45;

    /// How long a belt that paid nothing, or a port, is not worth going back to.
    public const double AvoidSeconds = 600;

    /// Sell after this many mining runs, and jump now and then to reach
    /// the belts with the best ore.
    public const int JumpEvery = 3;

    /// After being attacked and fleeing, try again once it has stayed
    /// calm this long - a ship that strays a little too close should not
    /// have to be jumped out of sight to get back to work.
    public const double CalmSeconds = 20;

    /// Leaving a hazard route does not count as fleeing: the threat is behind
    /// the ship, but the exit may still be rock-covered.
    bool _leavingHazard;

    /// How much cargo must appear and when the attempt began: a hold
    /// not gaining for too long is worked out, not something to wait on.
    double _cargoMark;
    double _cargoMarkAt;

    /// Where the ship stood and when that was last remembered. A ship that has not
    /// gone anywhere for too long has something wrong with it.
    double _moveMarkAt;
    double _calmSince;
    double _arrivedAt;
    Vec2 _moveMark;

    /// Where the mining run began, for selling the ore in another system
    /// than the one it was mined in.
    uint _minedIn;

    /// Carry the ore out of the system it was mined in before selling it.
    public bool HaulAway { get; set; }

    /// The runs that met a hazard and turned away from it.
    public int HazardHits { get; private set; }

    public int Sales { get; private set; }
    public int JumpsMade { get; private set; }
    public int Recoveries { get; private set; }
    public int Flights { get; private set; }

    readonly Random _rng;
    readonly Dictionary<(char Kind, uint Id), double> _avoid;
    int _jumpAfter;

    double _start, _deadline;
    BotPlace _place;
    BotJump _jump;
    BotTask _after;
    int _dockStep;
    double _stepAt;
    int _sells;
    bool _selling;
    bool _lowAccepted;
    bool _visitPending;
    uint _jumpFrom;

    /// Whatever opens when docking, after the ship is repaired, refuelled,
    /// sold anything, and before it leaves: crewing and the charge, for an
    /// autopilot that holds its own and carries freight. Null for one that does
    /// neither, in which case the docking is over the moment it lands.
    public IBotDockedHook Hook { get; set; }

    public void Pause()
    {
        Paused = true;
    }

    /// <summary>
    /// Waiting makes the next Tick replan from what the ship sees now.
    /// </summary>
    public void Resume()
    {
        Paused = false;
        Task = BotTask.Waiting;
    }

    public BotOrder Tick(BotView v)
    {
        if (Paused)
        {
            Status = ClientText.T("Bot paused: you have the controls");
            return BotOrder.None;
        }

        if (!v.Online || !v.Flying)
        {
            // The deadline set on starting the jump keeps running through the tunnel; once past
            // it, losing flight drops the run like any other.
            if (Task == BotTask.Jumping && v.Now <= _deadline)
            {
                // Flying through the jump tunnel is not flying: the ship is
                // neither online nor flying, and the run is not lost for it.
                return BotOrder.None;
            }

            Task = BotTask.Waiting;
            Status = ClientText.T("Bot: waiting for the server");
            return BotOrder.None;
        }

        if (v.Helpless)
        {
            Task = BotTask.Disabled;
            Status = ClientText.T("Bot: ship disabled, waiting for help");
            return BotOrder.None;
        }

        if (Task == BotTask.None || Task == BotTask.Disabled || Task == BotTask.Waiting)
        {
            Replan(v);
        }

        if (v.Structure >= FleeStructure)
        {
            _lowAccepted = false;
        }

        bool threatened = v.HostileNear || (v.UnderAttack && v.Attacker != 0);
        // Leaving by jump is skipped while a jump is already under way, so a hazard that lasts
        // does not pick a new jump point every tick. HazardHits counts every tick that reaches
        // here, even when no jump can be picked.
        if (v.Hazard && !v.HostileNear && !v.Docked &&
            Task != BotTask.Launching && Task != BotTask.ToJumpPoint &&
            Task != BotTask.Jumping)
        {
            HazardHits++;
            if (PickJump(v, force: true))
            {
                _leavingHazard = true;
                Begin(v, BotTask.ToJumpPoint, Travel(v, _jump.From));
                return Tick(v);
            }
        }

        if (Task != BotTask.ToJumpPoint && Task != BotTask.Jumping)
        {
            _leavingHazard = false;
        }

        // Despite its name, calm is true when the ship should flee: && binds tighter than ||, so
        // this reads (structure below FleeStructure and not accepted at launch) or threatened.
        bool calm = v.Structure < FleeStructure && !_lowAccepted || threatened;
        // While leaving a hazard, only an actual hostile or a known attacker turns the ship to
        // flee; low structure alone does not.
        bool stillLeaving = _leavingHazard && !v.HostileNear &&
                            (!v.UnderAttack || v.Attacker == 0);
        if (calm && !stillLeaving && !v.Docked &&
            Task != BotTask.Launching && Task != BotTask.Fleeing &&
            Task != BotTask.Jumping)
        {
            BotPlace safe = Nearest(v, v.Ports, 'f');
            if (safe != null)
            {
                _place = safe;
                Begin(v, BotTask.Fleeing, Travel(v, safe.At));
                Flights++;
            }
        }

        if (v.Docked && Task != BotTask.Docked && Task != BotTask.Launching)
        {
            BeginDocked(v);
        }

        // Recovering and Idle run without a deadline and end on their own timers.
        if (Task != BotTask.Recovering && Task != BotTask.Idle && v.Now > _deadline)
        {
            return Recover(v, ClientText.T("Bot: stuck, planning again"));
        }

        if (Task == BotTask.ToBelt || Task == BotTask.ToMarket || Task == BotTask.Docking ||
            Task == BotTask.Fleeing || Task == BotTask.ToJumpPoint)
        {
            // Moving more than 30 units restarts the NoMovement clock; drifting less counts as
            // standing still.
            if ((v.Position - _moveMark).Length > 30)
            {
                _moveMark = v.Position;
                _moveMarkAt = v.Now;
            }
            else if (v.Now - _moveMarkAt > NoMovement)
            {
                // Reached nothing and stayed put: without this the run waits
                // out its deadline with the ship where it was.
                return Recover(v, ClientText.T("Bot: stuck, planning again"));
            }
        }

        switch (Task)
        {
            case BotTask.Docked:
                return Docked(v);

            case BotTask.Launching:
                if (!v.Docked)
                {
                    Begin(v, _after, After(v));
                    return Tick(v);
                }

                Status = ClientText.F("Bot: launching from {0}", v.DockedName);
                return new BotOrder(BotOrderKind.Launch);

            case BotTask.ToBelt:
            {
                BotPlace belt = _place;
                Vec2 to = belt.At - v.Position;
                // At range of the rock rather than on it: a mineable body orbits
                // its cell and a reservation placed it elsewhere in one, so the
                // centre of this belt is not where the work is - the rock
                // reservation is, and MineAt finds the body from there.
                if (v.RockInReach && to.Length < belt.Radius + 3_000)
                {
                    // An hour's deadline: the real limits while mining are the hold, the rock's
                    // refusal and MineStall.
                    Begin(v, BotTask.Mining, v.Now + 3600);
                    _cargoMark = v.Cargo;
                    _cargoMarkAt = v.Now;
                    return Tick(v);
                }

                // Close to the belt and still no rock in reach for too long:
                // there is nothing here to mine.
                if (to.Length < 400)
                {
                    // 0 means not yet close; Begin resets it, so each trip to a belt starts its
                    // own BeltEmpty count.
                    if (_arrivedAt <= 0)
                    {
                        _arrivedAt = v.Now;
                    }
                    else if (v.Now - _arrivedAt > BeltEmpty)
                    {
                        Avoid('b', belt.Id, v);
                        return Recover(v, ClientText.T("Bot: that belt is empty, trying another"));
                    }
                }

                Status = ClientText.F("Bot: travelling to {0} to mine", belt.Name);
                return new BotOrder(BotOrderKind.TravelTo, belt.Id, belt.At, 200, 0);
            }

            case BotTask.Mining:
                if (v.Cargo >= FullHold || v.Mining == BotMining.HoldFull)
                {
                    return GoSell(v);
                }

                if (v.Mining == BotMining.NoRock || v.Mining == BotMining.Unreachable)
                {
                    // A refusal, not a stall: the rock said plainly that this place
                    // will give nothing more, so wait out the timeout for it no
                    // longer, and go home only if there is ore to go home with.
                    BotPlace worked = _place;
                    if (worked != null)
                    {
                        Avoid('b', worked.Id, v);
                    }

                    // Cargo is the hold's fill as a fraction, as FullHold and the P0 status show,
                    // so this sells only with more than half a hold.
                    if (v.Cargo > 0.5)
                    {
                        return GoSell(v);
                    }

                    return Recover(v, ClientText.T("Bot: that belt is worked out, trying another"));
                }

                // What was worked is worked out once the hold has stopped growing.
                if (v.Cargo > _cargoMark + 0.002)
                {
                    _cargoMark = v.Cargo;
                    _cargoMarkAt = v.Now;
                }
                else if (v.Now - _cargoMarkAt > MineStall)
                {
                    BotPlace worked = _place;
                    if (worked != null)
                    {
                        Avoid('b', worked.Id, v);
                    }

                    return Recover(v, ClientText.T("Bot: mining stalled, planning again"));
                }

                Status = ClientText.F("Bot: mining at {0} (hold {1:P0})",
                    _place?.Name ?? ClientText.T("the belt"), v.Cargo);
                return new BotOrder(BotOrderKind.Mine);
            case BotTask.ToMarket:
            case BotTask.Docking:
            case BotTask.Fleeing:
            {
                BotPlace port = _place;

                // A ship that has fled and stayed out of danger for CalmSeconds
                // goes back to work rather than docking.
                if (Task == BotTask.Fleeing && !calm)
                {
                    if (_calmSince <= 0)
                    {
                        _calmSince = v.Now;
                    }
                    else if (v.Now - _calmSince > CalmSeconds)
                    {
                        Replan(v);
                        return Tick(v);
                    }
                }
                else
                {
                    _calmSince = 0;
                }

                bool fleeing = Task == BotTask.Fleeing;
                // Only a trip to market switches to Docking; a fleeing ship instead orders Dock
                // directly once the port is dockable.
                if (v.Dockable == port.Id && Task == BotTask.ToMarket)
                {
                    Begin(v, BotTask.Docking, v.Now + DockTimeout);
                }

                Status = fleeing ? ClientText.F("Bot: danger, fleeing to {0}", port.Name)
                    : Task == BotTask.Docking ? ClientText.F("Bot: docking at {0}", port.Name)
                    : v.Cargo > 0.01 ? ClientText.F("Bot: travelling to {0} to sell ore", port.Name)
                    : ClientText.F("Bot: travelling to {0} to dock", port.Name);
                // No scatter over a port: spreading sixty ships over a hundred
                // units leaves forty of them on their way in and trying to dock
                // again where they left off, which is what leaves a crowd
                // crawling in and out of a port that could take them all.
                return new BotOrder(Task == BotTask.Docking || (fleeing && v.Dockable == port.Id) ? BotOrderKind.Dock : BotOrderKind.TravelTo, port.Id, port.At, port.Radius * 0.5,
                    fleeing && v.UnderAttack ? v.Attacker : 0);
            }

            case BotTask.ToJumpPoint:
            {
                BotJump jump = _jump;
                Vec2 to = jump.From - v.Position;
                // Close to the point and nearly stopped before the jump is ordered.
                if (to.Length < 400 && v.Speed < 40)
                {
                    // Remembered so arrival can be told by a different system id.
                    _jumpFrom = v.SystemId;
                    Begin(v, BotTask.Jumping, v.Now + JumpTimeout);
                    return Tick(v);
                }

                Status = ClientText.F("Bot: flying out to jump to {0}", jump.Name);
                return new BotOrder(BotOrderKind.TravelTo, jump.System, jump.From, 100, 0);
            }

            case BotTask.Jumping:
            {
                BotJump jump = _jump;
                // A changed system id is the only sign the jump completed.
                if (v.SystemId != _jumpFrom)
                {
                    JumpsMade++;
                    // What this system sells is what the next one pays, so
                    // arriving somewhere new means a visit to one of its ports.
                    _visitPending = true;
                    _sells = 0;
                    Replan(v);
                    return Tick(v);
                }

                // Three seconds of grace so a refusal left over from before this jump, or one that
                // arrives while charging, is not taken as this jump's answer.
                if (v.JumpRefused && !v.JumpCharging && v.Now - _start > 3)
                {
                    // Turned away or the engine would not take a charge:
                    // this route is no good, try elsewhere.
                    Avoid('j', jump.System, v);
                    return Recover(v, ClientText.T("Bot: the jump was refused, planning again"));
                }

                Status = ClientText.F("Bot: jumping to {0}", jump.Name);
                return new BotOrder(BotOrderKind.Jump, jump.System);
            }

            case BotTask.Recovering:
                if (v.Now - _start > RecoverPause)
                {
                    Replan(v);
                    return Tick(v);
                }

                return new BotOrder(BotOrderKind.Halt);

            case BotTask.Idle:
                Status = ClientText.T("Bot: nothing to do here, waiting");
                if (v.Now - _start > BeltEmpty)
                {
                    Replan(v);
                }

                return new BotOrder(BotOrderKind.Halt);
        }

        return BotOrder.None;
    }

    /// <summary>
    /// The docked routine, one step at a time: wait for the port's answers,
    /// repair, refuel, sell ore, let the hook finish whatever else a docked
    /// ship does, then decide where to go next.
    /// </summary>
    BotOrder Docked(BotView v)
    {
        string port = v.DockedName;
        switch (_dockStep)
        {
            case 0:
                Status = ClientText.F("Bot: docked at {0}", port);
                // The named things arrive as separate answers, and so does
                // the market's: selling before either makes no sense. It may
                // never come at all - a port that sells nothing says nothing.
                if ((v.ServicesKnown && v.MarketKnown) || v.Now - _stepAt > DockDwell)
                {
                    Step(v);
                }

                return BotOrder.None;

            case 1:
                // Stepping before the order is returned means repair is asked for once per
                // docking, not every tick.
                Step(v);
                if (v.NeedsRepair)
                {
                    Status = ClientText.F("Bot: docked at {0}, repairing", port);
                    return new BotOrder(BotOrderKind.Repair);
                }

                return Docked(v);

            case 2:
                Step(v);
                if (v.NeedsFuel)
                {
                    Status = ClientText.F("Bot: docked at {0}, refuelling", port);
                    return new BotOrder(BotOrderKind.Refuel);
                }

                return Docked(v);

            case 3:
                // _stepAt was set on entering this step, so Sell is ordered on each tick for at
                // most six seconds; ore left after that stays aboard.
                if (v.Sellable > 0.01 && v.Now - _stepAt < 6)
                {
                    // Sold one round per lap: keeping a ship docked to sell forty
                    // kilograms was the longest a ship was helpless for doing one.
                    _selling = true;
                    Status = ClientText.F("Bot: docked at {0}, selling ore", port);
                    return new BotOrder(BotOrderKind.Sell);
                }

                // A sale counts only if the hold was emptied of sellable ore. _minedIn goes back
                // to 0 so the next run records where it was mined.
                if (_selling && v.Sellable <= 0.01)
                {
                    Sales++;
                    _minedIn = 0;
                }

                _selling = false;
                Step(v);
                return Docked(v);

            case 4:
                // Whatever else a docked ship does about itself - crewing, the
                // charge on a hauling one.
                Status = ClientText.F("Bot: docked at {0}, getting ready", port);

                // Let the docking's own announcements reach the last screen
                // before a hook decides what, if anything, there was to send.
                if (v.Now - _start < InfoTimeout)
                {
                    return BotOrder.None;
                }

                if (Hook?.Working(v.Now) ?? false)
                {
                    Status = ClientText.F("Bot: docked at {0}, {1}", port, Hook.Status);
                    return BotOrder.None;
                }

                Step(v);
                return Docked(v);
        }

        // Past the last step the docking is over and the next task is chosen.
        Decide(v);
        return Tick(v);
    }

    void Decide(BotView v)
    {
        // Capped so the count stays bounded however long the bot keeps docking in one system; a
        // jump resets it.
        _sells = Math.Min(_sells + 1, 99);
        // A ship leaving a port still damaged has accepted it, so it does not flee straight back
        // to a port the moment it launches. The flag clears once structure is back at
        // FleeStructure.
        _lowAccepted = v.Structure < FleeStructure;

        // Ore this port will not buy, or a port with no market, sends the ship
        // to another port, or failing that out of the system.
        if (v.Unsellable > 0.5 && v.Sellable <= 0.01 || (!v.MarketKnown && v.Cargo > 0.05))
        {
            Avoid('s', v.DockedAt, v);
            BotPlace elsewhere = SalePort(v);
            if (elsewhere != null)
            {
                _place = elsewhere;
                Launch(v, BotTask.ToMarket);
                return;
            }

            if (PickJump(v, force: true))
            {
                Launch(v, BotTask.ToJumpPoint);
                return;
            }
        }
        // Past _jumpAfter dockings, a jump happens 60% of the time, and only with fuel for two
        // jumps.
        if (_sells >= _jumpAfter && v.FuelJumps >= 2 && _rng.NextDouble() < 0.6 &&
            PickJump(v, force: false))
        {
            Launch(v, BotTask.ToJumpPoint);
            return;
        }

        if (v.Cargo < FullHold)
        {
            BotPlace belt = Nearest(v, v.Belts, 'b');
            if (belt != null)
            {
                _place = belt;
                Launch(v, BotTask.ToBelt);
                return;
            }
        }

        if (PickJump(v, force: true))
        {
            Launch(v, BotTask.ToJumpPoint);
            return;
        }

        // Idle never times out; the Idle case replans itself after BeltEmpty seconds.
        Begin(v, BotTask.Idle, double.MaxValue);
    }

    void Launch(BotView v, BotTask next)
    {
        _after = next;
        Begin(v, BotTask.Launching, v.Now + LaunchTimeout);
    }

    /// <summary>
    /// The deadline for the task that follows a launch; any other task gets 60 seconds.
    /// </summary>
    double After(BotView v)
    {
        switch (_after)
        {
            case BotTask.ToBelt:
            case BotTask.ToMarket:
                return Travel(v, _place.At);

            case BotTask.ToJumpPoint:
                return Travel(v, _jump.From);
        }

        return v.Now + 60;
    }

    /// <summary>
    /// Sets _jump only when it returns true. Any jump needs one jump of fuel; an unforced one needs
    /// two.
    /// </summary>
    bool PickJump(BotView v, bool force)
    {
        if (v.FuelJumps < 1)
        {
            return false;
        }

        List<BotJump> choices = v.Jumps.Where(j => !Avoided('j', j.System, v)).ToList();
        if (choices.Count == 0 || (!force && v.FuelJumps < 2))
        {
            return false;
        }

        // A forced jump prefers a system with belts in it. Failing that,
        // any will do.
        if (force && choices.Any(j => j.HasBelts))
        {
            choices = choices.Where(j => j.HasBelts).ToList();
        }

        // Uniform random choice among what is left.
        _jump = choices[_rng.Next(choices.Count)];
        return true;
    }

    BotOrder GoSell(BotView v)
    {
        // 0 means no run is being tracked; otherwise keep the system where the run began, so a
        // later GoSell from the same run still knows it.
        _minedIn = _minedIn == 0 ? v.SystemId : _minedIn;
        // With HaulAway, ore still in its own system is first carried out by jump; on arrival
        // Replan sees the full hold and sells there.
        if (HaulAway && v.SystemId == _minedIn && v.FuelJumps >= 2 && PickJump(v, force: true))
        {
            Begin(v, BotTask.ToJumpPoint, Travel(v, _jump.From));
            return Tick(v);
        }

        BotPlace port = SalePort(v);
        if (port == null)
        {
            if (PickJump(v, force: true))
            {
                Begin(v, BotTask.ToJumpPoint, Travel(v, _jump.From));
                return Tick(v);
            }

            return Recover(v, ClientText.T("Bot: no port here buys ore, planning again"));
        }

        _place = port;
        Begin(v, BotTask.ToMarket, Travel(v, port.At));
        return Tick(v);
    }

    BotPlace SalePort(BotView v)
    {
        return Nearest(v, v.Ports, 's');
    }

    /// <summary>
    /// Order of preference: finish a docking, sell a full hold, mine, sell any cargo, visit a port
    /// after a jump, jump, and only then idle.
    /// </summary>
    void Replan(BotView v)
    {
        _calmSince = 0;
        if (v.Docked)
        {
            BeginDocked(v);
            return;
        }

        if (v.Cargo >= FullHold)
        {
            BotPlace port = SalePort(v);
            if (port != null)
            {
                _place = port;
                Begin(v, BotTask.ToMarket, Travel(v, port.At));
                return;
            }
        }

        BotPlace belt = Nearest(v, v.Belts, 'b');
        if (belt != null)
        {
            _place = belt;
            Begin(v, BotTask.ToBelt, Travel(v, belt.At));
            return;
        }

        if (v.Cargo > 0.05)
        {
            BotPlace port = SalePort(v);
            if (port != null)
            {
                _place = port;
                Begin(v, BotTask.ToMarket, Travel(v, port.At));
                return;
            }
        }

        // Just arrived from a jump with nothing to mine or sell: dock at the
        // nearest port to see what it trades.
        if (_visitPending)
        {
            BotPlace port = Nearest(v, v.Ports, 's');
            if (port != null)
            {
                _place = port;
                Begin(v, BotTask.ToMarket, Travel(v, port.At));
                return;
            }
        }

        if (PickJump(v, force: true))
        {
            Begin(v, BotTask.ToJumpPoint, Travel(v, _jump.From));
            return;
        }

        Begin(v, BotTask.Idle, double.MaxValue);
    }

    void BeginDocked(BotView v)
    {
        _visitPending = false;
        // The 120 second deadline covers the whole docked routine, hook included: the deadline
        // check in Tick also applies to Docked, so a hook still working after that recovers the
        // bot.
        Begin(v, BotTask.Docked, v.Now + 120);
        _dockStep = 0;
        _stepAt = v.Now;
    }

    void Step(BotView v)
    {
        _dockStep++;
        _stepAt = v.Now;
    }

    BotOrder Recover(BotView v, string why)
    {
        Recoveries++;
        Status = why;
        Begin(v, BotTask.Recovering, double.MaxValue);

        // Stop and look around again rather than fling the ship somewhere
        // arbitrary - the belts are still out there, it just needs a new plan.
        return new BotOrder(BotOrderKind.Halt);
    }

    /// <summary>
    /// Every new task restarts the movement clock and the belt arrival time.
    /// </summary>
    void Begin(BotView v, BotTask task, double deadline)
    {
        Task = task;
        _start = v.Now;
        _deadline = deadline;
        _moveMark = v.Position;
        _moveMarkAt = v.Now;
        _arrivedAt = 0;
    }

    /// <summary>
    /// Straight line at full speed, to give the deadline some shape.
    /// </summary>
    static double Travel(BotView v, Vec2 to)
    {
        // 60 seconds of slack plus 1 second per 100 units: 20,000 units away gives a deadline 260
        // seconds from now.
        return v.Now + 60 + (to - v.Position).Length / 100.0;
    }

    BotPlace Nearest(BotView v, IReadOnlyList<BotPlace> places, char kind)
    {
        BotPlace best = null;
        double distance = double.MaxValue;
        foreach (BotPlace place in places)
        {
            // 'f' ignores the avoid list: a ship in danger takes any port, even one it gave up
            // selling at.
            if (kind != 'f' && Avoided(kind, place.Id, v))
            {
                continue;
            }

            // Distance to the edge, not the centre: a port of radius 500 at 2,000 units (1,500)
            // beats a point at 1,600.
            double d = (place.At - v.Position).Length - place.Radius;
            if (d < distance)
            {
                distance = d;
                best = place;
            }
        }

        return best;
    }

    void Avoid(char kind, uint id, BotView v)
    {
        // Re-avoiding restarts the full AvoidSeconds from now. Entries are never removed; Avoided
        // compares the expiry.
        _avoid[(kind, id)] = v.Now + AvoidSeconds;
    }

    bool Avoided(char kind, uint id, BotView v)
    {
        return _avoid.TryGetValue((kind, id), out double until) && v.Now < until;
    }
}
