/*
 * Runs client-side prediction for the player's own ship. Each frame, real time is turned into
 * fixed simulation ticks, and each tick is predicted locally and recorded in ring buffers indexed
 * by tick modulo History. Reconcile later checks server snapshots against those buffers and, on a
 * mismatch, rewinds and replays the recorded inputs. The same tick loop also extrapolates remote
 * ships, predicts the player's own shots and sends input packets. Further members handle chat and
 * bug-report messages, jump charging, routes and chain-jump counting, and the reset needed on a
 * sector change.
 */
using So.Catalog;
using So.Contracts;
using So.Protocol;
using So.Sim;
using So.Sim.Flight;
using So.Sim.Fitting;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.Social;
using So.Sim.World;
using LiteNetLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace So.ClientCore;

public sealed partial class GameClient : IDisposable, IFleetControl
{
    /// <summary>
    /// Compares the server's state for a past tick with what was predicted for that tick. There are
    /// three outcomes: an exact match is only counted, a difference in cargo mass alone is patched
    /// forward without resimulating, and any other difference overwrites the slot and replays every
    /// later tick up to the current Tick.
    /// </summary>
    private void Reconcile(ShipState own, PilotState pilot, long tick)
    {
        // A slot is reused every History ticks, so the _ticks check confirms the slot still holds
        // this tick and not a later one.
        int slot = (int)(tick % History);
        if (_ticks[slot] != tick) return; // the snapshot is older than the history window
        // Docked at the same body: the locally adopted landing fields are kept rather than compared.
        if (pilot.Docked && _pilots[slot].DockedBody == pilot.DockedBody)
        {
            // Copying the local values into the server's pilot keeps these fields out of the
            // equality tests below. On a full correction, the replay also starts from the local
            // values.
            pilot = pilot with
            {
                Landing = _pilots[slot].Landing,
                ClampUntil = _pilots[slot].ClampUntil,
                LaunchQueued = _pilots[slot].LaunchQueued,
            };
        }
        if (_states[slot] == own && _pilots[slot] == pilot)
        {
            ExactMatches++;
            return;
        }
        // The recorded state, given the server's cargo mass, equals the server state only if every
        // other field already matches.
        if (_pilots[slot] == pilot &&
            _states[slot] with { CargoMass = own.CargoMass } == own)
        {
            // Only the cargo differs: adopt it without resimulating.
            CargoAdoptions++;
            // Each slot from the snapshot tick to now that still holds its own tick gets the
            // adopted mass, so later snapshots compare against it.
            for (long cargoTick = tick; cargoTick <= Tick; cargoTick++)
            {
                int cargoSlot = (int)(cargoTick % History);
                if (_ticks[cargoSlot] == cargoTick)
                    _states[cargoSlot] = _states[cargoSlot] with { CargoMass = own.CargoMass };
            }
            // Both the current and the previous prediction are patched, so interpolation between
            // them sees no cargo jump.
            Predicted = Predicted with { CargoMass = own.CargoMass };
            PreviousPredicted = PreviousPredicted with { CargoMass = own.CargoMass };
            return;
        }
        Corrections++;
        ShipState oldPredicted = Predicted;
        ShipState snapshot = own;
        _states[slot] = own;
        _pilots[slot] = pilot;
        PilotState anchoredPilot = pilot;
        // Replays from the tick after the snapshot. Recorded input and target are used where the
        // slot still holds that tick; otherwise the tick is stepped with no input and target 0.
        for (long t = tick + 1; t <= Tick; t++)
        {
            int tSlot = (int)(t % History);
            // Predict reads _fieldTick as the tick being stepped from. This matches StepTick,
            // which sets Tick - 1 after incrementing.
            _fieldTick = t - 1;
            (snapshot, anchoredPilot) = _ticks[tSlot] == t
                ? Predict(snapshot, anchoredPilot, _inputs[tSlot], _targetHistory[tSlot])
                : Predict(snapshot, anchoredPilot, ShipInput.None, 0);
            _states[tSlot] = snapshot;
            _pilots[tSlot] = anchoredPilot;
        }
        Predicted = snapshot;
        _pilot = anchoredPilot;
        // The position jump caused by the correction is added to VisualError, which UpdateIn
        // decays so the drawn ship blends toward the new path. An error longer than 50 is dropped,
        // so the ship snaps instead.
        VisualError += oldPredicted.Position - snapshot.Position;
        if (VisualError.Length > 50) VisualError = Vec2.Zero;
        VisualHeadingError = HeadingSmoothing.Add(VisualHeadingError, oldPredicted.Heading, snapshot.Heading);
        // The previous heading is shifted by the same angle the correction moved the current
        // heading, so interpolating between the two does not sweep through the correction.
        PreviousPredicted = PreviousPredicted with
        {
            Heading = FixedAngle.Normalize(PreviousPredicted.Heading - FixedAngle.Delta(snapshot.Heading, oldPredicted.Heading)),
        };
    }

    public void Update(double realSeconds, ShipInput input)
    {
        // The catalog set stays in effect only until Update returns, through the using scope.
        using var catalog = So.Catalog.CatalogSet.Use(Catalogs);
        UpdateIn(realSeconds, CatalogHold(input));
    }

    /// <summary>
    /// The order is fixed: network events are polled and any pending snapshot is applied before
    /// ticks are stepped, so prediction starts from the freshest server data. A ping goes out at
    /// most once per second after Welcome. Nothing is stepped until a state exists.
    /// </summary>
    private void UpdateIn(double realSeconds, ShipInput input)
    {
        FinishLinkKey();
        _net.PollEvents();
        if (_link is not null) PumpLink();
        PumpRenewal();
        if (_pending is { } snapshot)
        {
            _pending = null;
            OnSnapshot(snapshot);
        }
        if (Clock.ElapsedMilliseconds >= _nextPing && Welcome is not null)
        {
            _nextPing = Clock.ElapsedMilliseconds + 1000;
            Send(new Ping { ClientTimeMs = Clock.ElapsedMilliseconds });
        }
        if (!_hasState) return;

        // Keep the server's input slack near two ticks, nudging the pace by at most 5% either way.
        TimeScale = 1.0 - Math.Clamp((_lastSlack - TargetSlackTicks) * 0.02, -0.05, 0.05);
        // The backlog is capped at MaxCatchUpTicks / 30 seconds, so a long stall runs a bounded
        // burst of ticks and the excess time is dropped.
        _accumulator = Math.Min(_accumulator + realSeconds * TimeScale, MaxCatchUpTicks / 30.0);
        while (_accumulator >= 1.0 / SimConstants.SimulationTickHz)
        {
            StepTick(input);
            _accumulator -= 1.0 / SimConstants.SimulationTickHz;
        }
        // Exponential decay keeps smoothing independent of frame rate. A frame as long as
        // SmoothingSeconds keeps about 37% of the error.
        double kept = Math.Exp(-realSeconds / SmoothingSeconds);
        VisualError = VisualError * kept;
        if (VisualError.Length < 0.01) VisualError = Vec2.Zero;
        VisualHeadingError = HeadingSmoothing.Decay(VisualHeadingError, kept);
        foreach (var view in _remotes.Values)
        {
            view.VisualHeadingError = HeadingSmoothing.Decay(view.VisualHeadingError, kept);
            view.VisualError = view.VisualError * kept;
            if (view.VisualError.Length < 0.01) view.VisualError = Vec2.Zero;
            else if (view.VisualError.Length > 50) view.VisualError = Vec2.Zero;
        }
    }

    /// <summary>
    /// Advances one tick. A helpless ship gets no input. The new prediction and its input and
    /// target are written into the ring slot that Reconcile and SendInput read back.
    /// </summary>
    private void StepTick(ShipInput input)
    {
        if (OwnHelpless) input = ShipInput.None;
        Tick++;
        PreviousPredicted = Predicted;
        _fieldTick = Tick - 1;
        (Predicted, _pilot) = Predict(Predicted, _pilot, input, Target, out var contact);
        // Counts ticks the charge spends paused. JumpSecondsLeft adds them, and NoteCharging
        // resets them.
        if (JumpPaused) _jumpHeld++;
        if (contact.Touched)
        {
            RockImpacts++;
            int rock = FindRock(contact.RockId);
            // When the struck rock is not in the field, the impact records default ore and radius
            // 10.
            LastRockImpact = new RockImpact(Tick, contact,
                rock >= 0 ? _rocks[rock].Ore : default,
                rock >= 0 ? _rocks[rock].Radius : 10);
        }
        int slot = (int)(Tick % History);
        _ticks[slot] = Tick;
        _inputs[slot] = input;
        _targetHistory[slot] = Target;
        _states[slot] = Predicted;
        _pilots[slot] = _pilot;
        Replay.Record(Tick, input, Target, Predicted, OwnDefenses, SectorName, _lastSnapshotTick);
        PredictFire(input);
        foreach (var view in _remotes.Values)
        {
            view.PreviousPresent = view.Present;
            view.Present = ExtrapolateRemote(view, view.Present);
            // Stale ids are only collected here and removed after the loop, because removing from
            // _remotes while enumerating its values would break the enumeration.
            if (Tick - view.SnapshotTick > StaleClockTicks) _staleRemotes.Add(view.Id);
        }
        if (_staleRemotes.Count > 0)
        {
            foreach (uint id in _staleRemotes) _remotes.Remove(id);
            _staleRemotes.Clear();
        }
        if (SendInputs) SendInput();
    }

    private (ShipState, PilotState) Predict(ShipState state, PilotState pilot, ShipInput input, uint target) =>
        Predict(state, pilot, input, target, out _);

    /// <summary>
    /// Order per tick: steer for a charging jump, resolve auto-mine, apply a docked ship's orbital
    /// drift, place bodies for _fieldTick, then step the pilot. A docked ship returns before rock
    /// collision and mining. Collision is resolved along the move from the pre-step position.
    /// </summary>
    private (ShipState, PilotState) Predict(
        ShipState state, PilotState pilot, ShipInput input, uint target, out RockContact rockHit)
    {
        rockHit = default;
        Vec2 from = state.Position;
        // _fieldTick + 1 is the tick this step produces.
        input = AlignForJump(state, pilot, input, _fieldTick + 1);
        if (input.AutoMine) input = ResolveAutoMine(state, pilot, input, target);
        if (pilot.Docked && OrbitStep(RidesWith(pilot.DockedBody), _fieldTick) is { } drift)
            state = state with { Position = state.Position + drift };
        PlaceBodies(_fieldTick);
        HazardResist hazard = OwnHazard;
        // With no hazard, null is passed, so the pilot step gets no resistance.
        HazardResist? resist = hazard.IsNone ? null : hazard;
        (state, pilot) = Piloting.Step(state, pilot, input, Hull, DockBodies(), WellsAt(_fieldTick),
            null, _zones, _fieldTick, resist, Edge);
        if ((OwnFlags & ShipFlags.Towing) != 0) state = SectorWorld.TowSpeed(state, OwnFit);
        if (pilot.Docked) return (state, pilot);
        if (_rocks.Count > 0)
            state = RockCollision.Resolve(from, state, OwnFit.Hull.Defenses.HitRadius, _rocks, out rockHit);
        // Mining is cut against a local default hold that is discarded after the call.
        if (PredictMining && input.Mine)
        {
            int rock = FindRock(target);
            if (rock >= 0)
            {
                Asteroid struck = _rocks[MiningLaser.Struck(state, OwnFit, _rocks, rock)];
                OreHold hold = default;
                MiningLaser.Cut(ref state, ref hold, ref struck, Hull.CargoCapacity, OwnFit, 1.0, false);
            }
        }
        return (state, pilot);
    }

    private ShipInput AlignForJump(ShipState state, PilotState pilot, ShipInput input, long tick)
    {
        // The input is returned unchanged unless a charge is under way on an undocked,
        // non-helpless ship and both systems are found in the galaxy. In that case it is steered
        // toward the origin's bearing to the destination.
        if (pilot.Docked || OwnHelpless || Jump is not { State: JumpState.Charging } charging) return input;
        if (Galaxy.Find(SystemId) is not { } origin ||
            Galaxy.Find(charging.DestinationSystemId) is not { } destination)
            return input;
        return JumpAlign.Steer(input, state, Hull, origin.JumpBearing(destination));
    }

    private ShipInput ResolveAutoMine(ShipState state, PilotState pilot, ShipInput input, uint target)
    {
        // Auto-mine is switched off when it is locked or the ship is docked. The aimed rock is
        // null when the target is not a rock in the field.
        if (!AutoMineUnlocked || pilot.Docked) return input with { AutoMine = false };
        int rock = FindRock(target);
        Asteroid? aimed = rock < 0 ? null : _rocks[rock];
        return MiningPilot.Resolve(input, state, OwnFit, OwnFit.Hull.Defenses.HitRadius, aimed, _rocks);
    }

    /// <summary>
    /// TrafficPilot unlocks all three. Auto-mine checks Rank, while the two flight skills check
    /// LiveRank.
    /// </summary>
    public bool AutoMineUnlocked => TrafficPilot || Skills.Rank("mining.auto_mine") >= 1;

    public bool AfterburnerUnlocked => TrafficPilot || Skills.LiveRank("flight.afterburner") >= 1;

    public bool SurgeUnlocked => TrafficPilot || Skills.LiveRank("flight.burn_control") >= 1;

    public bool TrafficPilot { get; set; }

    public IReadOnlyList<Asteroid> Rocks => _rocks;

    // The drawn beam terminus: the rock the beam actually strikes, falling back to the aimed one.
    public AsteroidView? BeamStrikes(Vec2 from, uint target)
    {
        // Returns null when the target is not a known rock. If the struck rock has no asteroid
        // view, it falls back to the target's view.
        if (FindRock(target) < 0) return null;
        int struck = MiningLaser.Struck(from, _rocks, FindRock(target));
        return FindAsteroid(_rocks[struck].Id) ?? FindAsteroid(target);
    }

    private int FindRock(uint id)
    {
        // Ids that are not asteroid ids are rejected before the linear scan.
        if (!Asteroid.IsAsteroidId(id)) return -1;
        for (int i = 0; i < _rocks.Count; i++) if (_rocks[i].Id == id) return i;
        return -1;
    }

    // The reduced-detail switch: remotes coast in a straight line until the next snapshot.
    public bool LightRemotes { get; set; }

    /// <summary>
    /// Docked or helpless remotes coast with no input. Others replay their last input with Turn
    /// zeroed, so they keep thrusting but stop turning between snapshots.
    /// </summary>
    private ShipState ExtrapolateRemote(RemoteView view, ShipState state) =>
        // Wreckage holds velocity and spin frozen until the next snapshot arrives.
        (view.Combat.Flags & ShipFlags.Destroyed) != 0 ? state with { Velocity = Vec2.Zero, Spin = 0 } :
        Extrapolate(
            state,
            (view.Combat.Flags & (ShipFlags.Docked | ShipFlags.Helpless)) != 0
                ? ShipInput.None
                : view.LastInput with { Turn = 0 },
            view.Id);

    private ShipState Extrapolate(ShipState state, ShipInput input, uint shipId)
    {
        // Light mode moves the ship one tick along its velocity, with no flight model and no rock
        // collision.
        if (LightRemotes)
            return state with { Position = state.Position + state.Velocity * (1.0 / SimConstants.SimulationTickHz) };
        var next = FlightModel.Step(state, input, FitOf(shipId).Stats, default, Edge);
        return _rocks.Count == 0 ? next : RockCollision.Resolve(state.Position, next, OwnFit.Hull.Defenses.HitRadius, _rocks);
    }

    /// <summary>
    /// Runs every tick: cooldowns count down and shots expire by age even when not firing. Fire is
    /// blocked while docked or while ProtectedBy is set.
    /// </summary>
    private void PredictFire(ShipInput input)
    {
        // Only the fitted drivers' shots are predicted locally.
        var drivers = OwnFit.Drivers;
        // When the driver count changes, the array is replaced, which resets every cooldown to
        // zero.
        if (_driverCooldowns.Length != drivers.Count) _driverCooldowns = new int[drivers.Count];
        for (int i = 0; i < _driverCooldowns.Length; i++)
            if (_driverCooldowns[i] > 0) _driverCooldowns[i]--;
        _predictedShots.RemoveAll(s => Tick - s.Tick >= s.LifeTicks);
        if (!input.Fire || _pilot.Docked || ProtectedBy is not null) return;
        for (int i = 0; i < drivers.Count; i++)
        {
            if (_driverCooldowns[i] > 0 || !DriverLoaded(i)) continue;
            var driver = drivers[i].Module.Driver!;
            // A shot starts at the mount's position on the predicted ship and inherits the ship's
            // velocity plus the driver's speed along its facing.
            _predictedShots.Add(new PredictedShot(Tick, drivers[i].Mount.At(Predicted),
                Predicted.Velocity + Predicted.Forward * driver.Speed, driver.LifeTicks)
            { Module = drivers[i].Module });
            _driverCooldowns[i] = OwnFit.Cooldown(driver);
            ShotsFired++;
        }
    }

    private void SendInput()
    {
        // A view counts as moved when any center offset or size change is more than
        // 1/ViewMoveDivisor of the last sent half-extent, with that extent floored at 1.
        bool Moved(ViewRect left, ViewRect right) =>
            Math.Abs(left.CenterX - right.CenterX) * ViewMoveDivisor > Math.Max(1, right.HalfWidth) ||
            Math.Abs(left.CenterY - right.CenterY) * ViewMoveDivisor > Math.Max(1, right.HalfHeight) ||
            Math.Abs(left.HalfWidth - right.HalfWidth) * ViewMoveDivisor > Math.Max(1, right.HalfWidth) ||
            Math.Abs(left.HalfHeight - right.HalfHeight) * ViewMoveDivisor > Math.Max(1, right.HalfHeight);

        if (_peer is null) return;
        var held = new ShipInput[4];
        int count = 0;
        // Collects up to four inputs, newest first, and stops at the first slot that no longer
        // holds its tick. The repeats cover packets lost to unreliable delivery.
        for (long tick = Tick; tick > Tick - 4; tick--)
        {
            int slot = (int)(tick % History);
            if (_ticks[slot] != tick) break;
            held[count++] = _inputs[slot];
        }
        // The scan rectangle rides only when it has moved or a resync is due.
        ViewRect? viewRect = null;
        if (View is { } current)
        {
            bool changed = _viewSent is not { } sent ||
                Tick - _viewSentTick >= ViewResendTicks || Moved(current, sent);
            if (changed)
            {
                viewRect = current;
                _viewSent = current;
                _viewSentTick = Tick;
            }
        }
        uint ackMask = 0;
        // Bit b is set when a baseline is held for tick _lastSnapshotTick - 1 - b. For example,
        // bit 0 stands for the tick just before the last snapshot.
        for (int back = 0; back < MaxRecent; back++)
            if (_baselines.Find(_lastSnapshotTick - 1 - back) is not null) ackMask |= 1u << back;
        int length = SimPackets.WriteInput(_packet, new(
            Tick, held[..count],
            _lastSnapshotTick, Target, viewRect, ackMask));
        Transmit(_packet.AsSpan(0, length), LiteNetLib.DeliveryMethod.Unreliable);
    }

    public bool SendBugReport(
        string description, byte[] screenshotPng, string category = "", byte[]? attachment = null,
        string logTail = "", string hardware = "")
    {
        // Returns false without sending when there is no Welcome. The log tail keeps its last
        // 16,000 characters and the hardware text its first 1,000.
        if (Welcome is null) return false;
        Send(new BugReport
        {
            Description = description,
            Screenshot = screenshotPng,
            Category = category,
            Attachment = attachment ?? [],
            // Cap the log tail and the hardware text.
            LogTail = logTail.Length > 16_000 ? logTail[^16_000..] : logTail,
            Hardware = hardware.Length > 1_000 ? hardware[..1_000] : hardware,
            Replay = Replay.Encode(),
            ClientBuild = _build,
            Context = new GameContext
            {
                ServerTick = _lastSnapshotTick,
                SectorId = SectorName,
                PositionX = Predicted.Position.X,
                PositionY = Predicted.Position.Y,
            },
        });
        return true;
    }

    public string? PortraitOf(uint shipId) => _faces.TryGetValue(shipId, out var fingerprint) ? fingerprint : null;

    public (string Face, string Look)? ProfileLooksOf(uint shipId) => _profileLooks.TryGetValue(shipId, out var looks) ? looks : null;

    public IReadOnlyList<ChatLine> ChatHistory => _chat;

    public int ChatReceived { get; private set; }

    public CommandReceipt? ChatRefusal { get; private set; }

    public int ChatRefusals { get; private set; }

    public NpcShipEntry? NpcOf(uint shipId) => _npcs.GetValueOrDefault(shipId);

    public IEnumerable<NpcShipEntry> NpcEntries => _npcs.Values;

    // The craft label as a last resort.
    public string NameOf(uint shipId) =>
        _names.GetValueOrDefault(shipId) ??
        (_npcs.TryGetValue(shipId, out var entry) ? entry.Name : null) ??
        CraftLabel(shipId);

    public string? OwnName => Welcome is null ? null : NameOf(Welcome.YourShipId);

    public ChatSendResult SendChat(string text)
    {
        if (Welcome is null) return ChatSendResult.NotConnected;
        // Chat commands are tried on the sanitized text first; a handled command counts as sent.
        // Length limits apply only to ordinary chat, where more than 200 characters is refused.
        if (TryChatCommand(ChatText.Sanitize(text))) return ChatSendResult.Sent;
        string clean = ChatText.Sanitize(text);
        if (clean.Length == 0) return ChatSendResult.Empty;
        if (clean.Length > 200) return ChatSendResult.TooLong;
        Guid commandId = Guid.CreateVersion7();
        _chatCommands.Add(commandId);
        _chatCommandOrder.Enqueue(commandId);
        while (_chatCommandOrder.Count > MaxRecent) _chatCommands.Remove(_chatCommandOrder.Dequeue());
        Send(new ChatSay { CommandId = commandId, Text = clean });
        return ChatSendResult.Sent;
    }

    /// <summary>
    /// Does nothing without a peer. Each call clears and reuses the one _writer, then sends
    /// reliable and ordered.
    /// </summary>
    private void Send(object message)
    {
        if (_peer is null) return;
        _writer.Clear();
        Wire.Encode(_writer, message);
        Transmit(_writer.Written, LiteNetLib.DeliveryMethod.ReliableOrdered);
    }

    public uint SystemId { get; private set; }

    public IReadOnlySet<uint> Known => _known;

    public int KnownVersion { get; private set; }

    // The newest jump status from the server.
    public JumpStatus? Jump { get; private set; }

    public int JumpUpdates { get; private set; }

    public int Jumps { get; private set; }

    public IReadOnlyList<uint> Route => _route;

    public bool JumpCharging => Jump is { State: JumpState.Charging };

    public double JumpSpeed => JumpCharge.JumpSpeed(OwnFit.Stats, Predicted.CargoMass);

    public bool JumpPaused => JumpCharging && _hasState && JumpCharge.Paused(
        OwnFit.Hull, OwnFit.Stats, Predicted.CargoMass, Predicted.Velocity.Length);

    // Ticks until departure, plus the ticks the charge was held paused, in seconds.
    public double JumpSecondsLeft
    {
        get
        {
            if (Jump is not { } charging) return 0;
            // Example: DepartTick 900, 30 held ticks and Tick 600 give (900 + 30 - 600) / 30 = 11
            // seconds. The result never goes below 0.
            return Math.Max(0, (charging.DepartTick + _jumpHeld - Tick) / 30.0);
        }
    }

    public bool JumpEscortsPace => JumpCharging && _escortsPace;

    /// <summary>
    /// The held count resets on every charging status. Chain and escort pacing are set only for a
    /// fresh charge: none was charging before, or the destination changed. Escorts pace when the
    /// ship is not towing and departure is further off than the estimate plus slack.
    /// </summary>
    private void NoteCharging(JumpStatus status)
    {
        bool fresh = Jump is not { State: JumpState.Charging } || Jump.DestinationSystemId != status.DestinationSystemId;
        _jumpHeld = 0;
        if (!fresh) return;
        NoteChain(status);
        bool leading = (OwnFlags & ShipFlags.Towing) != 0;
        _escortsPace = !leading && status.DepartTick - Tick >
            JumpEstimateTicks(status.Skipped) + EscortsPaceSlackTicks;
    }

    public (int Hop, int Of)? ChainHop => JumpCharging ? _chainHop : null;

    public int ChainHopsLeft => (_chainLeft > 0 && Tick <= _chainUntil) ? _chainLeft : 0;

    /// <summary>
    /// Chaining needs at least 2 chain jumps and no skipped systems. Example with 3: the first
    /// charge gives hop (1,3) and covers 3, and arrival leaves 2 hops valid for 300 ticks. A charge
    /// departing within 51 ticks then gives (2,3) with 1 left, and the next gives (3,3).
    /// </summary>
    private void NoteChain(JumpStatus status)
    {
        int chain = OwnFit.ChainJumps;
        if (chain < 2 || status.Skipped > 0)
        {
            _chainHop = null;
            _chainLeft = 0;
            _chainCovers = 0;
            return;
        }
        if (ChainHopsLeft > 0 && status.DepartTick - Tick <= 51)
        {
            _chainHop = (chain - _chainLeft + 1, chain);
            _chainLeft--;
            _chainCovers = 0;
        }
        else
        {
            _chainHop = (1, chain);
            _chainLeft = 0;
            _chainCovers = chain;
        }
    }

    public void ClearRoute() => ClearRouteSteps();

    public bool StartRoute()
    {
        if (Welcome is null || _route.Count == 0) return false;
        // A pending gate step other than 0 is used ahead of a jump request.
        if (_routeVia.Count > 0 && _routeVia[0] != 0)
        {
            Gate(GateCommandCode.Jump, _routeVia[0]);
            return true;
        }
        // A security-hop refusal for the same onward step is confirmed on resend.
        bool confirmed = Jump is { State: JumpState.Refused, Refusal: JumpRefusal.SecurityHop } hop
            && hop.Skipped == 0 && hop.DestinationSystemId == _route[0];
        Send(new JumpRequest { DestinationSystemId = _route[0], Confirm = confirmed,
            ArrivalOffset = ArrivalOffset, SeamPick = SeamPick });
        return true;
    }

    public int ArrivalOffset { get; set; }

    public uint SeamPick { get; set; }

    public void RequestJump(uint destination)
    {
        OneStep(destination);
        StartRoute();
    }

    public void LongJump(uint destination)
    {
        if (Welcome is null) return;
        // Unlike StartRoute, the confirmation here does not require Skipped to be 0.
        bool confirmed = Jump is { State: JumpState.Refused, Refusal: JumpRefusal.SecurityHop } hop
            && hop.DestinationSystemId == destination;
        OneStep(destination);
        Send(new JumpRequest { DestinationSystemId = destination, Confirm = confirmed,
            ArrivalOffset = ArrivalOffset, SeamPick = SeamPick });
    }

    public void CancelJump()
    {
        ClearRouteSteps();
        if (Welcome is not null) Send(new JumpRequest { Cancel = true });
    }

    private void OnJumpStatus(JumpStatus status)
    {
        switch (status.State)
        {
            case JumpState.Charging:
                break;
            case JumpState.Arrived:
                Jumps++;
                Clearance = null; // the new sector's board starts closed
                // Arrival opens the remaining chain hops only for a chain that covered more than
                // one hop, and only for the next 300 ticks.
                if (_chainCovers > 1) _chainLeft = _chainCovers - 1;
                _chainCovers = 0;
                _chainUntil = Tick + 300;
                // Only an arrival at the first route step advances the route; any other
                // destination drops the route.
                if (_route.Count > 0 && _route[0] == status.DestinationSystemId)
                    PopRouteStep();
                else
                    ClearRouteSteps();
                if (ContinueAfter(status.DestinationSystemId)) StartRoute();
                break;
            // A changed link or a security hop awaiting confirmation keeps the route.
            case JumpState.Refused when status.Refusal == JumpRefusal.LinkChanged ||
                                        (status.Refusal == JumpRefusal.SecurityHop && status.Skipped == 0):
                break;
            case JumpState.Refused:
            case JumpState.Cancelled:
                ClearRouteSteps();
                _chainLeft = 0;
                _chainCovers = 0;
                break;
        }
    }

    // The whole-client reset a sector change needs: identity (Id, SystemId, Welcome, the
    // charted Known set) is the caller's to keep or replace.
    private void EnterNewSector()
    {
        // With _hasState cleared, UpdateIn stops stepping ticks until a new state arrives.
        _hasState = false;
        _npcs.Clear();
        _craft.Clear();
        Market = null;
        _phantoms.Clear();
        _remotes.Clear();
        _shipScans.Clear();
        _shipScanAt.Clear();
        _asteroids.Clear();
        _rocks.Clear();
        _goneRocks.Clear();
        _sectorSince = -1;
        _predictedShots.Clear();
        _confirmedShots.Clear();
        Projectiles = [];
        Target = 0;
        OwnTarget = 0;
        _pilot = default;
    }

    public void Dispose()
    {
        // The network manager is stopped before the link layer is disposed.
        _net.Stop();
        _linkLayer.Dispose();
    }

    private void IndexPeoples()
    {
        // The index is rebuilt only when Standing is a different object by reference. When a
        // system appears under several peoples, TryAdd keeps the first, and empty names leave
        // PeopleNames unchanged.
        if (ReferenceEquals(_dangerFrom, Standing) && _peopleBookAt is not null) return;
        _dangerFrom = Standing;
        _peopleBookAt = new Dictionary<uint, string>();
        _peopleTiers = new Dictionary<string, (StandingLevel, bool)>(StringComparer.Ordinal);
        foreach (var people in Standing?.Peoples ?? Array.Empty<PeopleSpaceInfo>())
        {
            if (people.Name.Length > 0) PeopleNames[people.Faction] = people.Name;
            _peopleTiers[people.Faction] = ((StandingLevel)people.Level, people.Member);
            foreach (uint system in people.Systems) _peopleBookAt.TryAdd(system, people.Faction);
        }
    }
}
