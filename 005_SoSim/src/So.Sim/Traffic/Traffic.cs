/*
 * Keeps the traffic model's list of ships sorted by id and handles three jobs on it: a determinism
 * hash of ship state, the life of ad-hoc encounter ships, and the escort logic that makes owned
 * ships follow, guard, hold or retreat with a leader. Leaders are kept per owner (and per guarded
 * fleet), and each leader change or command clears or compares the worker's cached situation.
 * EscortCheck notices a changed situation and hands off to the planners, and PlanEscort walks a
 * fixed decision tree. Ships enter and leave only through Insert and RemoveNpc, which keep the
 * list ordered and call Register and Unregister.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Fitting;
using So.Sim.Fleet;
using So.Sim.World;

namespace So.Sim.Traffic;

public sealed partial class TrafficSim
{
    /// <summary>
    /// Folds each ship's state, in list order, into one 64-bit value, so two runs can be compared
    /// tick by tick. Because _npcs is kept sorted by id, equal states give equal hashes whatever
    /// order ships were added in. With no ships it returns the seed unchanged.
    /// </summary>
    public ulong Hash()
    {
        ulong h = 14695981039346656037ul;
        void Add(ulong v) => h = SplitMix.Mix(h, v, 0ul);
        // Doubles are hashed by their bit pattern, so 0.0 and -0.0 give different hashes.
        void AddD(double v) => Add((ulong)BitConverter.DoubleToInt64Bits(v));

        foreach (Npc c in _npcs)
        {
            Add(c.Id);
            Add((ulong)c.Generation);
            Add(c.System);
            Add((byte)c.Activity);
            Add((byte)c.Goal);
            AddD(c.To.X);
            AddD(c.To.Y);
            Add((ulong)c.End);
            Add(c.Body);
            Add(c.NextSystem);
            Add(c.DestSystem);
            Add(c.DestBody);
            AddD(c.CargoTonnes);
            AddD(c.Ore.Total);
            AddD(c.HullShare);
            Add((ulong)c.Deliveries);
            Add((ulong)c.Route.Count);
            Add((ulong)(c.Cargo?.Length ?? 0));
            Add(c.Charter);
            AddD(c.CharterTonnes);
            // A zero gate adds nothing, so a ship with no gate hashes the same as before the field
            // existed in the sequence.
            if (c.ViaGate != 0)
                Add(c.ViaGate);

            // Everything below is hashed only for owned ships, including Engaged and the ore
            // breakdown.
            Worker? w = c.Work;
            if (w == null)
                continue;
            Add(w.FleetId);
            Add((byte)w.Phase);
            Add((byte)w.Waiting);
            Add((ulong)w.ScoutIndex);
            AddD(w.Delivered);
            AddD(w.ShieldShare);
            AddD(w.ArmourShare);
            // With no fight, -1 becomes ulong.MaxValue, which keeps "no fight" apart from a fight
            // ending at tick 0.
            Add((ulong)(w.Fight?.End ?? -1L));
            Add(c.Engaged);
            AddD(w.Fuel);
            Add((ulong)w.Trail.Count);
            Add(w.EscortHold ? 1ul : 0ul);
            Add(w.EscortAttack);
            foreach (double x in new[] { c.Ore.Iron, c.Ore.NickelIron, c.Ore.Copper, c.Ore.WaterIce, c.Ore.Scrap })
                AddD(x);
        }
        return h;
    }

    /// <summary>
    /// Makes a stationary encounter ship that holds forever at the given point.
    /// </summary>
    public Npc AddEncounterShip(uint system, Vec2 at, NpcRole role, string faction, string hull, string name, bool disabled, long tick)
    {
        // Ids sit in the block that starts at 0x30000000, and the low 28 bits come from the
        // counter. The loop skips any id still in use. For example, a counter of 5 becomes 6 and
        // gives 0x30000006; once past 0x0FFFFFFF the low bits wrap around to reuse old numbers.
        uint id;
        do
        {
            _nextEncounter++;
            id = 0x30000000u + (_nextEncounter & 0x0FFFFFFFu);
        } while (NpcById(id) != null);

        var n = new Npc
        {
            Id = id,
            Role = role,
            Faction = faction,
            Home = system,
            System = system,
            Hull = hull,
            Name = name,
            Encounter = true,
            Disabled = disabled,
        };
        // A duration of long.MaxValue - tick makes tick + duration exactly long.MaxValue, with no
        // overflow.
        Hold(n, tick, at, NpcActivity.Hold, long.MaxValue - tick);
        Insert(n);
        return n;
    }

    /// <summary>
    /// Only moves an idle, unchartered, working encounter ship that is holding. Setting From and To
    /// to the same point keeps it still at its new spot.
    /// </summary>
    public void PaceEncounterShip(Npc n, Vec2 at)
    {
        if (!n.Encounter || n.Activity != NpcActivity.Hold || n.Charter != 0 || n.Disabled)
            return;
        n.From = n.To = at;
    }

    /// <summary>
    /// Hires an encounter ship of the default role to fly to a destination. A zero tag, a dead
    /// ship, any other role or an existing charter all return false and change nothing. The
    /// destination body becomes HomeBody, and the first leg starts from the given point.
    /// </summary>
    public bool CharterEncounterShip(Npc n, uint destSystem, uint destBody, uint tag, long tick, Vec2 at)
    {
        if (!n.Encounter || tag == 0 || n.Activity == NpcActivity.Dead || n.Role != default(NpcRole) || n.Charter != 0)
            return false;
        n.Disabled = false;
        n.Charter = tag;
        n.CharterTonnes = 0;
        n.HomeBody = destBody;
        SetDestination(n, destSystem, destBody);
        NextLeg(n, tick, at);
        return true;
    }

    /// <summary>
    /// Like a charter but with no tag and no role check: it re-enables the ship and sends it toward
    /// the destination. Chartered or dead ships refuse.
    /// </summary>
    public bool FleeEncounterShip(Npc n, uint destSystem, uint destBody, long tick, Vec2 at)
    {
        if (!n.Encounter || n.Activity == NpcActivity.Dead || n.Charter != 0)
            return false;
        n.Disabled = false;
        n.HomeBody = destBody;
        SetDestination(n, destSystem, destBody);
        NextLeg(n, tick, at);
        return true;
    }

    public bool RemoveEncounterShip(Npc n)
    {
        if (!n.Encounter)
            return false;
        // The charter is ended and any pirate lock released before removal, so no other ship is
        // left pointing at it.
        EndCharter(n, false, 0);
        ClearEngaged(n);
        return RemoveNpc(n);
    }

    public Func<Guid, IReadOnlyList<uint>>? MarkedWrecks { get; set; }

    public List<Npc> DockEscortsWith(Guid owner, uint system, uint body, long tick)
    {
        var docked = new List<Npc>();
        // Iterates a snapshot, so docking ships does not run over the live sequence.
        foreach (Npc e in EscortsOf(owner).ToArray())
        {
            Worker? w = e.Work;
            // Only active escorts in this system are docked. Lost ships, guards and ships riding a
            // gate are skipped.
            if (w?.Order is not { Kind: FleetOrderKind.Escort } || e.System != system
                || w.Phase == WorkerPhase.Lost || w.GuardShip != 0 || w.Riding)
                continue;
            if (e.Activity is NpcActivity.Docked or NpcActivity.Charge or NpcActivity.Jump)
                continue;
            // The body is set before Dock is called.
            e.Body = body;
            Dock(e, tick);
            docked.Add(e);
        }
        return docked;
    }

    public EscortLeader? Leader(Guid owner)
    {
        if (!_leaders.TryGetValue(owner, out EscortLeader leader))
            return null;
        return leader;
    }

    /// <summary>
    /// Convoy orders take their convoy's leader first, then a guard target registered in _guarded,
    /// and otherwise the owner's leader. A guard with no registered entry falls back to the owner.
    /// </summary>
    public EscortLeader? LeaderFor(Worker w)
    {
        if (w.Order.Kind == FleetOrderKind.Convoy)
            return ConvoyLeader(w);
        if (w.GuardShip != 0 && _guarded.TryGetValue(w.FleetId, out EscortLeader guarded))
            return guarded;
        return Leader(w.Owner);
    }

    /// <summary>
    /// Does nothing unless the worker is guarding. A leader given is stored and the escort
    /// rechecked. Null ends the guard: it clears GuardShip and the cached situation, and bumps
    /// Revision, so EscortCheck compares against a blank situation.
    /// </summary>
    public void SetGuarded(Npc n, EscortLeader? guarded, long tick)
    {
        Worker? w = n.Work;
        if (w == null || w.GuardShip == 0)
            return;
        if (guarded is { } g)
        {
            _guarded[w.FleetId] = g;
            EscortCheck(n, tick, n.PositionAt(tick));
            return;
        }
        _guarded.Remove(w.FleetId);
        w.GuardShip = 0;
        w.Situation = null;
        w.Revision++;
        EscortCheck(n, tick, n.PositionAt(tick));
    }

    public void SetLeader(Guid owner, EscortLeader? leader, long tick)
    {
        // _lastLeader also remembers null, so setting the same leader (or null twice) again does
        // nothing. The first call for an owner always goes through.
        if (_lastLeader.TryGetValue(owner, out EscortLeader? last) && last == leader)
            return;
        _lastLeader[owner] = leader;
        if (leader is { } now)
            _leaders[owner] = now;
        else
            _leaders.Remove(owner);

        // Only a move between two known leaders in different systems extends escort trails.
        if (last is { } before && leader is { } after && before.System != after.System)
            ExtendTrails(owner, before.System, after.System);

        foreach (Npc f in FollowersOf(owner))
        {
            // Only ships that are not Real are rechecked here.
            if (!f.Real)
                EscortCheck(f, tick, f.PositionAt(tick));
        }
    }

    private int FirstOwned()
    {
        // Owned ships have ids from WorkerIdBase upward, so this is where they begin in the sorted
        // list.
        return IndexOf(_npcs, WorkerIdBase);
    }

    /// <summary>
    /// Appends the leader's new system to each escort's trail of systems to follow. For example, an
    /// escort in A with an empty trail, and a leader moving from A to a linked B, gets a tail of A,
    /// so the trail becomes [B].
    /// </summary>
    private void ExtendTrails(Guid owner, uint from, uint to)
    {
        bool linked = _galaxy.JumpLinked(from, to);
        foreach (Npc e in EscortsOf(owner))
        {
            Worker? w = e.Work;
            if (w?.Order is not { Kind: FleetOrderKind.Escort } || w.Phase == WorkerPhase.Lost)
                continue;
            // The tail is the last trail entry, or else the system being charged toward, or else
            // the current system.
            uint tail = w.Trail.Count > 0
                ? w.Trail[^1]
                : e.Activity == NpcActivity.Charge ? e.NextSystem : e.System;
            if (tail == to)
                continue;
            // The trail only grows while the jump is a direct link that continues from its tail,
            // and holds at most 16 entries. Anything else clears it, so NextHop falls back to a
            // full route.
            if (linked && tail == from && w.Trail.Count < 16)
                w.Trail.Add(to);
            else
                w.Trail.Clear();
            w.Revision++;
        }
    }

    /// <summary>
    /// Called often. It compares the leader's situation with the cached one and replans only when
    /// it has changed. Lost, fighting or dead ships and non-escort orders are ignored.
    /// </summary>
    public void EscortCheck(Npc n, long tick, Vec2 at)
    {
        Worker? w = n.Work;
        if (w?.Order is not { Kind: FleetOrderKind.Escort or FleetOrderKind.Convoy }
            || w.Phase == WorkerPhase.Lost || w.Fight != null || n.Activity == NpcActivity.Dead)
            return;

        // A retreat with cover has run out, so the ship recalls now.
        if (w.CoverUntil > 0 && tick >= w.CoverUntil)
        {
            w.CoverUntil = 0;
            Recall(n, tick, at, n.Real);
            return;
        }

        EscortLeader? leader = LeaderFor(w);
        // Keeps a charging escort's jump timed to its leader's departure, but never earlier than
        // the next tick.
        if (n.Activity == NpcActivity.Charge && leader is { } charging && charging.ChargingTo is uint chargeTo
            && charging.DepartTick > 0 && charging.System == n.System && chargeTo == n.NextSystem
            && !charging.Destroyed && n.End != charging.DepartTick)
            n.End = Math.Max(tick + 1, charging.DepartTick);

        EscortSituation now = EscortSituation.Of(leader, w);
        if (w.Situation == now)
            return;

        // Mid-charge, if the leader in the same system is no longer charging to the same target,
        // the charge is abandoned. NextSystem and DestSystem are cleared and the ship replans.
        // Otherwise the charge goes on and only the situation is cached.
        if (n.Activity == NpcActivity.Charge)
        {
            if (leader is { } l && l.System == n.System && l.ChargingTo != n.NextSystem && !l.Destroyed)
            {
                n.NextSystem = 0;
                n.DestSystem = uint.MaxValue;
                Plan(n, tick, at);
                return;
            }
            w.Situation = now;
            return;
        }
        Replan(n, tick, at);
        w.Situation = now;
    }

    /// <summary>
    /// Applies a player command. Screen, focus, cover, hold point and guard state are reset first,
    /// so commands never stack. Most commands end by clearing the cached situation, which forces
    /// EscortCheck to replan.
    /// </summary>
    public void EscortCommand(Npc n, EscortCommandKind command, long tick, Vec2 at, uint target = 0, bool real = false, bool cover = false, Vec2? point = null)
    {
        Worker? w = n.Work;
        if (w?.Order is not { Kind: FleetOrderKind.Escort } || w.Phase == WorkerPhase.Lost)
            return;

        w.EscortScreen = command == EscortCommandKind.Screen;
        w.EscortFocus = command == EscortCommandKind.Focus;
        w.CoverUntil = 0;
        w.HoldPoint = null;
        // Any command but Guard drops the guard and its entry in _guarded.
        if (command != EscortCommandKind.Guard && w.GuardShip != 0)
        {
            w.GuardShip = 0;
            _guarded.Remove(w.FleetId);
        }

        switch (command)
        {
            case EscortCommandKind.HoldHere:
                w.EscortHold = true;
                w.EscortAttack = 0;
                w.EscortCollect = false;
                w.HoldPoint = point ?? at;
                // The hold system is the leader's system when there is a leader, and otherwise the
                // ship's own.
                w.HoldSystem = Leader(w.Owner)?.System ?? n.System;
                break;
            case EscortCommandKind.Guard:
                w.EscortHold = false;
                w.EscortAttack = 0;
                w.EscortCollect = false;
                // Only GuardShip is set here, and _guarded is filled by SetGuarded. Until then
                // LeaderFor uses the owner's leader.
                w.GuardShip = target;
                break;
            case EscortCommandKind.Retreat:
                w.EscortHold = false;
                w.EscortAttack = 0;
                // A covered retreat stays on station for 300 ticks. EscortCheck recalls the ship
                // once tick reaches CoverUntil. Both retreat paths return without the replan at
                // the end.
                if (cover && real)
                {
                    w.CoverUntil = tick + 300;
                    w.Revision++;
                    return;
                }
                Recall(n, tick, at, real);
                return;
            case EscortCommandKind.Screen:
                w.EscortHold = false;
                w.EscortAttack = 0;
                w.EscortCollect = false;
                break;
            case EscortCommandKind.Focus:
                w.EscortHold = false;
                w.EscortCollect = false;
                w.EscortAttack = target;
                break;
            case EscortCommandKind.Collect:
                w.EscortHold = false;
                w.EscortAttack = 0;
                w.EscortCollect = true;
                break;
            case EscortCommandKind.Follow:
                w.EscortHold = false;
                w.EscortAttack = 0;
                w.EscortCollect = false;
                // Following again cancels a recall or damage retreat.
                if (EscortRetreating(w))
                {
                    w.Recalled = false;
                    w.Waiting = WaitReason.None;
                }
                break;
            case EscortCommandKind.Hold:
                w.EscortHold = true;
                w.EscortAttack = 0;
                break;
            case EscortCommandKind.AttackTarget:
                w.EscortHold = false;
                w.EscortAttack = target;
                break;
        }
        w.Revision++;
        w.Situation = null;
        EscortCheck(n, tick, at);
    }

    /// <summary>
    /// Runs once per damage state: a ship already waiting as Damaged is ignored. It drops any
    /// attack target and records the notice.
    /// </summary>
    public void EscortDamaged(Npc n, long tick)
    {
        Worker? w = n.Work;
        if (w?.Order is not { Kind: FleetOrderKind.Escort or FleetOrderKind.Convoy } || w.Waiting == WaitReason.Damaged)
            return;
        w.EscortAttack = 0;
        Notice(n, tick, WaitReason.Damaged);
        w.Waiting = WaitReason.Damaged;
        w.Revision++;
    }

    private static bool EscortRetreating(Worker w)
    {
        return w.Recalled || w.Waiting is WaitReason.Recalled or WaitReason.Damaged or WaitReason.LeaderLost;
    }

    /// <summary>
    /// Decides a ship's next action from its leader's state. The cases are no leader, leader
    /// destroyed, same system, leader charging into this system, and leader elsewhere. The cached
    /// situation is refreshed first. A ship counts as docked only while no launch is running.
    /// </summary>
    private void PlanEscort(Npc n, long tick, Vec2 at)
    {
        Worker w = n.Work!;
        EscortLeader? leader = LeaderFor(w);
        w.Situation = EscortSituation.Of(leader, w);
        w.Revision++;
        bool docked = n.Activity == NpcActivity.Docked && !_launching;

        // Clears only the waiting reasons that movement resolves. Damage, recall and leader loss
        // stay.
        void Going()
        {
            if (w.Waiting is WaitReason.NoRoute or WaitReason.LeaderAway or WaitReason.LeftBehind)
                w.Waiting = WaitReason.None;
        }

        void Launch()
        {
            Going();
            w.Phase = WorkerPhase.Outbound;
            n.End = tick + w.LaunchTicks;
        }

        void Stay(WorkerPhase phase)
        {
            w.Phase = phase;
            if (docked)
            {
                n.End = long.MaxValue;
                return;
            }
            Hold(n, tick, at, NpcActivity.Hold, long.MaxValue - tick);
        }

        void HoldOrGo()
        {
            // The ship stays put with no hold point, with a point in another system, or within 50
            // units of it. For example, at (0,0) with a point at (30,40) the distance is exactly
            // 50, so it stays.
            if (w.HoldPoint is not { } point || w.HoldSystem != n.System || (at - point).Length <= 50)
            {
                Stay(WorkerPhase.Holding);
                return;
            }
            if (docked)
            {
                Launch();
                return;
            }
            Going();
            w.Phase = WorkerPhase.Holding;
            Cruise(n, tick, at, CruiseGoal.None, point, 0);
        }

        if (leader is not { } l)
        {
            w.Waiting = WaitReason.LeaderAway;
            w.Phase = WorkerPhase.Waiting;
            if (docked)
            {
                n.End = long.MaxValue;
                return;
            }
            DockNearest(n, tick, at);
            return;
        }

        if (l.Destroyed)
        {
            if (docked)
            {
                Launch();
                Notice(n, tick, WaitReason.LeaderLost);
                w.Waiting = WaitReason.LeaderLost;
                return;
            }
            Wait(n, tick, at, WaitReason.LeaderLost);
            return;
        }

        if (l.System == n.System)
        {
            w.Trail.Clear();
            if (w.EscortHold)
            {
                HoldOrGo();
                return;
            }
            if (l.ChargingTo.HasValue)
            {
                // A docked ship, or a prize ship that may not jump, waits out the leader's charge
                // instead of joining it.
                if (docked || (w.PrizeSlot && !w.PrizeJumps))
                {
                    Stay(WorkerPhase.Holding);
                    return;
                }
                ChargeWith(n, tick, at, l);
                return;
            }
            if (l.DockedBody != 0)
            {
                if (docked && n.Body == l.DockedBody)
                {
                    // Reaching the leader's dock turns a prize ship into a plain Stay order at
                    // this body.
                    if (w.PrizeSlot)
                    {
                        w.PrizeSlot = false;
                        w.Order = FleetOrder.Default(FleetOrderKind.Stay, n.System, n.Body);
                        w.Situation = null;
                        n.End = long.MaxValue;
                        w.Phase = WorkerPhase.Holding;
                        return;
                    }
                    Stay(WorkerPhase.Holding);
                    return;
                }
                if (docked)
                {
                    Launch();
                    return;
                }
                Going();
                w.Phase = WorkerPhase.Returning;
                Cruise(n, tick, at, CruiseGoal.Dock, BodyPosition(n.System, l.DockedBody), l.DockedBody);
                return;
            }
            if (docked)
            {
                Launch();
                return;
            }
            Going();
            w.Phase = WorkerPhase.Working;
            // Free flight beside the leader with no end time and no cruise goal.
            n.Activity = NpcActivity.Follow;
            n.Goal = CruiseGoal.None;
            n.From = n.To = at;
            n.Start = tick;
            n.End = long.MaxValue;
            return;
        }

        // The leader is jumping into this system, so the ship holds briefly and faces the arrival.
        if (l.ChargingTo == n.System)
        {
            if (docked)
            {
                Stay(WorkerPhase.Holding);
                return;
            }
            w.Phase = WorkerPhase.Working;
            Hold(n, tick, at, NpcActivity.Hold, ArrivalFacingTicks);
            return;
        }
        if (w.EscortHold)
        {
            HoldOrGo();
            return;
        }
        if (w.PrizeSlot && !w.PrizeJumps)
        {
            LeftBehind(n, tick, at, docked);
            return;
        }

        uint hop = NextHop(n, l.System, tick);
        if (hop == 0)
        {
            LeftBehind(n, tick, at, docked);
            return;
        }
        if (docked)
        {
            // The 1e-9 tolerance stops rounding error from stranding a ship whose fuel exactly
            // equals one jump. The first shortfall reports LeftBehind. After that it just keeps
            // waiting.
            if (w.Fuel + 1e-9 < w.Fit.Hull.FuelPerJump)
            {
                if (w.Waiting == WaitReason.None)
                {
                    LeftBehind(n, tick, at, docked);
                    return;
                }
                Stay(WorkerPhase.Waiting);
                return;
            }
            Launch();
            return;
        }
        Going();
        w.Phase = WorkerPhase.Outbound;
        n.DestSystem = l.System;
        WorkerJump(n, tick, at, hop);
    }

    /// <summary>
    /// Returns the next system toward the leader, or 0 when there is none. A trail entry already
    /// reached is dropped. The next entry is used if it is directly linked and allowed by risk.
    /// Otherwise the trail is dropped and a route planned, where route[1] is the hop after the
    /// current system.
    /// </summary>
    private uint NextHop(Npc n, uint leaderSystem, long tick)
    {
        Worker w = n.Work!;
        RiskView view = ViewOf(w);
        if (w.Trail.Count > 0 && w.Trail[0] == n.System)
            w.Trail.RemoveAt(0);
        if (w.Trail.Count > 0 && _galaxy.JumpLinked(n.System, w.Trail[0]) && view.Permits(_galaxy, w.Trail[0], w.Order.Risk, tick))
            return w.Trail[0];

        w.Trail.Clear();
        List<uint>? route = RoutePlanner.Plan(_galaxy, view, w.Order.Risk, n.System, leaderSystem, tick, null, int.MaxValue);
        if (route == null || route.Count < 2)
            return 0;
        return route[1];
    }

    /// <summary>
    /// Joins a leader's jump. A chain hop with a direct link jumps at once. Otherwise the ship
    /// charges alongside until the leader departs, as long as it can skip that many systems, is
    /// allowed by risk and has the fuel.
    /// </summary>
    private void ChargeWith(Npc n, long tick, Vec2 at, EscortLeader l)
    {
        Worker w = n.Work!;
        uint to = l.ChargingTo!.Value;
        if (w.Riding)
            return;

        if (l.ChainHop && _galaxy.JumpLinked(n.System, to))
        {
            if (w.Waiting is WaitReason.NoRoute or WaitReason.LeaderAway or WaitReason.LeftBehind)
                w.Waiting = WaitReason.None;
            w.Phase = WorkerPhase.Outbound;
            n.DestSystem = to;
            WorkerJump(n, tick, at, to);
            return;
        }

        // A direct link skips 0. A negative count from LongJumps.Skipped means the target can't be
        // reached by a long jump.
        int skipped = _galaxy.JumpLinked(n.System, to) ? 0 : LongJumps.Skipped(_galaxy, n.System, to);
        if (skipped < 0 || skipped > w.Fit.LongJumpSkip || !ViewOf(w).Permits(_galaxy, to, w.Order.Risk, tick))
        {
            LeftBehind(n, tick, at, false);
            return;
        }
        if (w.Waiting is WaitReason.NoRoute or WaitReason.LeaderAway or WaitReason.LeftBehind)
            w.Waiting = WaitReason.None;
        w.Phase = WorkerPhase.Outbound;
        n.DestSystem = to;
        if (w.Fuel + 1e-9 < LongJumps.Fuel(w.Fit.Hull.FuelPerJump, skipped, 0, 0))
        {
            // Short of fuel for a long jump, a direct link can still be jumped the normal way.
            if (skipped == 0)
            {
                WorkerJump(n, tick, at, to);
                return;
            }
            LeftBehind(n, tick, at, false);
            return;
        }
        n.NextSystem = to;
        // The charge lasts until the leader's departure tick, and at least one tick.
        Hold(n, tick, at, NpcActivity.Charge, Math.Max(1, l.DepartTick - tick));
    }

    private void LeftBehind(Npc n, long tick, Vec2 at, bool docked)
    {
        Worker w = n.Work!;
        // The notice fires only when the ship moves out of a calm state, not on repeats.
        if (w.Waiting == WaitReason.None)
            Notice(n, tick, WaitReason.LeftBehind);
        w.Waiting = WaitReason.LeftBehind;
        w.Phase = WorkerPhase.Waiting;
        if (docked)
        {
            n.End = long.MaxValue;
            return;
        }
        DockNearest(n, tick, at);
    }

    /// <summary>
    /// Moves an escort through a gate in one step. It puts the ship in the target system, clears
    /// routing, trail and depot state, then plans from the arrival point on the side facing the
    /// origin. _arriving is reset in finally, even if Plan throws.
    /// </summary>
    public bool GateRide(Npc n, uint from, uint to, long tick)
    {
        Worker? w = n.Work;
        if (w?.Order is not { Kind: FleetOrderKind.Escort } || w.Phase == WorkerPhase.Lost || n.System != from
            || n.Activity is NpcActivity.Docked or NpcActivity.Dead)
            return false;

        StarSystem origin = Sys(from);
        n.System = to;
        n.NextSystem = 0;
        n.DestSystem = uint.MaxValue;
        w.Riding = false;
        w.DepotVisit = null;
        w.Trail.Clear();
        w.Revision++;
        Arrived(n, tick, origin);
        _arriving = true;
        try
        {
            Plan(n, tick, Sys(to).ArrivalPoint(origin));
        }
        finally
        {
            _arriving = false;
        }
        return true;
    }

    public IFleetPort? Port { get; set; }

    public Func<uint, uint, Vec2?>? PostAt { get; set; }

    public Func<string, string>? MetWith { get; set; }

    public Func<Npc, Fit>? PeopleFit { get; set; }

    /// <summary>
    /// Hands over the queued fleet events and empties the queue, so each event is taken once.
    /// </summary>
    public List<FleetEvent> TakeFleetEvents()
    {
        var events = new List<FleetEvent>(_fleetEvents);
        _fleetEvents.Clear();
        return events;
    }

    public static uint WorkerNpcId(uint fleetId)
    {
        return WorkerIdBase + fleetId;
    }

    /// <summary>
    /// Creates the ship for an owned fleet, docked at the given body with no end time. A Lost phase
    /// is kept; any other becomes Holding.
    /// </summary>
    public Npc CreateWorker(Worker w, uint system, uint body, long tick)
    {
        var n = new Npc
        {
            Id = WorkerNpcId(w.FleetId),
            Role = NpcRole.Worker,
            Faction = "player",
            Home = system,
            HomeBody = body,
            System = system,
            Work = w,
        };
        n.Name = w.Name;
        n.Body = body;
        n.Activity = NpcActivity.Docked;
        n.From = n.To = BodyPosition(system, body);
        n.Start = tick;
        n.End = long.MaxValue;
        if (w.Phase != WorkerPhase.Lost)
            w.Phase = WorkerPhase.Holding;
        AddWorker(n);
        return n;
    }

    public void AddWorker(Npc n)
    {
        if (n.Work == null)
            throw new ArgumentException("Not an owned ship.", nameof(n));
        Insert(n);
    }

    public void Insert(Npc n)
    {
        // Appends directly when the list is empty or the new id is above the last one, for example
        // adding 12 after [1, 5, 9]. Otherwise IndexOf finds the position, and an equal id there
        // means a duplicate.
        int index = _npcs.Count != 0 && _npcs[^1].Id >= n.Id ? IndexOf(_npcs, n.Id) : _npcs.Count;
        if (index < _npcs.Count && _npcs[index].Id == n.Id)
            throw new InvalidOperationException($"Ship {n.Id} is already in the model.");
        _npcs.Insert(index, n);
        Register(n);
    }

    public bool RemoveWorker(Npc n)
    {
        ClearEngaged(n);
        return RemoveNpc(n);
    }

    /// <summary>
    /// Releases the pirate's lock only if the pirate is still engaged with this ship.
    /// </summary>
    private void ClearEngaged(Npc n)
    {
        Encounter? fight = n.Work?.Fight;
        if (fight == null)
            return;
        Npc? pirate = NpcById(fight.Pirate);
        if (pirate != null && pirate.Engaged == n.Id)
            pirate.Engaged = 0;
    }

    private bool RemoveNpc(Npc n)
    {
        int index = IndexOf(_npcs, n.Id);
        // The reference check keeps a different object with the same id from being removed.
        if (index >= _npcs.Count || !ReferenceEquals(_npcs[index], n))
            return false;
        _npcs.RemoveAt(index);
        Unregister(n);
        return true;
    }

    public Npc? FindWorker(uint fleetId)
    {
        return NpcById(WorkerNpcId(fleetId));
    }

    /// <summary>
    /// With a port, each owner gets their own view, or an empty one if the port has none. Without a
    /// port, one view that knows every system is built on first use and then reused.
    /// </summary>
    private RiskView ViewOf(Worker w)
    {
        if (Port != null)
            return Port.View(w.Owner) ?? new RiskView();
        if (_everything == null)
        {
            _everything = new RiskView();
            foreach (StarSystem s in _galaxy.Systems)
                _everything.Known.Add(s.Id);
        }
        return _everything;
    }

    /// <summary>
    /// A system must pass the risk view and also lie within RangeJumps of home. The hop table is
    /// indexed by system id, and ids past its end or negative entries count as unreachable.
    /// </summary>
    private bool Permitted(Worker w, uint system, long tick)
    {
        if (!ViewOf(w).Permits(_galaxy, system, w.Order.Risk, tick))
            return false;
        int[] hops = HomeHops(w.Order, true);
        return system < hops.Length && hops[system] >= 0 && hops[system] <= w.RangeJumps;
    }

    /// <summary>
    /// Orders with extra homes use the multi-home table. Otherwise web selects WebHops or Hops from
    /// the single home.
    /// </summary>
    private int[] HomeHops(FleetOrder o, bool web)
    {
        if (o.MoreHomes.Count != 0)
            return ManyHomeHops(o, web);
        return web ? WebHops(o.HomeSystem) : Hops(o.HomeSystem);
    }
}
