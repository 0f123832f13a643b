using System.Security.Cryptography;
using System.Collections.Concurrent;
using So.Catalog;
using So.Sim.Fleet;
using So.Sim.Economy;
using So.Sim.Strategy;

namespace So.Sim.Traffic;

/// <summary>
/// Background NPC traffic: traders, patrols and pirates moving along lanes and gates.
/// </summary>
public sealed partial class TrafficSim {
    /// <summary>
    /// A gate trader with an open gate within six hops may buy a cargo here and haul it through the
    /// gate to a port within three hops of its far end. With no cargo that pays, it still goes
    /// through, to the nearest open port on the far side.
    /// </summary>
    private bool GateHaul(Npc n, Market here, long tick) {
        if (_gatesIn.Count == 0 || !GateTrader(n)) {
            return false;
        }
        int[] hops = Hops(n.System);
        List<TrafficGate> known = new();
        foreach ((uint s, TrafficGate[] gs) in _gatesIn) {
            // Systems past the end of the hop table are skipped rather than indexed.
            if ((ulong)s >= (ulong)hops.Length) {
                continue;
            }

            // Negative hop counts are skipped along with gates more than six hops away.
            if (hops[s] is >= 0 and <= 6) {
                foreach (TrafficGate g in gs) {
                    if (Open(g)) {
                        known.Add(g);
                    }
                }
            }
        }

        if (known.Count == 0) {
            return false;
        }

        // Only a share of the traders go by gate
        SplitMix rng = Rng(n, tick, 13);
        if (rng.NextDouble() >= GateHaulShare) {
            return false;
        }

        // Hashing order is not fixed
        known.Sort(static (a, b) => a.GateId.CompareTo(b.GateId));
        TrafficGate g0 = known[(int)(rng.Next() % (ulong)known.Count)];
        int[] far = Hops(g0.LinkSystem);
        int h0 = hops[g0.System];
        double fee = _catalog.SaleFee;
        // Free hold, never below zero, e.g. 100 t hold and 70 t aboard give 30.
        double take = Math.Max(0, Config.HoldTonnes - n.Tonnage);

        // Cargo here whose sale port is near the gate's far end, weighed against both legs and the toll
        List<(double Per, int Line, MarketSpec Dest, double Tonnes)> options = new();
        // Stops early once less than a tonne of hold is free.
        for (int li = 0; li < here.Spec.Lines.Count && take >= 1; li++) {
            MarketLineSpec ml = here.Spec.Lines[li];
            if (ml.Ask <= 0) {
                continue;
            }

            double stock = here.Stock(li);
            // Negative stock puts no cap on the amount; otherwise whole tonnes only, e.g. stock
            // 12.7 and 30 t of free hold give 12.
            double amt = stock < 0 ? take : Math.Min(take, Math.Floor(stock));
            if (amt < 1) {
                continue;
            }

            double paid = here.AskPerTonne(li, amt);
            foreach (MarketSpec dest in _specs) {
                if ((ulong)dest.SystemId >= (ulong)far.Length || far[dest.SystemId] is < 0 or > 3 ||
                    Blockaded(dest.SystemId)) {
                    continue;
                }

                int key = dest.IndexOf(ml.Commodity.Id);
                if (key < 0 || dest.Lines[key].BidRef <= 0) {
                    continue;
                }

                Market dm = _marketAt(dest.SystemId, dest.BodyId);
                if (dm == null) {
                    continue;
                }

                // Profit after the sale fee, the toll and the optional risk cost, e.g. bid 50, fee
                // 0.05, paid 40, 10 t, toll 20: (47.5 - 40) * 10 - 20 = 55.
                double net = (dm.BidPerTonne(key, (DemandKeys)NpcAccount, amt) * (1 - fee) - paid) * amt -
                             g0.Toll - (Config.RiskMargins ? HaulCost(h0 + far[dest.SystemId] + 1, amt) : 0);
                // The required margin scales with the outlay, paid per tonne times tonnes.
                if (net < HaulMargin(n.System, dest.SystemId, false) * paid * amt) {
                    continue;
                }

                // Profit per leg, counting the gate and the final stop; the divisor is at least 2,
                // e.g. 55 over 2 + 1 + 2 = 11.
                options.Add((net / (h0 + far[dest.SystemId] + 2), li, dest, amt));
            }
        }

        if (options.Count > 0) {
            // A pick from a few, and not the single best, or every ship here makes the same one
            options.Sort(static (a, b) => {
                if (a.Per != b.Per) {
                    return b.Per.CompareTo(a.Per);
                }

                if (a.Dest.SystemId != b.Dest.SystemId) {
                    return a.Dest.SystemId.CompareTo(b.Dest.SystemId);
                }

                return a.Dest.BodyId != b.Dest.BodyId ? a.Dest.BodyId.CompareTo(b.Dest.BodyId) : a.Line.CompareTo(b.Line);
            });
            // One of the best three, or fewer when there are fewer options.
            var (_, li, dest, amt) = options[(int)(rng.Next() % (ulong)Math.Min(3, options.Count))];
            // If no buy quote comes back, the ship falls through and still crosses empty.
            if (here.QuoteBuy(li, amt) is { } bq) {
                here.ApplyBuy(li, amt);
                n.Cargo = here.Spec.Lines[li].Commodity.Id;
                n.CargoTonnes = amt;
                n.CargoPaid = bq.Gross;
                ViaGateTo(n, g0, dest.SystemId, dest.BodyId);
                return true;
            }
        }

        // Nothing here pays for the trip; go through anyway, to the nearest port past the gate
        // that is not blockaded
        MarketSpec out0 = _specs.Where(d => (ulong)d.SystemId < (ulong)far.Length && far[d.SystemId] is >= 0 and <= 3 && !Blockaded(d.SystemId))
            .OrderBy(d => far[d.SystemId]).ThenBy(d => d.SystemId).ThenBy(d => d.BodyId).FirstOrDefault();
        // Nothing reachable on the far side: the ship is left unrouted and the caller is told no.
        if (out0 == null) {
            return false;
        }

        ViaGateTo(n, g0, out0.SystemId, out0.BodyId);
        return true;
    }

    /// <summary>
    /// Routes a ship through a gate to a destination: the lanes to the gate, the gate, then the
    /// lanes on from its far end.
    /// </summary>
    private void ViaGateTo(Npc n, TrafficGate g, uint system, uint body) {
        n.DestSystem = system;
        n.DestBody = body;
        n.Route.Clear();
        if (g.System != n.System) {
            List<uint> to = _galaxy.Route(n.System, g.System);
            if (to != null) {
                // The first entry is the system the route starts from, so it is dropped; a missing
                // route leaves the ship to start with the gate jump.
                n.Route.AddRange(to.Skip(1));
            }
        }

        // The gate jump is recorded as the arrival at the linked system.
        n.Route.Add(g.LinkSystem);
        if (system != g.LinkSystem) {
            List<uint> from = _galaxy.Route(g.LinkSystem, system);
            if (from != null) {
                n.Route.AddRange(from.Skip(1));
            }
        }
    }

    /// <summary>
    /// Sends a gate trader through the open gate that gives the shortest way to a destination,
    /// when that beats the route it already has.
    /// </summary>
    private void GateDetour(Npc n, uint system, uint body) {
        if (_gatesIn.Count == 0 || !GateTrader(n) || system == n.System) {
            return;
        }

        int[] from = Hops(n.System);
        // With no route yet any gate route wins; with one, a gate must be strictly shorter to
        // replace it.
        int best = n.Route.Count > 0 ? n.Route.Count : int.MaxValue;
        // Hops to the gate, the gate itself, then the hops on from its far end
        TrafficGate? pick = null;
        int cost = best;
        foreach ((uint s, TrafficGate[] gs) in _gatesIn) {
            if ((ulong)s >= (ulong)from.Length || from[s] is < 0 or > 6) {
                continue;
            }

            foreach (TrafficGate g in gs) {
                if (!Open(g)) {
                    continue;
                }

                int[] far = Hops(g.LinkSystem);
                if ((ulong)system >= (ulong)far.Length || far[system] < 0) {
                    continue;
                }

                // Hops to the gate's system, one for the jump, then hops from the far end.
                int k = from[s] + 1 + far[system];
                if (k < cost) {
                    pick = g;
                    cost = k;
                }
            }
        }

        if (pick is { } g0) {
            ViaGateTo(n, g0, system, body);
        }
    }

    private bool PatrolGateLeg(Npc n, long tick, Vec2 at) {
        // Only free background patrols take gate legs.
        if (_gatesIn.Count == 0 || n.Garrison || n.Agent != null || n.Work != null || n.Resident) {
            return false;
        }

        // Away from home with a gate here that leads back: half the time take it, else patrol here
        if (n.System != n.Home && _gatesIn.TryGetValue(n.System, out TrafficGate[] to) &&
            to.Any(g => g.LinkSystem == n.Home)) {
            SplitMix rng = Rng(n, tick, 14);
            // With no gate back found, the ship patrols here even though a link home exists.
            if (GateToward(n.System, n.Home) is { } back && rng.NextDouble() < 0.5) {
                GateTo(n, tick, at, back);
            } else {
                Cruise(n, tick, at, CruiseGoal.Waypoint, PatrolPoint(n, rng), 0);
            }

            return true;
        }

        if (!_gatesIn.TryGetValue(n.System, out TrafficGate[] gs)) {
            return false;
        }

        SplitMix r = Rng(n, tick, 14);
        foreach (TrafficGate g in gs) {
            // Only gates held by its own faction
            if (g.Power != n.Faction || !Open(g) || r.NextDouble() >= GatePatrolShare) {
                continue;
            }

            GateTo(n, tick, at, g);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Queues a background fight between a worker and a pirate, when an encounter can be set up.
    /// The pirate is marked as engaged and the worker as fighting until the fight is dropped.
    /// </summary>
    private void QueueFight(Npc worker, Npc pirate, long tick, ulong seed) {
        EncounterSetup es = PrepareEncounter(worker, pirate, tick, seed);
        if (es == null) {
            return;
        }

        pirate.Engaged = worker.Id;
        _fighting.Add(worker.Id);
        // The system, start and end are kept so that a worker that has since moved on or changed
        // activity can be told apart later.
        _fights.Enqueue((worker, pirate, tick, seed, es, (worker.System, worker.Start, worker.End)));
    }

    /// <summary>
    /// Fight calculator steps spent on queued background fights.
    /// </summary>
    public long FightSteps { get; private set; }

    private bool StartQueuedFights() {
        // While a round is spread over frames, the fights get a step budget
        int budget = _spreading ? Math.Max(Math.Max(1, Config.AbstractFightStepsPerTick), _fights.Count * 300) : int.MaxValue;
        while (_fights.Count > 0 && budget > 0) {
            (Npc Hauler, Npc Pirate, long Tick, ulong Seed, EncounterSetup Setup, (uint System, long Start, long End) At) e = _fights.Peek();
            if (!FightStillOn(e)) {
                DropFight(_fights.Dequeue());
                // Clears the running flag so the next fight at the front calls Begin afresh
                // instead of stepping the calculation of the one just dropped.
                _fightRunning = false;
                continue;
            }

            if (!_fightRunning) {
                _fightCalc.Begin(e.Setup, Config.CruiseSpeed);
                _fightRunning = true;
            }

            int before = _fightCalc.Frame.Ticks;
            _fightCalc.Step(budget);
            // At least one, so the budget always shrinks and the loop cannot spin when a step
            // advances no ticks.
            int took = Math.Max(1, _fightCalc.Frame.Ticks - before);
            FightSteps += took;
            budget -= took;
            if (!_fightCalc.Done) {
                // The unfinished fight stays at the front with the flag still set, so the next
                // call resumes it without calling Begin again.
                break;
            }

            _fightRunning = false;
            // Dequeued and released before the outcome is applied, so the pair is freed whether or
            // not the outcome still applies.
            DropFight(_fights.Dequeue());
            if (FightStillOn(e)) {
                ApplyEncounter(e.Hauler, e.Pirate, e.Tick, e.Seed, e.Setup, (_fightCalc.Outcome, _fightCalc.Frame));
            }
        }

        return _fights.Count == 0;
    }

    private void DropFight((Npc, Npc, long, ulong, EncounterSetup, (uint, long, long)) f) {
        _fighting.Remove(f.Item1.Id);
        // Only cleared if the pirate is still marked against this worker, so a later engagement
        // with another ship is left alone.
        if (f.Item2.Engaged == f.Item1.Id) {
            f.Item2.Engaged = 0;
        }
    }

    private bool FightStillOn((Npc Hauler, Npc Pirate, long Tick, ulong Seed, EncounterSetup Setup, (uint System, long Start, long End) At) f) {
        // The fight counts only while both ships are still registered here, both are background
        // and alive, the worker has no fight of its own, both share a system and the worker's
        // system, start and end still match the snapshot taken when it was queued.
        return ReferenceEquals(f.Hauler.Model, this) && ReferenceEquals(f.Pirate.Model, this) &&
               !f.Hauler.Real && !f.Pirate.Real &&
               f.Hauler.Activity != NpcActivity.Dead && f.Pirate.Activity != NpcActivity.Dead &&
               f.Hauler.Work.Fight == null && f.Pirate.System == f.Hauler.System &&
               f.Hauler.System == f.At.System && f.Hauler.Start == f.At.Start && f.Hauler.End == f.At.End;
    }

    private void Register(Npc n) {
        n.Model = this;
        // A real ship is also indexed under its ship id
        if (n.Real) {
            _active++;
            _byShip[n.ShipId] = n;
        }

        AddToSystem(n);
        if (n.Work is { } w) {
            w.Ship = n;
            SortedAdd(OwnerList(w.Owner), n);
            OrderChanged(n);
            _changed.Add(w.FleetId);
        }

        Due(n);
    }

    private void Unregister(Npc n) {
        if (n.Work is { } w) {
            if (_ownedBy.TryGetValue(w.Owner, out List<Npc> owned)) {
                SortedRemove(owned, n);
                if (owned.Count == 0) {
                    _ownedBy.Remove(w.Owner);
                }
            }

            if (_groupOf.Remove(n.Id, out (Guid, uint) g) && _groups.TryGetValue(g, out List<Npc> party)) {
                SortedRemove(party, n);
                if (party.Count == 0) {
                    _groups.Remove(g);
                }
            }

            if (_convoyGuards.Remove(n.Id)) {
                Follow(_convoysByOwner, w.Owner, n, false);
            }

            if (_escorts.Remove(n.Id)) {
                Follow(_escortsByOwner, w.Owner, n, false);
            }

            _watchScouts.Remove(n.Id);
            _hired.Remove(n.Id);
            _changed.Remove(w.FleetId);
            w.Ship = null;
        }

        RemoveFromSystem(n);
        _dueLate.Remove(n.Id);
        if (n.Real) {
            _active--;
            _byShip.Remove(n.ShipId);
        }

        // Clearing the model makes queued due entries and fights for this ship drop when they are
        // taken.
        n.Model = null;
    }

    /// <summary>
    /// Queues an NPC to be looked at again when its current activity ends at `n.End`. Entries are
    /// deleted lazily: one whose end no longer matches the ship is dropped when taken. A background
    /// NPC that falls due inside the period being run, past the cursor, is also picked up late.
    /// </summary>
    internal void Due(Npc n) {
        // A ship with no end time is never queued.
        if (n.End == long.MaxValue) {
            return; // Never due
        }

        // Ordered by end time, then id, so ships due on the same tick come out in id order.
        _due.Enqueue(n, (n.End, n.Id));
        // Due inside the running period and not yet reached by the cursor, so it must still run
        // this period.
        if (_period >= 0 && n.End <= _period && n.Id > _periodCursor && !n.Real) {
            _dueLate.Add(n.Id);
        }
    }

    /// <summary>
    /// Takes up to PrefetchPerTick entries that are due by this tick off the queue ahead of time,
    /// keeping them with their end time until TakeDue sorts them out.
    /// </summary>
    private void PrefetchDue(long tick) {
        int budget = 0;
        // At most PrefetchPerTick entries per tick are moved, spreading the dequeue work.
        while (budget < PrefetchPerTick && _due.TryPeek(out Npc n, out (long End, uint) k) && k.End <= tick) {
            _due.Dequeue();
            _dueSoon.Add((n, k.End));
            budget++;
        }
    }

    /// <summary>
    /// Takes every entry due by this tick off the queue and lists the background NPCs whose entry
    /// is still current, in id order. Stale entries, and ships no longer registered here, are dropped.
    /// </summary>
    private void TakeDue(long tick) {
        while (_due.TryPeek(out Npc p, out (long End, uint) k) && k.End <= tick) {
            _due.Dequeue();
            _dueSoon.Add((p, k.End));
        }

        // Only entries whose end still matches the ship count; they run in id order
        _dueList.Clear();
        _dueAt = 0;
        _dueLate.Clear();
        foreach (var (p, e) in _dueSoon) {
            // A ship rescheduled since being queued has a different end, so its old entry is
            // ignored here.
            if (ReferenceEquals(p.Model, this) && p.End == e && !p.Real) {
                _dueList.Add(p.Id);
            }
        }

        _dueSoon.Clear();
        _dueList.Sort();
    }

    private bool HasDue => _dueAt < _dueList.Count || _dueLate.Count > 0;

    /// <summary>
    /// The next due NPC in id order, merging the taken list with the ones that fell due late
    /// </summary>
    private uint? NextDue() {
        while (HasDue) {
            uint id;
            // Merges the two id-ordered sources, taking the late one when it is smaller.
            if (_dueLate.Count > 0 && (_dueAt >= _dueList.Count || _dueLate.Min < _dueList[_dueAt])) {
                id = _dueLate.Min;
                _dueLate.Remove(id);
            } else {
                id = _dueList[_dueAt++];
            }

            // Only ids past the cursor are still to be run this period
            if (id > _periodCursor) {
                return id;
            }
        }

        return null;
    }

    /// <summary>A jump changed where this NPC is: move it between systems</summary>
    internal void Moved(Npc n, uint was) {
        if (n.SystemSlot < 0) {
            return; // Not filed in a system
        }

        // Removed from the old system first, since its slot indexes that system's list.
        RemoveFromSystem(n, was);
        AddToSystem(n);
    }

    /// <summary>An order handed this ship to another captain</summary>
    internal void OwnerChanged(Npc n, Guid was) {
        if (_ownedBy.TryGetValue(was, out List<Npc> owned)) {
            SortedRemove(owned, n);
            if (owned.Count == 0) {
                _ownedBy.Remove(was);
            }
        }

        SortedAdd(OwnerList(n.Work.Owner), n);
        if (_escorts.Contains(n.Id)) {
            Follow(_escortsByOwner, was, n, false);
            Follow(_escortsByOwner, n.Work.Owner, n, true);
        }

        if (_convoyGuards.Contains(n.Id)) {
            Follow(_convoysByOwner, was, n, false);
            Follow(_convoysByOwner, n.Work.Owner, n, true);
        }

        OrderChanged(n);
    }

    /// <summary>
    /// An order might have given this one more to do _or less_
    /// </summary>
    internal void OrderChanged(Npc n) {
        Worker w = n.Work;
        (Guid, uint) now = (w.Owner, GroupKey(w));
        bool had = _groupOf.TryGetValue(n.Id, out (Guid, uint) was);
        // A group key of zero means no group.
        if (had && was.Item1 == now.Item1 && was.Item2 == now.Item2) {
            // Still in the same group
        } else {
            if (had && _groups.TryGetValue(was, out List<Npc> membership)) {
                SortedRemove(membership, n);
                if (membership.Count == 0) {
                    _groups.Remove(was);
                }
            }

            if (now.Item2 != 0) {
                if (!_groups.TryGetValue(now, out List<Npc> group)) {
                    _groups[now] = group = [];
                }

                SortedAdd(group, n);
                _groupOf[n.Id] = now;
            } else {
                _groupOf.Remove(n.Id);
            }
        }

        if (w.Order.Kind == FleetOrderKind.Convoy) {
            if (_convoyGuards.Add(n.Id)) {
                Follow(_convoysByOwner, w.Owner, n, true);
            }
        } else if (_convoyGuards.Remove(n.Id)) {
            Follow(_convoysByOwner, w.Owner, n, false);
        }

        if (w.Order.Kind == FleetOrderKind.Escort) {
            if (_escorts.Add(n.Id)) {
                Follow(_escortsByOwner, w.Owner, n, true);
            }
        } else if (_escorts.Remove(n.Id)) {
            Follow(_escortsByOwner, w.Owner, n, false);
        }

        if (w.Order is { Kind: FleetOrderKind.Scout, Watch: true }) {
            _watchScouts.Add(n.Id);
        } else {
            _watchScouts.Remove(n.Id);
        }

        // track paid fleets
        if (w.Contract != null) {
            _hired.Add(n.Id);
        } else {
            _hired.Remove(n.Id);
        }
    }


    public IEnumerable<Npc> HiredShips() => ByIds(_hired);

    private static void Follow(Dictionary<Guid, List<Npc>> by, Guid owner, Npc n, bool add) {
        if (!by.TryGetValue(owner, out List<Npc> list)) {
            // Removing from an owner with no list does nothing.
            if (!add) {
                return;
            }

            by[owner] = list = [];
        }

        if (add) {
            SortedAdd(list, n);
        } else {
            SortedRemove(list, n);
            // Empty lists are removed so the owner key sets list only owners that still have
            // ships.
            if (list.Count == 0) {
                by.Remove(owner);
            }
        }
    }

    private List<Npc> FollowersOf(Guid owner) {
        List<Npc> all = [.. EscortsOf(owner)];
        if (_convoysByOwner.TryGetValue(owner, out List<Npc> convoy)) {
            all.AddRange(convoy);
            // The escort list is already in id order; sorting is needed only once the convoy ships
            // are merged in.
            all.Sort(static (a, b) => a.Id.CompareTo(b.Id));
        }

        return all;
    }

    public IReadOnlyList<Npc> EscortsOf(Guid owner) =>
        _escortsByOwner.TryGetValue(owner, out List<Npc> l) ? l : [];

    /// <summary>Every owner with at least one escorting ship</summary>
    public IEnumerable<Guid> EscortOwners => _escortsByOwner.Keys;

    /// <summary>
    /// Whether a leader was recorded for this owner and it was last found with none
    /// </summary>
    public bool LeaderSettled(Guid owner) => _lastLeader.TryGetValue(owner, out EscortLeader? l) && l is null;

    /// <summary>Every standing scout under a watch order</summary>
    public IEnumerable<Npc> WatchScouts() => ByIds(_watchScouts);

    private IEnumerable<Npc> ByIds(SortedSet<uint> ids) {
        // A snapshot of the ids, so the set can change while the caller iterates; ids with no
        // registered NPC are skipped.
        foreach (uint id in ids.ToArray()) {
            if (NpcById(id) is { } n) {
                yield return n;
            }
        }
    }

    /// <summary>A worker's state changed: its fleet is reported by the next TakeChanged</summary>
    internal void Changed(Worker w) => _changed.Add(w.FleetId);

    public void TakeChanged(List<uint> into) {
        into.AddRange(_changed);
        _changed.Clear();
    }

    /// <summary>
    /// The fleet ships of an owner, in id order
    /// </summary>
    public IReadOnlyList<Npc> OwnedOf(Guid owner) =>
        _ownedBy.TryGetValue(owner, out List<Npc> l) ? l : [];

    /// <summary>
    /// The fleet ships sitting in a system, in id order
    /// </summary>
    public List<Npc> OwnedIn(uint system) {
        // Copied and sorted, since slot order is not id order.
        List<Npc> list = _ownedIn.TryGetValue(system, out List<Npc> s) ? [.. s] : [];
        list.Sort(static (a, b) => a.Id.CompareTo(b.Id));
        return list;
    }

    /// <summary>Every ship in a system, background NPCs first and then fleet ships</summary>
    public List<Npc> ShipsIn(uint system) {
        List<Npc> all = NpcsIn(system);
        all.AddRange(OwnedIn(system));
        return all;
    }

    /// <summary>Who owns at least one</summary>
    public IEnumerable<Guid> Owners => _ownedBy.Keys;

    private List<Npc> OwnerList(Guid owner) {
        if (!_ownedBy.TryGetValue(owner, out List<Npc> list)) {
            _ownedBy[owner] = list = [];
        }

        return list;
    }

    private Dictionary<uint, List<Npc>> SystemMap(Npc n) => n.Work != null ? _ownedIn : _npcIn;

    public List<Npc> NpcsIn(uint system) {
        List<Npc> list = _npcIn.TryGetValue(system, out List<Npc> s) ? [.. s] : [];
        // The slot order shifts with every swap-remove, so hand them out in id order
        list.Sort(static (a, b) => a.Id.CompareTo(b.Id));
        return list;
    }

    /// <summary>
    /// The registered real NPC with this ship id
    /// </summary>
    public Npc ByShip(uint shipId) => shipId != 0 && _byShip.TryGetValue(shipId, out Npc n) ? n : null;

    /// <summary>An NPC's ship id changed: re-index it and recount the real ones</summary>
    internal void RealChanged(Npc n, uint was) {
        if (was != 0) {
            _active--;
            // The index entry is removed only if it still points at this NPC.
            if (_byShip.TryGetValue(was, out Npc o) && ReferenceEquals(o, n)) {
                _byShip.Remove(was);
            }
        }

        if (n.ShipId != 0) {
            _active++;
            _byShip[n.ShipId] = n;
        }
    }

    private void AddToSystem(Npc n) {
        Dictionary<uint, List<Npc>> map = SystemMap(n);
        if (!map.TryGetValue(n.System, out List<Npc> list)) {
            map[n.System] = list = [];
        }

        n.SystemSlot = list.Count;
        list.Add(n);
    }

    private void RemoveFromSystem(Npc n) => RemoveFromSystem(n, n.System);

    private void RemoveFromSystem(Npc n, uint system) {
        Dictionary<uint, List<Npc>> map = SystemMap(n);
        if (n.SystemSlot < 0 || !map.TryGetValue(system, out List<Npc> list)) {
            return;
        }

        // Swap-remove, and repair the moved-in NPC's slot
        int i = n.SystemSlot;
        Npc last = list[^1];
        list[i] = last;
        // When the removed NPC is itself the last entry it is swapped onto its own slot here, and
        // the next line's reset to -1 must come after this one or it would keep a stale slot.
        last.SystemSlot = i;
        list.RemoveAt(list.Count - 1);
        n.SystemSlot = -1;
        if (list.Count == 0) {
            map.Remove(system);
        }
    }

    private static void SortedAdd(List<Npc> list, Npc n) {
        // Appending past the highest id is the common case
        if (list.Count == 0 || list[^1].Id < n.Id) {
            list.Add(n);
            return;
        }

        int i = IndexOf(list, n.Id);
        // A ship already present is not added twice.
        if (i < list.Count && list[i].Id == n.Id) {
            return;
        }

        list.Insert(i, n);
    }

    private static void SortedRemove(List<Npc> list, Npc n) {
        int i = IndexOf(list, n.Id);
        // Matched by reference, so another object with the same id is left in place.
        if (i < list.Count && ReferenceEquals(list[i], n)) {
            list.RemoveAt(i);
        }
    }

    private static int IndexOf(List<Npc> list, uint id) {
        int lo = 0;
        int hi = list.Count;
        while (lo < hi) {
            // The unsigned shift halves the sum correctly even if it overflows int; the result is
            // the first index whose id is not below the one sought, or the count.
            int mid = (lo + hi) >>> 1;
            if (list[mid].Id < id) {
                lo = mid + 1;
            } else {
                hi = mid;
            }
        }

        return lo;
    }

    /// <summary>The traffic role an agent of this kind takes</summary>
    public static NpcRole AgentRole(AgentKind k) => k switch {
        AgentKind.Pirate or AgentKind.Rebel => NpcRole.Pirate,
        AgentKind.BountyHunter or AgentKind.Mercenary => NpcRole.Patrol,
        AgentKind.Scavenger => NpcRole.Salvager,
        _ => NpcRole.Hauler
    };

    /// <summary>The faction an agent of this kind flies for</summary>
    private static string AgentFaction(AgentKind k) => k switch {
        AgentKind.Pirate => "pirate",
        AgentKind.Rebel => "rebel",
        _ => "sol"
    };

    /// <summary>The captain prefix shown for an agent</summary>
    private static string AgentTitle(AgentKind k) => k switch {
        AgentKind.BountyHunter => "Bounty hunter ",
        AgentKind.Mercenary => "Mercenary ",
        AgentKind.Scavenger => "Scavenger ",
        AgentKind.Explorer => "Explorer ",
        AgentKind.Pilgrim => "Pilgrim ",
        AgentKind.Rebel => "Rebel ",
        _ => ""
    };

    private bool Blockaded(uint system)
    {
        bool[] bl = State.Blockaded;
        // Systems outside the table count as not blockaded.
        return (ulong)system < (ulong)bl.Length && bl[system];
    }

    /// <summary>The lanes an NPC travels along: residents and ships outside the lane web use the jump links</summary>
    private IReadOnlyList<uint> Lanes(Npc n) => n.Resident || n.System >= _galaxy.WebCount
        ? _galaxy.JumpNeighbours(n.System)
        : _galaxy.Neighbours(n.System);

    /// <summary>
    /// The main body of a system's market, the target of an order in that system. The first of the
    /// system's bodies, so it is stable
    /// </summary>
    public uint MainBody(uint system) =>
        _bySystem.TryGetValue(system, out List<MarketSpec> specs) && specs.Count > 0 ? specs[0].BodyId : 0;

    /// <summary>
    /// Registered NPC whose id is `id`
    /// </summary>
    public Npc NpcById(uint id) {
        // Relies on the list being kept in id order.
        int i = IndexOf(_npcs, id);
        return i < _npcs.Count && _npcs[i].Id == id ? _npcs[i] : null;
    }

    /// <summary>
    /// The fixed id of a celebrity's yacht: bit 29 plus sixteen per celebrity index
    /// </summary>
    public static uint YachtId(int celebrity) => (uint)(1 << 29) + (uint)celebrity * 16;

    /// <summary>The celebrity's own yacht, if they are the kind that has one</summary>
    public Npc Yacht(int celebrity) => NpcById(YachtId(celebrity));
}
