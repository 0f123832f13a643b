/*
 * Seeds the NPC roster and advances the abstract, off-screen simulation in periods. Populate gives
 * each NPC a sequential id, first per galaxy system and then per origin region, and sends each one
 * through Register and Reborn. StepAbstract opens a period, and StepSlice completes due NPC legs
 * in budgeted slices. Once no NPC is due, StepSlice runs Encounters and then the queued fights,
 * and only after that closes the period. The encounter phase keeps its cursors and snapshots in
 * the _enc fields, so it can stop partway through one call and resume in a later one. Complete
 * routes each arrival by activity into Hold, Cruise, Dock or NextLeg, and Kill turns an NPC into a
 * dead one with a respawn timer.
 */
using So.Sim.Economy;
using So.Sim.Fleet;
using So.Sim.Mining;
using So.Sim.World;

using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Traffic;

public sealed partial class TrafficSim
{
    public void Populate(long tick)
    {
        // The clock is set to the population tick before any Reborn call below runs.
        Clock(tick);
        // A second call would add a full duplicate roster, with ids starting again at 1.
        if (_npcs.Count > 0) throw new InvalidOperationException("Already populated.");
        // Ids start at 1 and only increase, through both loops here and then through
        // PopulateOrigins by ref, so Populate never assigns id 0.
        uint next = 1; const string sol = "sol";
        // Only the salvager pass checks this budget; the first pass creates every hauler, miner,
        // patrol and pirate regardless of it.
        int budget = PopulationOf(0);

        foreach (var sys in _galaxy.Systems)
        {
            // Each call uses up one id and adds the NPC to the roster before it is registered and
            // reborn.
            void Make(NpcRole role, string faction, uint homeBody)
            {
                var n = new Npc { Id = next++, Role = role, Faction = faction, Home = sys.Id, HomeBody = homeBody, System = sys.Id };
                _npcs.Add(n);
                Register(n);
                Reborn(n, tick, first: true);
            }

            // A system with no entry gets an empty list, so it gets no haulers or miners, and its
            // patrols get home body 0.
            var mine = _bySystem.GetValueOrDefault(sys.Id) ?? new();
            int boost = CapitalBoost(sys.Id);
            if (mine.Count > 0)
            {
                for (int i = 0; i < mine.Count; i++)
                    for (int k = 0; k < HaulersAt(mine[i].Class) * boost; k++) Make(NpcRole.Hauler, sol, mine[i].BodyId);
                int miners = MinersIn(sys.Belts.Count) * boost;
                // Miners are spread round-robin over the entries: with 3 entries and 5 miners,
                // home bodies go 0, 1, 2, 0, 1.
                for (int i = 0; i < miners; i++) Make(NpcRole.Miner, sol, mine[i % mine.Count].BodyId);
            }
            int piratesHere = CorePirates(sys.Security);
            // The patrol count depends on the pirate count just computed, so pirates are worked
            // out first.
            int guards = LawPatrols(sys.Security, piratesHere, mine.Count > 0);
            for (int i = 0; i < guards; i++) Make(NpcRole.Patrol, sol, mine.Count > 0 ? mine[i % mine.Count].BodyId : 0);
            for (int i = 0; i < piratesHere; i++) Make(NpcRole.Pirate, "pirate", 0);
        }

        // Salvagers come in a separate pass after every system's other roles exist, so the budget
        // check counts the whole roster.
        foreach (var sys in _galaxy.Systems)
        {
            var mine = _bySystem.GetValueOrDefault(sys.Id) ?? new();
            // The loop stops as soon as the roster reaches the budget, which can leave later
            // systems without salvagers.
            for (int i = 0;
                 i < SalvagersIn(mine.Count) * CapitalBoost(sys.Id) && _npcs.Count < budget;
                 i++)
            {
                var n = new Npc
                {
                    Id = next++, Role = NpcRole.Salvager, Faction = sol,
                    Home = sys.Id, HomeBody = mine[i % mine.Count].BodyId, System = sys.Id,
                };
                _npcs.Add(n);
                Register(n);
                Reborn(n, tick, first: true);
            }
        }

        // Origin NPCs continue the same id sequence, and next comes back advanced.
        PopulateOrigins(tick, ref next);
        // A StepAbstract call at or after this tick opens the first period straight away.
        _nextAbstract = tick;
    }

    /// <summary>Populates every origin region once, its systems ordered
    /// by jump distance from the region's capital.</summary>
    private void PopulateOrigins(long tick, ref uint next)
    {
        // A ref parameter cannot be captured by a local function, so the counter is copied here
        // and written back at the end.
        uint id = next;

        Npc Make(
            StarSystem sys, NpcRole role, string faction, uint body)
        {
            var n = new Npc
            {
                Id = id++, Role = role, Faction = faction,
                Home = sys.Id, HomeBody = body, System = sys.Id,
            };
            _npcs.Add(n);
            Register(n);
            Reborn(n, tick, first: true);
            return n;
        }

        for (int g = 0; g < _galaxy.Origins.Count; g++)
        {
            var region = _galaxy.Origins[g];
            int cap = _npcs.Count + PopulationOf(g + 1);
            // Systems are ordered by hop count from the capital; unreachable ones (negative or out
            // of range) go last, and ties break by id, so the creation order is deterministic.
            var hops = _galaxy.JumpHops(region.CapitalId);
            var here = region.Systems
                .OrderBy(s => s.Id < hops.Length && hops[s.Id] >= 0 ? hops[s.Id] : int.MaxValue)
                .ThenBy(s => s.Id)
                .ToArray();
            // Core systems get their patrols, under the region's faction, and their pirates before
            // any economic role.
            foreach (var sys in here.Where(s => region.IsCore(s.Id)))
            {
                var mine = _bySystem.GetValueOrDefault(sys.Id) ?? new();
                int piratesHere = CorePirates(sys.Security);
                int guards = LawPatrols(sys.Security, piratesHere, mine.Count > 0);
                for (int i = 0; i < guards; i++) Make(sys, NpcRole.Patrol, region.Origin, mine.Count > 0 ? mine[i % mine.Count].BodyId : 0);
                for (int i = 0; i < piratesHere; i++) Make(sys, NpcRole.Pirate, "pirate", 0);
            }
            // Every system of the region, core or not, gets haulers, miners and salvagers; systems
            // without entries are skipped.
            foreach (var sys in here)
            {
                var mine = _bySystem.GetValueOrDefault(sys.Id) ?? new();
                if (mine.Count == 0) continue;
                int boost = CapitalBoost(sys.Id);
                for (int i = 0; i < mine.Count; i++)
                    for (int k = 0; k < HaulersAt(mine[i].Class) * boost; k++)
                        Make(sys, NpcRole.Hauler, region.Origin, mine[i].BodyId);
                for (int i = 0; i < MinersIn(sys.Belts.Count) * boost; i++)
                    Make(sys, NpcRole.Miner, region.Origin, mine[i % mine.Count].BodyId);
                for (int i = 0; i < SalvagersIn(mine.Count) * boost; i++)
                    Make(sys, NpcRole.Salvager, region.Origin, mine[i % mine.Count].BodyId);
            }
            // Only non-core systems get open raiders.
            foreach (var sys in here.Where(s => !region.IsCore(s.Id)))
                for (int i = 0; i < OpenRaiders(sys.Security); i++)
                    Make(sys, NpcRole.Pirate, "pirate", 0);
        }

        next = id;
    }

    /// <summary>Advances the abstract world to <paramref name="tick"/>.
    /// With <paramref name="spread"/>, a period's work is spread over
    /// several calls; otherwise each call finishes every period that is
    /// due.</summary>
    public bool StepAbstract(long tick, bool spread = false)
    {
        // Encounters reads this flag to choose between a bounded and an unbounded budget.
        _spreading = spread;

        bool any = false;

        do
        {
        // A negative _period means no period is open.
        if (_period < 0)
        {
            // The next period is not due yet, so this only prefetches and leaves the loop before
            // StepSlice; any stays false.
            if (tick < _nextAbstract) { PrefetchDue(tick); break; }

            // The period starts at the call's tick, and the next one is scheduled from it, so a
            // late call does not replay the periods it skipped one by one.
            _period = tick;
            _periodCursor = -1;
            _nextAbstract = tick + Config.AbstractPeriodTicks;
            TakeDue(tick);
            // The slice budget is the per-tick minimum, or enough to drain the due list in half a
            // period if that is larger: 900 due over a 600-tick period gives ceil(900/300) = 3, so
            // a minimum of 5 wins.
            _sliceBudget = Math.Max(
                Math.Max(1, Config.AbstractNpcsPerTick),
                (int)Math.Ceiling((double)_dueList.Count / Math.Max(1, Config.AbstractPeriodTicks / 2)));

        }

        // Slices run at the period's start time; the caller's tick is restored after the loop.
        Clock(_period);
        any = StepSlice();

        } while (!spread && (_period >= 0 || tick >= _nextAbstract));
        Clock(tick);
        // True only when the last slice run closed a period.
        return any;
    }

    /// <summary>One slice of sequential work, or the period's encounters.</summary>
    private bool StepSlice()
    {
        var period = _period;
        bool more = false;
        int np = 0, steps = 0;
        // A slice ends after the NPC budget, or after enough docking completions, whichever comes
        // first.
        while (steps < _sliceBudget && np < Math.Max(1, Config.AbstractDocksPerTick))
        {
            if (NextDue() is not uint id) break;
            // Records the id taken most recently.
            _periodCursor = id;
            var n = NpcById(id);
            // One NPC may chain up to 16 completions in a slice while its legs keep ending within
            // the period, which bounds NPCs whose legs take no time.
            if (n != null)
                for (int k = 0; k < 16 && n.End <= period && !n.Real; k++)
                {
                    // Only non-worker cruises toward a dock count against the docking limit.
                    if (n.Work == null && n.Activity == NpcActivity.Cruise && n.Goal == CruiseGoal.Dock) np++;
                    Complete(n, n.End, n.To, false);
                }
            steps++;
        }
        more = HasDue;
        // While any NPC is still due, the period stays open and the call reports false.
        if (more) return false;
        if (!_encountered)
        {
            // Convoy escort checks run only when the encounter phase starts, not when a resumed
            // phase continues.
            if (!_encBegun)
                foreach (var id in _convoyGuards.ToArray())
                {
                    var n = NpcById(id);
                    if (n == null || n.Real) continue;
                    var o = n.Work?.Order;
                    if (o != null && o.Kind == FleetOrderKind.Convoy)
                        EscortCheck(n, period, n.PositionAt(period));
                }
            // False means Encounters ran out of budget; _encountered stays unset so the next slice
            // resumes it.
            if (!Encounters(period)) return false;
            _encountered = true;
        }
        // If fights are still pending, _encountered stays true, so encounters are not run again
        // when the slice resumes.
        if (!StartQueuedFights()) return false;
        _encountered = false;
        _period = -1;
        return true;
    }

    /// <summary>Encounter checks run.</summary>
    public long EncounterSteps { get; private set; }

    /// <summary>Sets the encounter phase up from the live roster in one pass,
    /// bucketing free pirates and haulers by system and counting patrols.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    private void BeginEncounters()
    {
        static List<Npc> Bucket(Dictionary<uint, List<Npc>> by, uint system)
        {
            if (!by.TryGetValue(system, out var l)) by[system] = l = new();
            return l;
        }
        // Entries whose system index is AllCount or higher are ignored.
        int n = _galaxy.AllCount;
        var pirates = new Dictionary<uint, List<Npc>>();
        var haulers = new Dictionary<uint, List<Npc>>();
        var patrols = new Dictionary<uint, int>();
        // Only the first FirstOwned() roster entries are scanned.
        for (int i = 0, end = FirstOwned(); i < end; i++) { var m = _npcs[i];
            if (m.Activity == NpcActivity.Dead || m.System >= n) continue;
            switch (m.Role)
            {
                case NpcRole.Patrol:
                    // Patrols count whether real or abstract, but dead ones do not.
                    patrols[m.System] = patrols.GetValueOrDefault(m.System) + 1;
                    break;
                case NpcRole.Pirate:
                    // Only abstract, unengaged, cruising pirates can raid.
                    if (!m.Real && m.Engaged == 0
                        && m.Activity == NpcActivity.Cruise)
                        Bucket(pirates, m.System).Add(m);
                    break;
                case NpcRole.Hauler:
                    // Haulers count only if abstract, cruising or charging, and carrying tonnage.
                    if (!m.Real
                        && m.Activity is NpcActivity.Cruise or NpcActivity.Charge
                        && m.Tonnage > 0)
                        Bucket(haulers, m.System).Add(m);
                    break;
            }
        }
        _encPirates = pirates; _encHaulers = haulers; _encPatrols = patrols;
        // Raided systems are exactly those with free pirates, sorted so they are visited in a
        // deterministic order.
        _encRaided = pirates.Keys.Order().ToArray();
        _encTotal = 0;
        foreach (var s in _encRaided)
            if (_ownedIn.TryGetValue(s, out var w)) _encTotal += w.Count;
        _encSystem = 0; _encWorker = -1; _encBegun = true;
    }

    private bool Encounters(long tick)
    {
        if (!_encBegun) BeginEncounters();

        // When spreading, the budget is the configured minimum or _encTotal/48 + 1, whichever is
        // larger (960 entries give 21); otherwise it is unlimited.
        long budget = _spreading
            ? Math.Max(
                  Math.Max(1, Config.AbstractEncounterWorkersPerTick),
                  _encTotal / 48 + 1)
            : long.MaxValue;
        var pirates = _encPirates; var patrols = _encPatrols; var raided = _encRaided;
        var workers = _encounterWorkers; var free = _encounterFree;
        // A positive worker cursor means this call resumes mid-system, so the free pirate list is
        // filtered again before use.
        bool fresh = _encWorker >= 0;
        while (_encSystem < raided.Length)
        {
            uint s = raided[_encSystem];
            if (_encWorker < 0)
            {
                if (budget <= 0) return false;
                // A system with no owned entries has no workers to ambush.
                if (!_ownedIn.TryGetValue(s, out var here)) { _encSystem++; continue; }
                workers.Clear();
                foreach (var m in here)
                    if (m != null && m.Role == NpcRole.Worker && !m.Real
                        && m.Work != null && m.Work.Fight == null
                        && m.Activity is NpcActivity.Cruise or NpcActivity.Mine or NpcActivity.Charge
                        or NpcActivity.Hold)
                        workers.Add(m);
                // Scanning costs one unit per four entries plus one.
                budget -= here.Count / 4 + 1;
                EncounterSteps += here.Count / 4 + 1;
                if (workers.Count == 0) { _encSystem++; continue; }
                // Sorting by id keeps the draw order independent of list order.
                workers.Sort((a, b) => a.Id.CompareTo(b.Id));
                _encPressure = PressureAt(s);
                free.Clear();
                // raided was built from this dictionary's keys, and each system is removed only
                // after it is processed, so this lookup finds it.
                foreach (var p in pirates[s])
                    if (p.Engaged == 0 && p.Activity != NpcActivity.Dead) free.Add(p);
                _encWorker = 0;
            }

            if (fresh)
            {
                fresh = false;
                for (int i = free.Count - 1; i >= 0; i--)
                {
                    var p = free[i];
                    if (p.Engaged != 0 || p.Real || p.Activity == NpcActivity.Dead
                        || p.System != s) free.RemoveAt(i);
                }
            }

            while (_encWorker < workers.Count && free.Count > 0)
            {
                // Each worker check costs one unit; when the budget runs out, _encWorker keeps the
                // position for the next call.
                if (budget-- <= 0) return false;
                EncounterSteps++;
                var w = workers[_encWorker];
                // Workers that became real, moved, or entered a fight since the scan are passed
                // over.
                if (w.Real || w.System != s || w.Work == null || w.Work.Fight != null) { _encWorker++; continue; }
                // Draws come from Rng keyed on the worker, the tick and 9; the hauler and patrol
                // checks below use 7 and 8.
                SplitMix r = Rng(w, tick, 9);
                // The chance is EncounterChance times free pirates, divided by one plus the patrol
                // count, times pressure, capped at 0.5: 0.02 × 3 / 3 × 1.5 = 0.03.
                double chance = Math.Min(0.5,
                    Config.EncounterChance * free.Count
                    / (1 + patrols.GetValueOrDefault(s))
                    * _encPressure);
                if (r.NextDouble() >= chance) { _encWorker++; continue; }
                // An escort from GuardFor takes the fight if there is one; the pirate is picked
                // uniformly by the next draw modulo the free count.
                QueueFight(GuardFor(w, tick) ?? w, free[(int)(r.Next() % (ulong)free.Count)], tick, r.Next());
                // Drops every pirate QueueFight has just engaged, so none is picked twice.
                free.RemoveAll(p => p.Engaged != 0);
                _encWorker++;
            }

            workers.Clear();
            var positioned = pirates[s];
            // Engaged pirates leave the system bucket, and an emptied system is dropped so the
            // hauler pass below skips it.
            positioned.RemoveAll(p => p.Engaged != 0);
            if (positioned.Count == 0) pirates.Remove(s);

            _encSystem++; _encWorker = -1;
        }

        // The haulers' leg over each raided system's lane: each survives,
        // is caught, or finishes untouched; then the patrols hunt.
        foreach (var s in raided)
        {
            // Systems whose pirates were all engaged are gone from the dictionary.
            if (!pirates.TryGetValue(s, out var positioned)) continue;
            // Pirates that became real are removed; if that leaves none, the system is skipped.
            if (positioned.RemoveAll(p => p.Real) > 0 && positioned.Count == 0) continue;
            double here = PressureAt(s);
            // The hauler list is the snapshot from BeginEncounters, so each hauler's state is
            // checked again.
            foreach (var o in _encHaulers.GetValueOrDefault(s) ?? new())
            {
                if (o.Real || o.System != s
                    || o.Activity is not (NpcActivity.Cruise or NpcActivity.Charge))
                    continue;
                SplitMix r = Rng(o, tick, 7);
                double chance = Math.Min(0.5,
                    Config.EncounterChance * positioned.Count
                    / (1 + patrols.GetValueOrDefault(s)) * here);
                // The chance uses the same formula as the worker pass, with the positioned pirates
                // as the count.
                if (r.NextDouble() >= chance) continue;

                var p = positioned[(int)(r.Next() % (ulong)positioned.Count)];
                // LossChance decides between a kill, credited to the pirate, and an escape.
                if (r.NextDouble() < Config.LossChance)
                {
                    p.Kills++;
                    Credit(p, true, o, tick);
                    Event(new TrafficEvent(tick, TrafficEventKind.HaulerLost, o.Id, p.Id, s));
                    Kill(o, tick);
                }
                else
                {
                    // An escape cuts the hull share to 60%, never below 0.2: 0.5 becomes 0.3, and
                    // 0.3 becomes 0.2.
                    o.HullShare = Math.Max(0.2, o.HullShare * 0.6);
                    Event(new TrafficEvent(tick, TrafficEventKind.HaulerEscaped, o.Id, p.Id, s));
                }
            }

            // Each remaining pirate is hunted with PatrolKillChance times the guard count, which
            // is not capped, so a product of 1 or more downs every pirate.
            int guards = patrols.GetValueOrDefault(s);
            if (guards != 0)
                foreach (var p in positioned)
                    if (p.Activity != NpcActivity.Dead && !p.Real
                        && p.System == s)
                    {
                        if (Rng(p, tick, 8).NextDouble() < Config.PatrolKillChance * guards)
                        {
                            Event(new TrafficEvent(tick, TrafficEventKind.PirateDown, p.Id, 0, s));
                            Kill(p, tick);
                        }
                    }
        }

        // Snapshots are cleared so the next period rebuilds them from the live roster.
        _encPirates = new(); _encHaulers = new(); _encPatrols = new(); _encRaided = Array.Empty<uint>();
        _encBegun = false;
        return true;
    }

    /// <summary>Takes the whole casualty: the hull becomes debris
    /// (gone after its life), and the crew respawns at home
    /// once it is out.</summary>
    public void Kill(Npc n, long tick)
    {
        if (n.Activity == NpcActivity.Dead) return; // idempotent
        // Wreckage is added only for abstract deaths.
        if (!n.Real) AddWreckage(n.System, 6, tick);
        if (n.Engaged != 0) ReleasePirate(n);
        EndCharter(n, delivered: false, tick); // before Cargo clears
        if (n.Role == NpcRole.Hauler) HaulersLost++;
        if (n.Role == NpcRole.Pirate) PiratesDown++;
        n.Cargo = null; n.CargoTonnes = 0; n.CargoPaid = 0; n.Ore = default;
        n.Route.Clear(); n.DestSystem = uint.MaxValue; n.DestBody = 0; n.ViaGate = 0;
        n.Activity = NpcActivity.Dead;
        n.Goal = CruiseGoal.None;
        n.From = n.To = n.PositionAt(tick); n.Start = tick;
        // A dead NPC completes after RespawnTicks, and Complete then calls Reborn.
        n.End = tick + Config.RespawnTicks;
        // Garrisons, turncoats, camp members and workers get an End of long.MaxValue, so StepSlice
        // never completes them and they do not respawn on the timer.
        if (n.Garrison) n.End = long.MaxValue;
        if (n.Turncoat) { n.End = long.MaxValue; n.FellAt = tick; }
        if (n.CampId != 0) n.End = long.MaxValue;
        // A worker is marked Lost with its last order kept, and its revision is bumped.
        if (n.Work is { } w) { n.End = long.MaxValue; w.Phase = WorkerPhase.Lost; w.LastOrder = w.Order; w.Fight = null; w.Revision++; }
    }

    /// <summary>The ship arrived.</summary>
    public void Complete(Npc n, long tick, Vec2 at, bool real)
    {
        // Workers follow their own completion path, and their guards are notified.
        if (n.Work != null) { CompleteWorker(n, tick, at, real); NotifyGuards(n, tick); return; }
        if (n.Engaged != 0)
        {
            n.Engaged = 0; // leg finished, pirate untouched: carry on
            NextLeg(n, tick, at);
            return;
        }
        switch (n.Activity)
        {
            case NpcActivity.Dead:         // crew out of the pod: fresh start
                Reborn(n, tick, first: false);
                break;

            case NpcActivity.Charge:       // emerged at the far gate
                // The departed system is read before System moves on, because both GateArrival and
                // LaneEnd need it.
                var far = Sys(n.System);
                n.System = n.NextSystem; n.NextSystem = 0;
                Arrived(n, tick, far);
                // The next leg starts at the gate arrival point when crossing a gate, otherwise at
                // a lane slot.
                NextLeg(n, tick, n.ViaGate != 0 ? GateArrival(n, far) : LaneSlot(n, LaneEnd(n, Sys(n.System), far)));
                break;

            case NpcActivity.Docked:       // sold/topped up: next leg
                NextLeg(n, tick, at);
                break;

            case NpcActivity.Hold:
                CampUndock(n, tick, at);
                break;

            case NpcActivity.Salvage:      // loot in the hold; home or on
                // Abstract salvage adds 0.5 to 3.5 tonnes of scrap, capped to free hold space:
                // with 20 tonnes of hold and 19 carried, at most 1 tonne.
                if (!real) n.Ore = n.Ore.Add(OreType.RepairScrap,
                    Math.Min(Math.Max(0, Config.HoldTonnes - n.Tonnage),
                             0.5 + 3.0 * Rng(n, tick, 10).NextDouble()));
                NextLeg(n, tick, at);
                break;

            case NpcActivity.Mine:
                if (!real)
                {
                    // Tenders make repairs; other miners fill the hold with the first belt's main
                    // ore.
                    if (IsTender(n)) TenderRepairs(n);
                    else if (FirstBelt(n) is { } field)
                        n.Ore = n.Ore.Add(MainOre(field),
                            Math.Max(0, Config.HoldTonnes - n.Tonnage));
                }
                // A miner with ore and a buyer found by SellAt heads there; otherwise it cruises
                // home to dock.
                if (n.Work == null && n.Ore.Total > 0
                    && SellAt(n) is { } sink)
                {
                    SetDestination(n, sink.SystemId, sink.BodyId);
                    NextLeg(n, tick, at);
                }
                else
                    Cruise(n, tick, at, CruiseGoal.Dock,
                        BodyPosition(n.System, n.HomeBody), bodyId: n.HomeBody);
                break;

            case NpcActivity.Cruise:
                switch (n.Goal)
                {
                    case CruiseGoal.Dock: Dock(n, tick); break;
                    case CruiseGoal.Jump:
                        Hold(n, tick, at, NpcActivity.Charge, n.ViaGate != 0 ? GateCrossTicks : ChargeOf(n));
                        break;
                    case CruiseGoal.Belt:
                        Hold(n, tick, at, NpcActivity.Mine, Config.MineTicks);
                        break;
                    case CruiseGoal.Wrecks:
                        Hold(n, tick, at, NpcActivity.Salvage, Config.SalvageTicks);
                        break;
                    default:        // stale leg from before the plan existed
                        NextLeg(n, tick, at);
                        break;
                }
                break;

            // Follow has no arrival step.
            case NpcActivity.Follow:
                break;
        }
    }

    /// <summary>
    /// Parks the ship at the given point for the given number of ticks, with no goal.
    /// </summary>
    private void Hold(
        Npc n, long tick, Vec2 at, NpcActivity activity, long ticks)
    {
        n.Activity = activity;
        n.Goal = CruiseGoal.None;
        n.From = n.To = at;
        n.Start = tick;
        n.End = tick + ticks;
    }

    private void Cruise(
        Npc n, long tick, Vec2 from, CruiseGoal goal, Vec2 to,
        uint bodyId = 0)
    {
        // The target is clamped to stay within the system edge by EdgeKeep.
        to = SystemEdge.Inside(to, Sys(n.System).Edge, EdgeKeep);
        n.Activity = NpcActivity.Cruise;
        n.Goal = goal;
        n.From = from;
        n.To = to;
        n.Body = bodyId;
        n.Start = tick;
        // Workers use their own leg timing; everyone else uses straight-line travel time.
        n.End = tick + (n.Work != null
            ? WorkerLegTicks(n, from, goal, to, bodyId)
            : TravelTicks((to - from).Length));
    }

    /// <summary>
    /// Distance over speed gives seconds, times the tick rate, rounded up, plus 120: 3000 units at
    /// speed 100 and 60 Hz gives 1800 + 120 = 1920 ticks.
    /// </summary>
    public long TravelTicks(double distance) =>
        (long)Math.Ceiling(distance / Config.CruiseSpeed * SimConstants.SimulationTickHz) + 120;

    /// <summary>A cruising ship just materialised (real flight) at
    /// <paramref name="at"/>: its course starts there, and its ETA is
    /// re-anchored to the remaining distance.</summary>
    public void Reanchor(Npc n, long tick, Vec2 at)
    {
        // A mining worker restarts its full mining time at the new point.
        if (n.Work != null && n.Activity == NpcActivity.Mine)
        {
            n.To = n.From = at;
            n.Start = tick;
            n.End = tick + MineTicks(n);
            return;
        }
        // Other non-cruise activities keep their schedule.
        if (n.Activity != NpcActivity.Cruise) return;
        n.From = at;
        n.Start = tick;
        n.End = tick + TravelTicks((n.To - at).Length);
    }

    private void Dock(Npc n, long tick)
    {
        n.Activity = NpcActivity.Docked;
        n.Goal = CruiseGoal.None;
        n.From = n.To = BodyPosition(n.System, n.Body);
        n.Start = tick;
        // Workers delegate docking to WorkerDocked and skip the market logic.
        if (n.Work != null) { WorkerDocked(n, tick); return; }
        // Dock time is DockTicks plus a random 0 to DockTicks/2; for example, 600 gives 600 to 900
        // ticks.
        n.End = tick + Config.DockTicks
              + (long)(Rng(n, tick, 2).Next() % (ulong)(Config.DockTicks / 2 + 1));
        // A charter counts as delivered only at its destination body.
        if (n.Charter != 0 && n.System == n.DestSystem && n.Body == n.DestBody)
            EndCharter(n, delivered: true, tick);
        // Celebrities and agents take the LivingDock path instead of selling.
        if (n.Celebrity != 0 || n.Agent != null) { LivingDock(n, tick); return; }
        var market = _marketAt(n.System, n.Body);
        if (market != null) Sell(n, market, tick);
        // A miner docking at home clears its destination; anywhere else, its destination is set
        // back to home.
        if (n.Role == NpcRole.Miner && n.HasDest)
        {
            if (n.System == n.Home) { n.DestSystem = uint.MaxValue; n.DestBody = 0; }
            else SetDestination(n, n.Home, n.HomeBody);
        }
        if (n.Role == NpcRole.Hauler)
        {
            // A hauler plans again only with no destination or once it has reached it; GateHaul is
            // tried first, and PlanHaul is the fallback.
            if (!n.HasDest || (n.DestSystem == n.System && n.DestBody == n.Body))
            {
                n.DestSystem = uint.MaxValue; n.DestBody = 0;
                if (market != null && !GateHaul(n, market, tick))
                    PlanHaul(n, market, tick);
            }
        }
    }

    /// <summary>
    /// May be null; Civs then treats both sides as unknown.
    /// </summary>
    public ITrafficPurse Purse { get; set; }

    /// <summary>The buyer and seller civs for a sale, or (-1, -1) when
    /// there is no purse or either side is unknown to it.</summary>
    private (int buyer, int seller) Civs(Npc n, uint marketSystem)
    {
        // Returns (-1, -1) if there is no purse or either civ is unknown.
        var p = Purse;
        if (p == null) return (-1, -1);
        int b = p.CivAt(n.Home);
        if (b < 0) return (-1, -1);
        int s = p.CivAt(marketSystem);
        if (s < 0) return (-1, -1);
        return (b, s);
    }

    /// <summary>What the hold's ore buys at this market, at the live
    /// bids, net of the sell fee; -1 when nothing in the hold bids here
    /// or the seller's treasury cannot cover the bill.</summary>
    private double OreValue(Npc n, Economy.Market market)
    {
        double fee = _catalog.SaleFee;
        double paid = 0;
        // Walks every ore type from Iron up to, but not including, Count.
        for (var t = Mining.OreType.Iron; t < Mining.OreType.Count; t++)
        {
            double tonnes = n.Ore[t];
            if (tonnes <= 0) continue;
            var c = _catalog.ForOre(t);
            if (c == null) continue;
            int i = market.Spec.IndexOf(c.Id);
            // Lines missing from the market or without a positive bid reference are skipped.
            if (i < 0 || market.Spec.Lines[i].BidRef <= 0) continue;
            paid += market.BidPerTonne(i, (Economy.DemandKeys)NpcAccount, tonnes, 1.0) * tonnes;
        }
        if (paid <= 0) return -1;
        var (buyer, seller) = Civs(n, market.Spec.SystemId);
        // The seller's treasury is checked only when the buyer's civ is known and differs from the
        // seller's.
        if (buyer >= 0 && buyer != seller && Purse.Treasury(seller) < paid)
            return -1;
        // The fee is taken at the end: 1000 paid with a 0.05 fee nets 950.
        return paid * (1 - fee);
    }
}
