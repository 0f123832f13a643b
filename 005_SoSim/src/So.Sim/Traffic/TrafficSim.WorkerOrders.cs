using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Economy;
using So.Sim.Fleet;
using So.Sim.Mining;
using So.Sim.World;

namespace So.Sim.Traffic;

public sealed partial class TrafficSim
{
    // Jumps to a fixed web system, for routes that lead home.
    private int[] WebHops(uint system)
    {
        // The hops from each system are computed once and then reused from _webHops.
        if (!_webHops.TryGetValue(system, out var hops))
            _webHops[system] = hops = _galaxy.JumpHops(system);
        return hops;
    }

    // Jumps to the nearest of many fixed systems, for routes that lead out. Homes
    // are few and repeat between orders, and the distance to each is computed once.
    private int[] ManyHomeHops(FleetOrder o, bool web)
    {
        // The systems are sorted and deduplicated, so the cache key does not depend on the order
        // or repeats of homes. Homes in 7, 3, 7 give the key "3,7".
        uint[] systems = [.. o.Homes().Select(h => h.System).Distinct().Order()];
        // The web flag is part of the key because the two hop tables differ for the same systems.
        var key = (web, string.Join(',', systems));
        if (!_homeHops.TryGetValue(key, out var hops))
        {
            _homeHops[key] = hops = FleetOrder.NearestHops(systems.Select(
                s => web ? WebHops(s) : Hops(s)).ToArray());
        }
        return hops;
    }

    // The home a worker ought to be heading for right now. With one home that is
    // all there is; where there are more, it is the nearest — and worth re-asking
    // each time, since it can change as the worker moves.
    private HomePlace NearestHome(Npc n, FleetOrder o)
    {
        int[] hops = WebHops(n.System);
        var best = new HomePlace(o.HomeSystem, o.HomeBody);
        int bestDist = int.MaxValue;
        foreach (HomePlace h in o.Homes())
        {
            // A hops entry that is negative or past the table's end counts as unreachable. If no
            // home is reachable, the order's own HomeSystem and HomeBody stay the answer. Ties
            // keep the first home listed, since only a strictly smaller distance replaces it.
            int dist = h.System == n.System ? 0
                : h.System < hops.Length && hops[h.System] >= 0 ? hops[h.System]
                : int.MaxValue;
            if (dist < bestDist) { best = h; bestDist = dist; }
        }
        return best;
    }

    // One of a ship's own choices, recorded as it is made.
    private void FleetEvent(FleetEvent e) => _fleetEvents.Add(e);

    public void Assign(Npc n, FleetOrder order, long tick, Vec2 at, bool real = false)
    {
        Worker w = n.Work ?? throw new ArgumentException("Not an owned ship.", nameof(n));
        if (w.Phase is WorkerPhase.Lost) return;
        // A part-done mining stretch is credited pro rata before the order changes, since the
        // stretch is cut short here. This happens only when real is false.
        if (n.Activity == NpcActivity.Mine && !real)
            n.Ore = AddMined(n, tick);
        w.Order = order;
        w.Phase = WorkerPhase.Holding;
        w.Waiting = WaitReason.None;
        w.Recalled = false;
        w.ScoutIndex = 0;
        w.Delivered = 0;
        w.Spent = 0;
        w.Trail.Clear(); // a new order puts a new course over the last one's
        w.EscortHold = false;
        w.EscortAttack = 0;
        w.EscortCollect = false;
        w.Situation = null;
        w.GroupWaitSince = -1;
        w.TripBelt = -1;
        // Bumping Revision marks the worker as changed after the reset.
        w.Revision++;
        Replan(n, tick, at);
    }

    // A ship's tie to its master is gone for good. Its order becomes staying
    // where it is, and it waits there until someone claims it.
    public void Abandon(Npc n, long tick, Vec2 at)
    {
        Worker w = n.Work ?? throw new ArgumentException("Not an owned ship.", nameof(n));
        if (w.Phase == WorkerPhase.Lost) return;
        bool docked = n.Activity == NpcActivity.Docked;
        // The body is kept only when docked. An undocked Stay with body 0 makes Plan hold in open
        // space.
        w.Order = FleetOrder.Default(FleetOrderKind.Stay, n.System, docked ? n.Body : 0);
        w.Phase = WorkerPhase.Abandoned;
        w.Waiting = WaitReason.None;
        w.Recalled = false;
        w.Trail.Clear();
        w.EscortHold = false;
        w.EscortAttack = 0;
        w.EscortCollect = false;
        w.EscortScreen = false;
        w.EscortFocus = false;
        w.GuardShip = 0;
        w.HoldPoint = null;
        w.PrizeSlot = false;
        w.Situation = null;
        w.GroupWaitSince = -1;
        w.Revision++;
        if (docked)
        {
            n.End = long.MaxValue; // stays docked
            return;
        }
        // A jumping, charging or fighting ship is left as it is. When that finishes, Plan sees the
        // Abandoned phase and holds it.
        if (n.Activity is NpcActivity.Jump or NpcActivity.Charge || w.Fight is not null)
            return; // settled once the jump or the fight is over
        // The length is long.MaxValue - tick, so tick plus the length is exactly long.MaxValue and
        // cannot overflow.
        Hold(n, tick, at, NpcActivity.Hold, long.MaxValue - tick);
    }

    // Makes an abandoned ship someone's again: it takes the new owner and stays
    // where it is until it is given an order.
    public void Claimed(Npc n, Guid owner, long tick, Vec2 at)
    {
        Worker w = n.Work ?? throw new ArgumentException("Not an owned ship.", nameof(n));
        // Only an abandoned ship can be claimed; a call in any other phase changes nothing.
        if (w.Phase != WorkerPhase.Abandoned) return;
        bool docked = n.Activity == NpcActivity.Docked;
        w.Owner = owner;
        w.Phase = WorkerPhase.Holding;
        w.Order = FleetOrder.Default(FleetOrderKind.Stay, n.System, docked ? n.Body : 0);
        w.LastOrder = null; // the old owner's last order is forgotten
        w.Replacement = false;
        w.Revision++;
        if (docked)
        {
            n.End = long.MaxValue;
            return;
        }
        if (n.Activity is NpcActivity.Jump or NpcActivity.Charge || w.Fight is not null)
            return; // settled once the jump or the fight is over
        Hold(n, tick, at, NpcActivity.Hold, long.MaxValue - tick);
    }

    // Calls a ship back from wherever it's out. It heads for its home port; the
    // order, and what it earns that way, are unchanged.
    public void Recall(Npc n, long tick, Vec2 at, bool real = false)
    {
        Worker w = n.Work ?? throw new ArgumentException("Not an owned ship.", nameof(n));
        if (w.Phase is WorkerPhase.Lost) return;
        if (n.Activity == NpcActivity.Mine && !real)
            n.Ore = AddMined(n, tick);
        w.Recalled = true;
        w.Waiting = WaitReason.Recalled;
        w.Revision++;
        Replan(n, tick, at);
    }

    // Settles it on its way somewhere: docked at the port it has reached, out in
    // some system deciding what to do next, or off elsewhere — which lets it be.
    private void Replan(Npc n, long tick, Vec2 at)
    {
        // A ship in a fight is left alone; its plan is settled when the fight ends.
        if (n.Work.Fight is not null) return; // in a fight: settled when the fight ends
        if (n.Activity == NpcActivity.Docked) WorkerDocked(n, tick);
        else if (n.Activity is not (NpcActivity.Jump or NpcActivity.Charge)) Plan(n, tick, at);
    }

    // What the belt has given the ship since it last settled, worked out part way
    // through.
    private OreHold AddMined(Npc n, long tick)
    {
        Worker w = n.Work;
        AsteroidFieldSpec belt = BeltOf(n);
        // A missing belt or a stretch with no positive length leaves the hold unchanged.
        if (belt is null || n.End <= n.Start) return n.Ore;
        // This is the fraction of the stretch elapsed, clamped to 0..1. With Start 100, End 300
        // and tick 150 it is 0.25, so 20 t of free hold yields 5 t by the belt's mix.
        double part = Math.Clamp((tick - n.Start) / (double)(n.End - n.Start), 0, 1);
        return AddByMix(n.Ore, belt, Math.Max(0, w.UsableCargo - n.Tonnage) * part);
    }

    // The hazards of the system a ship sat in while nobody watched, rolled once
    // for the stretch it spent there. True when the ship was lost.
    private bool UnwatchedHazard(Npc n, long tick)
    {
        // Docked ships and ships holding at a body are not exposed to the system's hazards.
        if (n.Activity == NpcActivity.Docked
            || n.Activity == NpcActivity.Hold && n.Body != 0) return false;
        StarSystem s = _galaxy.Find(n.System);
        if (s is null) return false;
        // Exposure runs from Start to the earlier of tick and End, and is never negative. With
        // Start 100, End 400 and tick 500 it is 300.
        long part = Math.Max(0, Math.Min(tick, n.End) - n.Start);
        (bool died, bool hulled, string origin) = HazardRates.Roll(
            s, part, Rng(n, tick, 4735322).NextDouble());
        if (died)
        {
            KillWorker(n, tick, origin, false);
            return true;
        }
        if (hulled)
        {
            // Each hull hit keeps 70% of the share, so two hits take 1.0 to 0.49.
            n.HullShare *= 0.7;
            n.Work.Revision++;
        }
        return false;
    }

    private void CompleteWorker(Npc n, long tick, Vec2 at, bool real)
    {
        Worker w = n.Work;
        if (w.Fight is not null)
        {
            FinishEncounter(n, tick);
            return;
        }
        // Unwatched hazards are rolled only when real is false. A ship lost here gets no further
        // settling.
        if (!real && n.Activity != NpcActivity.Dead && UnwatchedHazard(n, tick)) return;
        switch (n.Activity)
        {
            case NpcActivity.Dead: return;
            case NpcActivity.Charge:
            {
                // Arriving somewhere. A jump that is not over a direct link burns
                // fuel for the systems it skips.
                StarSystem from = Sys(n.System);
                // A direct link skips nothing. Otherwise the skipped count from LongJumps is
                // floored at 0.
                int skipped = _galaxy.JumpLinked(from.Id, n.NextSystem)
                    ? 0
                    : Math.Max(0, LongJumps.Skipped(_galaxy, from.Id, n.NextSystem));
                // from was taken before System is overwritten. Arrived and the arrival point both
                // need the system left.
                n.System = n.NextSystem;
                n.NextSystem = 0;
                // A ship riding along burns no fuel, and fuel never goes below 0.
                if (!w.Riding)
                    w.Fuel = Math.Max(0, w.Fuel
                        - LongJumps.Fuel(w.Fit.Hull.FuelPerJump, skipped, 0, 0)
                        * FuelFactor(w));
                w.Riding = false;
                w.DepotVisit = null;
                w.Revision++;
                Arrived(n, tick, from);
                // The flag holds only for this Plan call. The finally clears it even if Plan
                // throws.
                _arriving = true;
                try { Plan(n, tick, Sys(n.System).ArrivalPoint(from)); }
                finally { _arriving = false; }
                break;
            }
            case NpcActivity.Docked:
                // Leaves the dock once it is ready to launch.
                if (!WorkerLaunchReady(n, tick)) break;
                // As with _arriving, the flag is cleared even if Plan throws.
                _launching = true;
                try { Plan(n, tick, at); }
                finally { _launching = false; }
                break;
            case NpcActivity.Mine:
                // Worked out of sight: the hold takes what the lode or the belt gives up.
                if (!real && w.Order.Lode > 0)
                {
                    // What the field has left when this ship arrives is what it gets.
                    LodeSite claim = LodeSiteFor(w, w.Order.TargetSystem, w.TripLode);
                    if (claim is not null && Port is not null)
                    {
                        // 0.05 t of hold is left unused. The take is flagged as shared when two or
                        // more ships work the lode.
                        OreHold extracted = Port.LodeTake(w, w.Order.TargetSystem, claim.Field,
                            Math.Max(0, w.UsableCargo - 0.05 - n.Tonnage),
                            ViewOf(w).LodeWorkers >= 2);
                        // Only positive amounts are added to the hold.
                        for (OreType t = OreType.Iron; t < OreType.Count; t++)
                            if (extracted[t] > 0) n.Ore = n.Ore.Add(t, extracted[t]);
                    }
                }
                else if (!real)
                {
                    AsteroidFieldSpec belt = BeltOf(n);
                    if (belt is not null)
                        n.Ore = AddByMix(n.Ore, belt,
                            TakeFromBelt(n, Math.Max(0, w.UsableCargo - 0.05 - n.Tonnage), tick));
                }
                Plan(n, tick, at);
                break;
            case NpcActivity.Salvage:
                if (!real)
                    n.Ore = n.Ore.Add(OreType.RepairScrap,
                        TakeDebris(n.System, Math.Max(0, w.UsableCargo - 0.05 - n.Tonnage), tick));
                // A pass that brought nothing in: home with what it holds, or search
                // once more before waiting.
                if (n.Tonnage <= w.PassStart + 0.05 && w.Waiting == WaitReason.None)
                {
                    if (n.Tonnage > 0.5) { GoHome(n, tick, at); break; }
                    if (w.SearchedEmpty) { w.Waiting = WaitReason.NothingToSalvage; HomeOrHold(n, tick, at); break; }
                    w.SearchedEmpty = true;
                    Plan(n, tick, at);
                    break;
                }
                // A productive pass clears the flag, so two empty passes must be in a row to stop
                // the search.
                if (n.Tonnage > w.PassStart + 0.05) w.SearchedEmpty = false;
                Plan(n, tick, at);
                break;
            case NpcActivity.Hold:
                // Only a non-watch scout that is working at a target surveys on finishing its
                // hold.
                if (w.Order.Kind == FleetOrderKind.Scout && !w.Order.Watch
                    && w.Phase == WorkerPhase.Working)
                    Survey(n, tick);
                Plan(n, tick, at);
                break;
            case NpcActivity.Cruise:
                switch (n.Goal)
                {
                    case CruiseGoal.Dock: Dock(n, tick); break;
                    case CruiseGoal.Jump:
                        // Common departure synchronization: hold back until the whole group
                        // is ready, then charge and jump together.
                        if (!GroupReady(n, tick))
                        {
                            Hold(n, tick, at, NpcActivity.Hold, ArrivalFacingTicks);
                            break;
                        }
                        Hold(n, tick, at, NpcActivity.Charge, GroupChargeOf(n));
                        ChargeWaitingMembers(n, tick);
                        break;
                    case CruiseGoal.Wrecks:
                        w.Phase = WorkerPhase.Working;
                        w.PassStart = n.Tonnage;
                        Hold(n, tick, at, NpcActivity.Salvage, Config.SalvageTicks);
                        break;
                    case CruiseGoal.Belt:
                        w.Phase = WorkerPhase.Working;
                        Hold(n, tick, at, NpcActivity.Mine, MineTicks(n));
                        break;
                    default:
                        // At its post: a guard on a patrol route holds until the next
                        // leg, any other ship until told otherwise. An escort keeping
                        // a hold point in this system holds there.
                        w.Phase = WorkerPhase.Holding;
                        // Only a guard with a patrol route and no HelpSystem holds until the next
                        // leg. Everything else holds with no end.
                        long holdLen = w.Order is { Kind: FleetOrderKind.Guard, HelpSystem: 0,
                                Route.Count: > 0 }
                            ? FleetOrder.NextPatrolLeg(tick) - tick
                            : long.MaxValue - tick;
                        // The hold point is used only while the escort is in the system it belongs
                        // to; elsewhere it holds where it is.
                        Hold(n, tick, w is { EscortHold: true, HoldPoint: { } hp }
                            && w.HoldSystem == n.System ? hp : at,
                            NpcActivity.Hold, holdLen);
                        break;
                }
                break;
            default: break;
        }
    }

    private void Plan(Npc n, long tick, Vec2 at)
    {
        Worker w = n.Work;
        FleetOrder o = w.Order;
        // A lost ship returns before Revision is bumped, so its state stays as it was.
        if (w.Phase == WorkerPhase.Lost) return; // nothing more happens to it
        w.Revision++;                          // the viewer repaints this one's state
        if (w.Phase == WorkerPhase.Abandoned)
        {
            // Nobody's ship any more: it holds in place until it is claimed.
            Hold(n, tick, at, NpcActivity.Hold, long.MaxValue - tick);
            return;
        }
        // An escort or a convoy plans its own way until it is retreating.
        if (o.Kind == FleetOrderKind.Escort && !EscortRetreating(w))
        {
            PlanEscort(n, tick, at);
            return;
        }
        // A convoy in LongAbsence does not plan its own way. It drops to the general waiting logic
        // below, unlike an escort.
        if (o.Kind == FleetOrderKind.Convoy && !EscortRetreating(w)
            && w.Waiting != WaitReason.LongAbsence)
        {
            PlanConvoy(n, tick, at);
            return;
        }
        // A hauler away too long still delivers what it carries; any other waiting
        // or recalled ship heads home.
        bool long_hold = w.Waiting == WaitReason.LongAbsence && !w.Recalled
            && o.Kind is FleetOrderKind.Haul or FleetOrderKind.Supply;
        bool cashIn = long_hold && n.CargoTonnes > 1e-9; // carrying goods: deliver, don't mine
        if (w.Recalled || w.Waiting != WaitReason.None && !cashIn)
        {
            HomeOrHold(n, tick, at);
            return;
        }
        switch (o.Kind)
        {
            case FleetOrderKind.Stay:
                if (o.TargetBody == 0)
                {
                    w.Phase = WorkerPhase.Holding;
                    Hold(n, tick, at, NpcActivity.Hold, long.MaxValue - tick);
                    break;
                }
                // Go is true only when the ship is already in the system. Otherwise it has started
                // a jump or a wait, and Plan runs again on arrival.
                if (Go(n, tick, at, o.TargetSystem))
                    Cruise(n, tick, at, CruiseGoal.Dock, BodyPosition(n.System, o.TargetBody), o.TargetBody);
                break;
            case FleetOrderKind.Guard:
            {
                // A post the ship may not enter leaves it waiting.
                uint post = o.GuardPost(tick).Item1;
                if (!Permitted(w, post, tick))
                {
                    Wait(n, tick, at, WaitReason.NotPermitted);
                    break;
                }
                if (Go(n, tick, at, post))
                    Cruise(n, tick, at, CruiseGoal.Waypoint,
                        GuardPoint(o, at, tick), 0);
                break;
            }
            case FleetOrderKind.Mine:
                // A hold within 0.5 t of usable cargo counts as full.
                if (n.Tonnage >= w.UsableCargo - 0.5)
                {
                    // A full hold with ice for a colony goes to that colony's port;
                    // anything else goes home.
                    if (o.ToColony && HasColonyIce(n))
                    {
                        if (!Permitted(w, o.DestSystem, tick)) { Wait(n, tick, at, WaitReason.NotPermitted); break; }
                        w.Phase = WorkerPhase.Returning;
                        if (Go(n, tick, at, o.DestSystem))
                            Cruise(n, tick, at, CruiseGoal.Dock, BodyPosition(n.System, o.DestBody), o.DestBody);
                        break;
                    }
                    GoHome(n, tick, at);
                    break;
                }
                if (o.Lode > 0)
                {
                    // The site may have been worked dry since this ship committed to it.
                    LodeSite next = CurrentLode(n);
                    if (next is null)
                    {
                        // With something in the hold it goes home; empty, it waits.
                        if (n.Tonnage > 0.5) { GoHome(n, tick, at); break; }
                        Wait(n, tick, at, WaitReason.NothingToMine); break;
                    }
                    if (!Permitted(w, o.TargetSystem, tick)) { Wait(n, tick, at, WaitReason.NotPermitted); break; }
                    if (Go(n, tick, at, o.TargetSystem))
                    {
                        // The point depends only on the ship, the tick and the stream number. Its
                        // distance from the centre is uniform in 0..LodeArrive.
                        SplitMix r = Rng(n, tick, 4);
                        int ang = r.NextAngle();
                        double dist = LodeArrive * r.NextDouble();
                        w.Phase = WorkerPhase.Outbound;
                        Cruise(n, tick, at, CruiseGoal.Belt,
                            next.Centre + new Vec2(
                                FixedAngle.Cos(ang) * dist,
                                FixedAngle.Sin(ang) * dist), 0);
                    }
                    break;
                }
                // A fresh sortie picks its own patch of this system's working field;
                // a ship already mining there keeps the one it has.
                if (n.System != o.TargetSystem || n.Activity != NpcActivity.Mine)
                {
                    int pick = TripBeltFor(n, tick);
                    if (pick == -2)
                    {
                        if (n.Tonnage > 0.5) { GoHome(n, tick, at); break; }
                        Wait(n, tick, at, WaitReason.NothingToMine); break;
                    }
                    w.TripBelt = pick;
                }
                AsteroidFieldSpec b = BeltOf(n, o.TargetSystem);
                if (b is null) { Wait(n, tick, at, WaitReason.NothingToMine); break; }
                if (!Permitted(w, o.TargetSystem, tick)) { Wait(n, tick, at, WaitReason.NotPermitted); break; }
                if (Go(n, tick, at, o.TargetSystem))
                {
                    // Somewhere within the belt's own radius, at a random angle.
                    SplitMix rb = Rng(n, tick, 4);
                    int angle = rb.NextAngle();
                    // The distance is up to half of RadiusAcross. For RadiusAcross 40 that is at
                    // most 20 from the centre, uniform in distance rather than in area.
                    double dist = b.RadiusAcross * 0.5 * rb.NextDouble();
                    w.Phase = WorkerPhase.Outbound;
                    Cruise(n, tick, at, CruiseGoal.Belt,
                        b.Centre + new Vec2(
                            FixedAngle.Cos(angle) * dist,
                            FixedAngle.Sin(angle) * dist), 0);
                }
                break;
            case FleetOrderKind.Salvage:
                if (n.Tonnage >= w.UsableCargo - 0.5)
                {
                    GoHome(n, tick, at);
                    break;
                }
                if (!Permitted(w, o.TargetSystem, tick)) { Wait(n, tick, at, WaitReason.NotPermitted); break; }
                if (Go(n, tick, at, o.TargetSystem))
                {
                    w.Phase = WorkerPhase.Outbound;
                    Cruise(n, tick, at, CruiseGoal.Wrecks, WreckSite(n, tick, at), 0);
                }
                break;
            case FleetOrderKind.Haul:
            case FleetOrderKind.Supply:
                // Holding goods: deliver them where the order sends them — or, for
                // any world, where they are needed most. Empty-handed with the
                // tonnage met, the order is done.
                if (n.CargoTonnes > 1e-9)
                {
                    // An any-world destination is chosen once per trip and kept in TripDest.
                    // Without a cargo item, the order's Item is asked about.
                    if (o.AnyWorld && w.TripDest is null)
                    {
                        (uint sys, uint body)? d = Port?.NeediestWorld(w, n.Cargo ?? o.Item, o.Goods);
                        if (d is { } dd) w.TripDest = new HomePlace(dd.sys, dd.body);
                    }
                    if (DestOf(w) is not { } dest) { Wait(n, tick, at, WaitReason.NothingToCarry); break; }
                    if (!Permitted(w, dest.System, tick)) { Wait(n, tick, at, WaitReason.NotPermitted); break; }
                    w.Phase = WorkerPhase.Working;
                    if (Go(n, tick, at, dest.System))
                        Cruise(n, tick, at, CruiseGoal.Dock, BodyPosition(n.System, dest.Body), dest.Body);
                    break;
                }
                // Tonnes 0 means no target. 1e-6 t of slack lets rounding count as met.
                if (o.Tonnes > 0 && w.Delivered >= o.Tonnes - 1e-6)
                {
                    Wait(n, tick, at, WaitReason.Done);
                    break;
                }
                // For any-world orders the destination is not known yet, so only the pickup system
                // is checked here.
                if (!Permitted(w, o.TargetSystem, tick) || !o.AnyWorld && !Permitted(w, o.DestSystem, tick)) { Wait(n, tick, at, WaitReason.NotPermitted); break; }
                w.Phase = WorkerPhase.Outbound;
                if (Go(n, tick, at, o.TargetSystem))
                    Cruise(n, tick, at,
                        CruiseGoal.Dock, BodyPosition(n.System, o.TargetBody), o.TargetBody);
                break;
            case FleetOrderKind.Scout:
                if (o.Watch)
                {
                    uint post = o.WatchPost(tick);
                    if (!Permitted(w, post, tick))
                    {
                        Wait(n, tick, at, WaitReason.NotPermitted);
                        break;
                    }
                    if (n.System == post)
                    {
                        w.Phase = WorkerPhase.Working;
                        // It holds 1800 ticks, then Plan runs again and asks WatchPost for the
                        // post at that tick.
                        Hold(n, tick, at, NpcActivity.Hold, 1800);
                        break;
                    }
                    List<uint> route = RouteFor(n, post, tick);
                    if (route is null)
                    {
                        // No route the crew may fly.
                        Wait(n, tick, at, WaitReason.NoRoute);
                        break;
                    }
                    w.Phase = WorkerPhase.Outbound;
                    // RouteFor returns only routes of two or more systems. Index 1 is the next
                    // system to jump to.
                    WorkerJump(n, tick, at, route[1]);
                    break;
                }
                // Each pass either breaks out or moves ScoutIndex on by one, so Count + 1 passes
                // are enough to skip every target and still reach the GoHome check.
                for (int guard = 0; guard <= o.Systems.Count; guard++)
                {
                    if (w.ScoutIndex >= o.Systems.Count) { GoHome(n, tick, at); break; }
                    uint target = o.Systems[w.ScoutIndex];
                    if (!Permitted(w, target, tick))
                    {
                        FleetEvent(new FleetEvent(tick, FleetEventKind.TargetLost,
                            w.Owner, w.FleetId, target) { Reason = Fleet.WaitReason.NotPermitted });
                        w.ScoutIndex++;
                        continue;
                    }
                    if (n.System == target)
                    {
                        w.Phase = WorkerPhase.Working;
                        Hold(n, tick, at, NpcActivity.Hold, 1800);
                        break;
                    }
                    List<uint> route = RouteFor(n, target, tick);
                    if (route is null)
                    {
                        // No route the crew may fly.
                        FleetEvent(new FleetEvent(tick, FleetEventKind.TargetLost,
                            w.Owner, w.FleetId, target) { Reason = Fleet.WaitReason.NoRoute });
                        w.ScoutIndex++;
                        continue;
                    }
                    w.Phase = WorkerPhase.Outbound;
                    WorkerJump(n, tick, at, route[1]);
                    break;
                }
                break;
            default:
                HomeOrHold(n, tick, at);
                break;
        }
    }

    // The route a ship may fly. The risk order decides whose space it may take it
    // through, and how far is asked cannot exceed what the hull can carry.
    private List<uint> RouteFor(Npc n, uint system, long tick)
    {
        Worker w = n.Work;
        List<uint> route = RoutePlanner.Plan(_galaxy, ViewOf(w), w.Order.Risk,
            n.System, system, tick, HomeHops(w.Order, true), w.RangeJumps);
        // A route of fewer than two systems has no jump in it, so it counts as no route.
        return route is { Count: >= 2 } ? route : null;
    }

    // Routes to a system; returns false with a reason if there is no jump yet.
    private bool Go(Npc n, long tick, Vec2 at, uint system)
    {
        if (n.System == system) return true;
        List<uint> route = RouteFor(n, system, tick);
        if (route is null) { Wait(n, tick, at, WaitReason.NoRoute); return false; }
        n.DestSystem = system;
        WorkerJump(n, tick, at, route[1]);
        // This is false even when a jump has started. The caller acts only once the ship is in the
        // target system.
        return false;
    }

    // Heads a ship to its own home, or holds it where it is with the reason when
    // there is no route there.
    private void GoHome(Npc n, long tick, Vec2 at)
    {
        Worker w = n.Work;
        FleetOrder o = w.Order;
        // A ship with more than one home goes to the nearest of them, once there
        // are hangars enough to choose among.
        if (o.MoreHomes.Count > 0 && ViewOf(w).HomeHangars >= 3
            && o.Kind != FleetOrderKind.Escort)
        {
            w.Order = o = o.ReturningTo(NearestHome(n, o));
        }
        w.Phase = WorkerPhase.Returning;
        if (n.System == o.HomeSystem)
        {
            Cruise(n, tick, at, CruiseGoal.Dock, BodyPosition(n.System, o.HomeBody), o.HomeBody);
            return;
        }
        // An escort that lost its leader flies home by the safest route if that is
        // within its retreat range; otherwise it docks at a port here.
        if (o.Kind == FleetOrderKind.Escort && w.Waiting == WaitReason.LeaderLost)
        {
            List<uint> safe = RoutePlanner.Plan(_galaxy, ViewOf(w),
                AllowedRisk.SafeOnly, n.System, o.HomeSystem, tick);
            // A route of n systems is n - 1 jumps. Four systems need a RetreatJumps of at least 3.
            if (safe is { Count: >= 2 } && safe.Count - 1 <= w.RetreatJumps)
            {
                n.DestSystem = o.HomeSystem;
                WorkerJump(n, tick, at, safe[1]);
                return;
            }
            Notice(n, tick, WaitReason.NoRoute);
            w.Waiting = WaitReason.NoRoute;
            DockAtPort(n, tick, at);
            return;
        }
        List<uint> route = RouteFor(n, o.HomeSystem, tick);
        if (route is not null) { n.DestSystem = o.HomeSystem; WorkerJump(n, tick, at, route[1]); return; }
        // The owner is told once, when the ship starts waiting. A repeat while already waiting is
        // silent.
        if (w.Waiting == WaitReason.None) Notice(n, tick, WaitReason.NoRoute);
        w.Waiting = WaitReason.NoRoute;
        DockNearest(n, tick, at);
    }

    // Heads home, unless the ship is already stuck with no route home: then it
    // docks where it is.
    private void HomeOrHold(Npc n, long tick, Vec2 at)
    {
        Worker w = n.Work;
        // A ship already stuck with still no route home docks nearby. This skips GoHome, which
        // would set it Returning again.
        if (w.Waiting == WaitReason.NoRoute
            && RouteFor(n, w.Order.HomeSystem, tick) is null
            && n.System != w.Order.HomeSystem)
        {
            DockNearest(n, tick, at);
            return;
        }
        GoHome(n, tick, at);
    }

    // Parks the ship at the nearest body in the system that takes docking, or
    // holds it in open space where there is none.
    private void DockNearest(Npc n, long tick, Vec2 at)
    {
        if (NearestBody(n.System, at) is { } b)
            Cruise(n, tick, at, CruiseGoal.Dock, b.Position, b.Id);
        else
            Hold(n, tick, at, NpcActivity.Hold, long.MaxValue - tick);
    }

    private void Wait(Npc n, long tick, Vec2 at, WaitReason reason)
    {
        Worker w = n.Work;
        // Only the first reason in a stretch of waiting is reported. Later reasons replace Waiting
        // without a notice.
        if (w.Waiting == WaitReason.None) Notice(n, tick, reason);
        w.Waiting = reason;
        HomeOrHold(n, tick, at);
    }

    // Tells the owner why the ship is held up.
    private void Notice(Npc n, long tick, WaitReason reason) => FleetEvent(
        new FleetEvent(tick, FleetEventKind.Waiting, n.Work.Owner, n.Work.FleetId,
            n.System, n.Body) { Reason = reason });

    // Docks at the nearest body in this system with a market; with none, at the
    // nearest body that takes docking at all.
    private void DockAtPort(Npc n, long tick, Vec2 at)
    {
        StarSystem sys = Sys(n.System);
        Body? best = null;
        foreach (Body b in sys.SimBodiesAt(OrbitNow))
        {
            if (_marketAt(n.System, b.Id) is null) continue;
            // Only bodies with a market count here. Ties keep the body found first.
            if (best is null
                || (b.Position - at).LengthSquared < (best.Value.Position - at).LengthSquared)
                best = b;
        }
        if (best is { } bb) Cruise(n, tick, at, CruiseGoal.Dock, bb.Position, bb.Id);
        else DockNearest(n, tick, at);
    }

    // The nearest body in a system that ships may dock at, if there is one.
    private Body? NearestBody(uint system, Vec2 at)
    {
        Body? best = null;
        foreach (Body b in Sys(system).SimBodiesAt(OrbitNow))
        {
            // Bodies marked NoDock are never chosen.
            if (b.NoDock) continue;
            if (best is null
                || (b.Position - at).LengthSquared < (best.Value.Position - at).LengthSquared)
                best = b;
        }
        return best;
    }
}
