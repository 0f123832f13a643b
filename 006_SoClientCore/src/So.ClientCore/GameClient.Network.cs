using So.Catalog;
using System.Runtime.InteropServices;
using System.Text.Json;
using So.Contracts;
using So.Protocol;
using So.Sim;
using So.Sim.Crafting;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.Social;
using So.Sim.Skills;
using So.Sim.World;
using LiteNetLib;
using LiteNetLib.Utils;

namespace So.ClientCore;

/// <summary>One network game client.</summary>
public sealed partial class GameClient : IDisposable, IFleetControl
{
    /// <summary>Runs what the simulated link had due: the replies coming back, and requests
    /// it is carrying out to the server. Called every step, just before the network gets
    /// its service.</summary>
    private void PumpLink()
    {
        // Read once, so both queues are judged against the same instant.
        long now = Clock.ElapsedMilliseconds;

        // Back first, in arrival order, exactly as the socket's own loop hands them over.
        while (_inbound.TryPeek(out var due) && due.Due <= now)
        {
            // Stops at the first entry not yet due. With a fixed delay, queue order is due order.
            _inbound.Dequeue();
            Deliver(due.Bytes, due.Method);
        }

        // Then forward what the client has asked for, into the socket as if it never left.
        while (_outbound.TryPeek(out var asked) && asked.Due <= now)
        {
            _outbound.Dequeue();
            // With no peer, whatever falls due is dropped.
            _peer?.Send(asked.Bytes, asked.Method);
        }

        // A message written after the step's own update still goes this step, not the next.
        _net.TriggerUpdate();
    }

    /// <summary>Gives a request or a response its way onto the wire.</summary>
    private void Transmit(ReadOnlySpan<byte> data, DeliveryMethod method)
    {
        // Nothing is queued before a peer exists; such messages are lost, not deferred.
        if (_peer == null) return;

        if (_link == null)
        {
            // With no simulated link, messages go straight to the socket.
            _peer.Send(data, method);
            // An unreliable message goes now rather than waiting for the next update.
            if (method == DeliveryMethod.Unreliable) _net.TriggerUpdate();
            return;
        }

        // A lost unreliable message is simply gone; a reliable one is what the link is for.
        if (Lost(method)) return;
        // The span does not outlive this call, so the bytes are copied. Due time is now plus the
        // one-way delay.
        _outbound.Enqueue((Clock.ElapsedMilliseconds + _link.OneWayDelayMs, data.ToArray(), method));
    }

    /// <summary>A message, off the wire, into the shapes the rest of the client reads.</summary>
    private void Deliver(ReadOnlySpan<byte> bytes, DeliveryMethod method)
    {
        object message;
        // Unreliable traffic is snapshots only. It never reaches Wire.Decode, RawReceived or the
        // handlers.
        if (method == DeliveryMethod.Unreliable)
        {
            var state = SimPackets.ReadSnapshot(bytes, _baselines);
            // Counted rather than thrown; a later full snapshot restores the stream.
            if (state == null) { DeltaMisses++; return; } // no baseline yet, or no longer

            // A nonzero baseline tick means the snapshot arrived as a delta.
            if (state.BaselineTick > 0) DeltaSnapshots++;

            // Only the newest snapshot waits for the next Update. An older or equal one arriving
            // later is dropped.
            if (_pending == null || state.Tick > _pending.Tick) _pending = state;
            return; // applied next Update, its relative stamps need `Tick` to be this step's
        }

        // Every reliable payload is copied out before decoding, including ones no handler
        // understands.
        RawReceived?.Invoke(bytes.ToArray());

        message = Wire.Decode(bytes);
        // Fires for every decoded message, including those a handler below then claims.
        Received?.Invoke(message);

        // The first handler that returns true ends dispatch. Moving one handler can hand its
        // messages to another or starve the switch below.
        if (HandleSongs(message)) return;
        if (HandleBar(message)) return;
        if (HandleLights(message)) return;
        if (HandleDiscovery(message)) return;
        if (HandleShelters(message)) return;
        if (HandleCharts(message)) return;
        if (HandleEscape(message)) return;
        if (HandleFauna(message)) return;
        if (HandleSovereign(message)) return;
        if (HandleHeists(message)) return;
        if (HandleCrew(message)) return;
        if (HandleScience(message)) return;
        if (HandleCatalogs(message)) return;
        if (HandleCompetitions(message)) return;
        if (HandleIntegrity(message)) return;
        if (HandleModuleFamilies(message)) return;
        if (HandleOrigins(message)) return;
        if (HandleEncounters(message)) return;
        if (HandleLodes(message)) return;
        if (HandleWrecks(message)) return;
        if (HandleSocial(message)) return;
        if (HandlePhenomena(message)) return;
        if (HandleLaunchPhenomena(message)) return;
        if (HandleStarOverlay(message)) return;
        if (HandleHeldNames(message)) return;
        if (HandleFuel(message)) return;
        if (HandleAmmo(message)) return;
        if (HandleAdmin(message)) return;
        if (HandleLiveOps(message)) return;
        if (HandleTrust(message)) return;
        if (HandleTracking(message)) return;
        if (HandleSensors(message)) return;
        if (HandleTerritory(message)) return;
        if (HandleRoutes(message)) return;
        if (HandleLoss(message)) return;
        if (HandleTradeDesk(message)) return;
        if (HandleSurveyData(message)) return;
        if (HandleColony(message)) return;
        if (HandleAssistant(message)) return;
        if (HandleDocking(message)) return;
        if (HandleLanguages(message)) return;
        if (HandleStore(message)) return;
        if (HandleStrategy(message)) return;
        if (HandleHistory(message)) return;
        if (HandleCivs(message)) return;
        if (HandleAlerts(message)) return;
        if (HandleBayCraft(message)) return;
        if (HandleSurvey(message)) return;
        if (HandleHulls(message)) return;
        if (OnMarkets(message)) return;

        switch (message)
        {
            case Welcome welcome:
                // A new ship means a new sector, whatever the stream figures said.
                if (Welcome != null) EnterNewSector();
                ResetLights(); // the previous crew's lamps do not follow a re-login
                Welcome = welcome;
                DisconnectReason = null;
                // Our own ship must never be drawn as a remote.
                _remotes.Remove(welcome.YourShipId);
                break;
            case SectorInfo sector:
                SectorName = sector.Name;
                SystemId = sector.SystemId;
                // An unknown system gets no wells, no fields and a zero edge, never the previous
                // system's.
                _wells = Galaxy.Find(sector.SystemId)?.Wells ?? [];
                // Dropped so the well lookup is rebuilt for the new system.
                _wellsAt = null;
                _siteStorms.Clear();
                _zones = Galaxy.Find(sector.SystemId)?.Fields ?? [];
                Edge = Galaxy.Find(sector.SystemId)?.Edge ?? 0;
                // A system the galaxy does not know has no stars; never fall back to the home system's.
                _stars = Galaxy.Find(sector.SystemId) is { } row ? StarBody.Of(row) : [];
                Security = sector.Security;
                Faction = sector.Faction;
                _bodies.Clear();
                _bodies.AddRange(sector.Bodies.Select(b =>
                {
                    // The wire's landing code and the sim's landing class share names, not numbers.
                    var landing = b.Landing switch { LandingCode.Port => LandingClass.Port, LandingCode.Scenic => LandingClass.Scenic, _ => LandingClass.NoLanding };
                    return new Body(b.Id, b.Name, new Vec2(b.Position.X, b.Position.Y), b.Radius, b.Kind switch { So.Contracts.BodyKind.Moon => So.Sim.World.BodyKind.Moon, So.Contracts.BodyKind.Station => So.Sim.World.BodyKind.Station, _ => So.Sim.World.BodyKind.Planet },
                        b.ProtectedRadius, landing != LandingClass.NoLanding, landing) { NoDock = b.NoDock };
                }));
                // A system with no moving body keeps its footprint and listens for none.
                if (Galaxy.Find(sector.SystemId) is { Orbits.Moves: true } orbiting)
                {
                    _orbits = orbiting.Orbits;
                    _orbitAt = new Vec2[_orbits.Count];
                    // Maps each sector body to its index in the galaxy row, or -1 when the row
                    // lacks it.
                    _orbitIndex = _bodies.Select(b => orbiting.Bodies.ToList().FindIndex(x => x.Id == b.Id)).ToArray();
                }
                else _orbits = null;
                // MinValue forces the next placement to run, even if Tick matches the last one.
                _orbitPlaced = long.MinValue;
                PlaceBodies(Tick);
                CivsOnArrival();
                RouteSector(sector.SystemId);
                break;
            case ShipFit fit:
                // Skills apply only to our own ship's fit. A fit that fails to parse removes any
                // stale one for that ship.
                if (Fit.TryCreate(new ShipLayout(fit.HullId, fit.Modules.Select(m => new LayoutEntry(m.Socket, m.Module)).ToArray()), out var parsed, out _) == FitError.None)
                    _fits[fit.ShipId] = fit.ShipId == Welcome?.YourShipId ? parsed.WithSkills(Skills.Effects()) : parsed;
                else _fits.Remove(fit.ShipId);
                // Runs even when parsing failed, so the refit step always hears of the arrival.
                if (fit.ShipId == Welcome?.YourShipId) CatalogRefitArrived();
                break;
            case SkillSheet sheet:
                OnSkillSheet(sheet);
                break;
            case Wallet wallet:
                Credits = wallet.Credits;
                Carried = wallet.Carried; HoldMinutes = wallet.HoldMinutes;
                HoldChain = wallet.HoldChain; StarterHeld = wallet.StarterHeld;
                break;
            case MarketView view:
                OnMarketView(view);
                break;
            case ServicesView svc:
                Services = svc; ServicesViews++;
                break;
            case RepairResult rep:
                LastRepair = rep; Credits = rep.Balance;
                break;
            case JobBoard board:
                Board = board; Boards++;
                SeenBoards.Remember(board, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                break;
            case BoardsView view:
                OnBoardsView(view);
                break;
            case ContractView contract:
                MyContracts = contract; ContractViews++;
                break;
            case ActiveJobs running:
                // The server's own job progress.
                Jobs = running.Jobs;
                Stories = running.Stories;
                JobUpdates++;
                break;
            case JobResult result:
                LastJobResult = result; JobResults++;
                // A payout, or a view of the job, carries the balance with it.
                if (result.Outcome == JobStatusCode.View || result.Credits > 0)
                    Credits = result.Balance;
                break;
            case FleetView fleet:
                OnFleetView(fleet);
                break;
            case FleetNotice note:
                OnFleetNotice(note);
                break;
            case LogoutSummary done:
                Summary = done; Summaries++;
                break;
            case ShipyardView yard:
                Shipyard = yard; ShipyardViews++;
                break;
            case IndustryView order:
                OnIndustryView(order);
                break;
            case BuildPreview preview:
                OnBuildPreview(preview);
                break;
            case Shipments shipped:
                ShipmentLines = shipped.Lines; ShipmentUpdates++;
                break;
            case SupplyQuote quote:
                LastSupplyQuote = quote;
                break;
            case FittingView view:
                OnFittingView(view);
                break;
            case PlansView listed:
                OnPlansView(listed);
                break;
            case CraftingView work:
                OnCraftingView(work);
                break;
            case AugmentView view:
                OnAugmentView(view);
                break;
            case ReadyToFlyView craft:
                _readyToFly[craft.HullId] = craft; ReadyToFlyViews++;
                break;
            case TradeResult traded:
                OnTradeResult(traded);
                break;
            case XpGain gain:
                OnXpGain(gain);
                break;
            case SessionDeadline deadline:
                OnDeadline(deadline);
                break;
            case Pong pong:
                // The pong echoes this client's own clock, so the difference is a full round trip
                // on one clock.
                RoundTripMs = Clock.ElapsedMilliseconds - pong.ClientTimeMs;
                break;
            case CommandReceipt receipt:
                // A chat line's refusal goes to its own slot.
                if (_chatCommands.Contains(receipt.CommandId))
                {
                    ChatRefusal = receipt;
                    ChatRefusals++;
                    break;
                }
                var applied = receipt;
                // The receipt is offered to the report and sell-all trackers as well as stored as
                // LastReceipt.
                TakeReportReceipt(applied);
                LastReceipt = applied;
                TakeSellAllReceipt(applied);
                break;
            case KnownSystems known:
                // A full answer restates the catalogue, so what it omits is news too.
                if (!known.Added) _known.Clear();
                _known.UnionWith(known.SystemIds);
                KnownVersion++;
                break;
            case JumpStatus jump:
                // Runs while Jump still holds the previous status.
                if (jump.State == JumpState.Charging) NoteCharging(jump);
                Jump = jump; JumpUpdates++;
                OnJumpStatus(jump);
                break;
            case NpcShips roster:
                // Entries are added or replaced, never removed here.
                foreach (var npc in roster.Ships) { _npcs[npc.ShipId] = npc; NoteAbandoned(npc); }
                break;
            case Roster roster:
                // A roster is a full restatement: pilots it leaves out lose their name, face and
                // look.
                _names.Clear();
                _faces.Clear();
                _profileLooks.Clear();
                foreach (var p in roster.Pilots)
                {
                    _names[p.ShipId] = p.Name;
                    _faces[p.ShipId] = p.Portrait;
                    if (p.Frame.Length > 0 || p.PortraitBg.Length > 0) _profileLooks[p.ShipId] = (p.Frame, p.PortraitBg);
                }
                break;
            case ServerNotice notice:
                OnServerNotice(notice);
                break;
            case ChatLine line:
                _chat.Add(line);
                // Only the newest MaxChatHistory lines are kept; the oldest goes first.
                if (_chat.Count > MaxChatHistory) _chat.RemoveAt(0);
                ChatReceived++;
                break;
        }
    }

    /// <summary>Applies a position from the stream, filtered the way the authority does.</summary>
    internal void OnSnapshot(Snapshot s)
    {
        // An older datagram, or one for a ship that is no longer ours, is not evidence of the flight now.
        if (s.Tick <= _lastSnapshotTick) return;
        // Before the welcome, snapshots for any ship are accepted.
        if (Welcome is { } welcome && s.OwnShipId != welcome.YourShipId) return;
        // Recorded only after the ownership check, so a foreign snapshot cannot push the tick
        // forward.
        _lastSnapshotTick = s.Tick;
        // Slack stamped at or before the last clock step describes the old clock and is ignored.
        if (s.Tick > _clockStepGuard) _lastSlack = s.Slack;

        OwnDefenses = s.OwnDefenses;
        OwnFlags = s.OwnFlags;
        OwnTarget = s.OwnTarget;
        OwnOre = s.OwnOre;
        NoteLodeWork();
        bool rocksChanged = false;
        // Remembers the first snapshot tick since the sector started.
        if (_sectorSince < 0) _sectorSince = s.Tick;

        if (s.Asteroids is { Length: > 0 } rocks)
        {
            foreach (var r in rocks)
            {
                // Compared with the previous record before it is overwritten.
                if (_asteroids.TryGetValue(r.Id, out var previous)) NoteRockChange(previous, r);
                _asteroids[r.Id] = r;
                _asteroidSeen[r.Id] = s.Tick;
            }

            rocksChanged = true;
        }

        if (s.GoneAsteroids is { Length: > 0 } gone)
        {
            foreach (var id in gone)
            {
                // The server says the rock is gone; forget it once.
                if (_goneRocks.Add(id) && _asteroids.Remove(id, out var broken))
                {
                    _asteroidSeen.Remove(id);
                    rocksChanged = true;
                    _brokenRocks.Enqueue(broken);
                    while (_brokenRocks.Count > 64) _brokenRocks.Dequeue();
                }
            }
        }

        if (s.Own is { } own)
        {
            // Rocks near the ship that the stream has not mentioned for a while are gone.
            if (s.Tick % 30 == 0)
            {
                // Only rocks near the ship can be judged missing. A rock with no seen stamp counts
                // as seen this tick.
                foreach (var r in _asteroids.Values)
                    if (s.Tick - _asteroidSeen.GetValueOrDefault(r.Id, s.Tick) > StaleAsteroidTicks && (r.Position - own.Position).Length < StaleAsteroidRange)
                        _staleRocks.Add(r.Id);
            }
        }

        // Stale rocks are also marked gone, so a later gone notice for them is a no-op.
        if (_staleRocks.Count > 0)
        {
            foreach (var id in _staleRocks) { _asteroids.Remove(id); _asteroidSeen.Remove(id); _goneRocks.Add(id); }
            _staleRocks.Clear();
            rocksChanged = true;
        }

        // Rebuilt in id order so the list is stable between frames. A non-positive tonnage is
        // carried as 0.005 t.
        if (rocksChanged) { _rocks.Clear(); _rocks.AddRange(System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderBy(_asteroids.Values, a => a.Id), a => new Asteroid(a.Id, a.Position, a.Radius, a.Ore, a.Tonnes > 0 ? a.Tonnes : 0.005, a.StartTonnes))); }
        Scrap = s.Scrap ?? [];
        ScrapTick = s.Tick;
        NoteWrecks();
        Projectiles = s.Projectiles ?? [];
        ProjectilesTick = s.Tick;
        uint mine = Welcome?.YourShipId ?? 0;
        // Each newly confirmed own shot retires the oldest predicted one, first in, first out.
        foreach (var shot in Projectiles)
            if (shot.Owner == mine && _confirmedShots.Add(shot.Id) && _predictedShots.Count > 0) _predictedShots.RemoveAt(0);
        // Only shots still in flight need remembering as confirmed.
        _confirmedShots.IntersectWith(Projectiles.Select(p => p.Id));

        if (s.Own is { } state)
        {
            // `Slack` is the authority's measure of how much of this client's lead it last
            // accepted. Beyond the limit the clock is stepped back to the authority's offset;
            // unlike `Resync`, the prediction stands and only the timestamps move.
            if (_hasState && s.Slack > 30 && s.Tick > _clockStepGuard) StepClockBack(s);

            // No state yet, the authority at or past our own tick, or more than the replay
            // window behind it: re-base on whatever the server says. Inside the window,
            // replay from the acknowledged tick.
            if (!_hasState || s.Tick >= Tick || Tick - s.Tick > StaleClockTicks)
            {
                // Counts re-bases caused by the authority reaching or passing the predicted tick.
                if (_hasState && s.Tick >= Tick) ResyncsBehind++;
                // The server's pilot state is set before Resync, because the replay inside it
                // reads _pilot.
                _pilot = ServerPilot(s);
                Resync(state, s.Tick);
            }
            else
                Reconcile(state, ServerPilot(s), s.Tick);
        }

        foreach (var ship in s.Others)
        {
            // Our own ship is predicted locally, never placed as a remote.
            if (ship.Id == mine) continue;
            if (!_remotes.TryGetValue(ship.Id, out var view))
                _remotes[ship.Id] = view = new RemoteView { Id = ship.Id };
            view.Combat = ship.Combat;
            view.Detailed = true;
            Place(view, ship.State, ship.LastInput, s.Tick);
        }

        if (s.Coarse is { } coarse)
            foreach (var ship in coarse)
            {
                if (ship.Id == mine) continue;
                if (!_remotes.TryGetValue(ship.Id, out var view))
                    _remotes[ship.Id] = view = new RemoteView { Id = ship.Id };
                // Coarse entries carry only flags, so the rest of the combat record is kept.
                view.Combat = view.Combat with { Flags = ship.Flags };
                // Coarse entries carry no input, so the remote extrapolates with none.
                Place(view, new ShipState(ship.Position, ship.Velocity, ship.Heading, 0), ShipInput.None, s.Tick);
            }

        foreach (var view in _remotes.Values)
            if (s.Tick - view.SnapshotTick > StaleTicks) _staleRemotes.Add(view.Id);

        // Removal happens after the scan, because the dictionary cannot change while being
        // enumerated.
        foreach (var id in _staleRemotes) _remotes.Remove(id);
        _staleRemotes.Clear();
        NoteEchoes(s);
    }

    private void Place(RemoteView view, ShipState state, ShipInput input, long snapshotTick)
    {
        // A snapshot older than the one already placed is ignored.
        if (snapshotTick < view.SnapshotTick) return;
        view.SnapshotTick = snapshotTick;
        view.LastInput = input;

        // Carried forward over the ticks this client runs ahead of the snapshot, within a cap.
        long lag = Math.Clamp(Tick - snapshotTick, 0, 15);
        for (int extra = 0; extra < lag; extra++) state = ExtrapolateRemote(view, state);

        // The first placement has nothing to smooth from.
        if (view.Present == default)
            view.PreviousPresent = state;
        else
        {
            // The jump is added to the visual error so the drawn ship eases over instead of
            // snapping. PreviousPresent moves by the same offset so interpolation stays
            // continuous.
            view.VisualError += view.Present.Position - state.Position;
            view.VisualHeadingError = HeadingSmoothing.Add(view.VisualHeadingError, view.Present.Heading, state.Heading);
            view.PreviousPresent = view.PreviousPresent with
            {
                Position = view.PreviousPresent.Position - (view.Present.Position - state.Position),
                Heading = FixedAngle.Normalize(view.PreviousPresent.Heading - FixedAngle.Delta(state.Heading, view.Present.Heading)),
            };
        }

        view.Present = state;
    }

    /// <summary>
    /// Undocked means no landing state. Still docked at the same body keeps the local landing,
    /// clamp and launch state. A new body starts them fresh.
    /// </summary>
    private PilotState ServerPilot(Snapshot s) => s.OwnDockedBody == 0
        ? new PilotState(0, (s.OwnFlags & ShipFlags.LastInteract) != 0, default, 0, false)
        : _pilot.DockedBody == s.OwnDockedBody
        ? new PilotState(s.OwnDockedBody, (s.OwnFlags & ShipFlags.LastInteract) != 0,
            _pilot.Landing, _pilot.ClampUntil, _pilot.LaunchQueued)
        : new PilotState(s.OwnDockedBody, (s.OwnFlags & ShipFlags.LastInteract) != 0, default, 0, false);

    /// <summary>Puts the clock back to what the authority's own clock says it is, without
    /// discarding the history a replay needs. Unlike `Resync`, this replaces the *timestamps*,
    /// not the world — the steps already taken stand.</summary>
    private void StepClockBack(Snapshot s)
    {
        // Drops back by the slack beyond the target, but never to or below the authority's tick.
        // Example: slack 40 over a target of 10 takes Tick 200 to 170.
        long tick = Math.Max(s.Tick + 1, Tick - (s.Slack - TargetSlackTicks));
        int slot = (int)(tick % History);
        // Steps only backwards, and only when the ring still holds that tick's state; otherwise
        // nothing changes.
        if (tick >= Tick || _ticks[slot] != tick) return;

        // Every tick beyond the new one is cleared, so a replay cannot find an entry stamped
        // later than the clock.
        var before = Predicted;
        // Later entries are invalidated so a replay cannot use states from ticks that no longer
        // exist.
        for (long t = tick + 1; t <= Tick; t++)
        {
            int clear = (int)(t % History);
            if (_ticks[clear] == t) _ticks[clear] = -1;
        }
        Tick = tick;
        PreviousPredicted = _states[slot];
        Predicted = _states[slot];
        _pilot = _pilots[slot];
        // The jump is smoothed visually, but past 50 m the error is dropped and the ship is drawn
        // where it is.
        VisualError += before.Position - Predicted.Position;
        if (VisualError.Length > 50) VisualError = default;
        VisualHeadingError = HeadingSmoothing.Add(VisualHeadingError, before.Heading, Predicted.Heading);

        // One step per snapshot stamped after this one is enough to correct a persistent offset.
        _clockStepGuard = tick;
        // Reset to the target so the next snapshot's check starts from a settled slack.
        _lastSlack = TargetSlackTicks;
        ClockStepBacks++;
    }

    private void Resync(ShipState own, long tick)
    {
        // The first sync is not counted as a resync.
        if (_hasState) Resyncs++;
        _hasState = true;
        // Cleared rather than trimmed: nothing in the old window can lie about the new Tick.
        Array.Fill(_ticks, -1L);
        // Runs ahead of the authority by the target slack plus the latency estimate.
        Tick = tick + TargetSlackTicks + LatencyTicks();
        Predicted = PreviousPredicted = own;
        for (long predict = tick + 1; predict <= Tick; predict++)
        {
            // Field effects are sampled at the tick being stepped from.
            _fieldTick = predict - 1;
            (Predicted, _pilot) = Predict(Predicted, _pilot, ShipInput.None, Target);
        }
        // No interpolation spans the re-base: previous and current are the same state.
        PreviousPredicted = Predicted;
        VisualError = default;
        VisualHeadingError = 0;
        // Leftover frame time from before the re-base is discarded.
        _accumulator = 0;
    }

    /// <summary>How far ahead of the authority this client is worth running, in ticks.</summary>
    /// <remarks>Half the round trip, because that is how long a command takes to arrive —
    /// and a command that arrives late becomes an input the authority ran fewer ticks, which is
    /// the resimulation all over again.</remarks>
    private int LatencyTicks() => _peer == null ? 1 : (int)Math.Ceiling(
        (RoundTripMs ?? (_peer.RoundTripTime + 2 * (_link?.OneWayDelayMs ?? 0))) / 2 / (1000.0 / SimConstants.SimulationTickHz));
}
