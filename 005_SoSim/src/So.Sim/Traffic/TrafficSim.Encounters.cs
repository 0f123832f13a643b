using So.Sim.World;

namespace So.Sim.Traffic;

/// <summary>
/// Jump gates as a transit network: a ship runs gate to gate, and every
/// transit through a known far end counts that end's toll. A closed end at
/// either side takes the gate out of use.
/// </summary>
public sealed partial class TrafficSim
{
    /// <summary>
    /// Throws for an unowned worker. Returns null when either side is already fighting, they are in
    /// different systems, or there is no body to run to.
    /// </summary>
    private Fleet.EncounterSetup PrepareEncounter(Npc worker, Npc pirate, long tick, ulong seed)
    {
        var order = worker.Work ?? throw new ArgumentException("Not an owned ship.", nameof(worker));
        if (order.Fight != null || _fighting.Contains(worker.Id) || pirate.Engaged != 0 || worker.System != pirate.System)
            return null;
        var origin = worker.PositionAt(tick);
        var safe = NearestBody(worker.System, origin);
        if (safe == null)
            return null;
        // The worker flees toward the safe body. Standing on it, the ship falls back to +Y.
        var direction = NpcSteering.Unit(safe.Value.Position - origin, new Vec2(0, 1));
        var workerStats = order.Fit.Defenses;
        var pirateFit = EarnedFit(pirate) ?? Fitting.HullCatalog.NpcFit(pirate.Hull);
        // Only an ambient pirate, neither an encounter nor owned, fights with a skill-adjusted fit
        // and can break off. Others never flee (FleeAt 0, infinite nerve).
        var nervous = !pirate.Encounter && !pirate.Owned;
        if (nervous)
            pirateFit = Threat.Skilled(pirateFit, pirate, false);
        var pirateStats = nervous ? Threat.Defences(pirateFit, pirate) : pirateFit.Defenses;
        // The worker is moving only while still on an unfinished cruise. It starts at its stored
        // shares, while the pirate starts with full shield and armour and only its hull share
        // carried over.
        return new Fleet.EncounterSetup
        {
            Origin = origin,
            Direction = direction,
            Gap = Fleet.EncounterModel.GapFrom(seed),
            WorkerSpeed = worker.Activity == NpcActivity.Cruise && tick < worker.End ? Config.CruiseSpeed : 0,
            PirateSpeed = Config.CruiseSpeed,
            WorkerFit = order.Fit,
            WorkerStats = workerStats,
            WorkerStart = new Combat.Defenses(
                workerStats.ShieldMax * order.ShieldShare,
                workerStats.ArmourMax * order.ArmourShare,
                workerStats.HullMax * worker.HullShare, 0),
            WorkerCargo = worker.Tonnage,
            PirateFit = pirateFit,
            PirateStats = pirateStats,
            PirateStart = Combat.Defenses.Full(pirateStats) with { Hull = pirateStats.HullMax * pirate.HullShare },
            Safe = safe.Value,
            Mode = order.Order.IfAttacked,
            WorkerFirepower = GroupFirepower(worker, tick),
            WorkerBreakOff = order.Order.BreakOff,
            PirateSpread = Threat.SpreadMultiplier(Threat.PilotOf(pirate, false)),
            PirateFleeAt = nervous ? Threat.FleePoint(pirate, false) : 0,
            PirateNerve = nervous ? Threat.Nerve(pirate, false) : double.PositiveInfinity,
        };
    }

    private Fleet.Encounter ApplyEncounter(Npc worker, Npc pirate, long tick, ulong seed,
                                            Fleet.EncounterSetup setup, (Fleet.EncounterOutcome Outcome, Fleet.EncounterFrame Final) result)
    {
        var order = worker.Work;
        var (outcome, final) = result;
        var origin = setup.Origin;
        var direction = setup.Direction;
        var safe = setup.Safe;

        FightsStarted++;
        var fight = new Fleet.Encounter
        {
            Pirate = pirate.Id,
            Start = tick,
            Seed = seed,
            Setup = setup,
            Outcome = outcome,
            Final = final,
        };
        // The Revision bump signals that the order changed.
        order.Fight = fight;
        order.Revision++;

        worker.Activity = NpcActivity.Cruise;
        worker.Goal = CruiseGoal.Dock;
        worker.Body = safe.Id;
        worker.From = origin;
        worker.To = safe.Position;
        worker.Start = tick;
        // A dock cruise ending at fight.End. The End setter reschedules the worker, so it comes
        // due when the fight is over.
        worker.End = fight.End;

        pirate.Engaged = worker.Id;
        // The pirate waits one gap behind the origin, opposite the safe body. It holds one tick
        // past the fight so it is still there when the fight finishes.
        Hold(pirate, tick, origin - direction * setup.Gap, NpcActivity.Patrol,
            final.Ticks + 1);

        return fight;
    }

    /// <summary>The firepower of the worker's group in this system, as a
    /// multiple of the worker's own. 1 for anyone flying alone, unarmed, or
    /// not under orders to fight.</summary>
    private double GroupFirepower(Npc worker, long tick)
    {
        var order = worker.Work;
        var own = Fleet.EncounterModel.Firepower(order.Fit);
        // Returns 1 for an unarmed ship, one not set to fight, or an owner with fewer than two
        // armed workers.
        if (own <= 0 || order.Order.IfAttacked != Fleet.IfAttacked.Fight
            || ViewOf(order).ArmedWorkers < 2)
            return 1;
        var key = GroupKey(order);
        // A key of 0 means the worker has no group.
        if (key == 0)
            return 1;
        var total = own;
        foreach (var mate in GroupOf(key, order.Owner))
            if (!ReferenceEquals(mate, worker) && mate.System == worker.System
                && mate.Work.Fight == null && mate.Work.Order.IfAttacked == Fleet.IfAttacked.Fight
                && mate.Activity != NpcActivity.Dead)
                total += Fleet.EncounterModel.Firepower(mate.Work.Fit);
        // Own 10 plus mates of 15 and 5 gives 30 / 10 = 3.
        return total / own;
    }

    /// <summary>How many of the fleet's hulls count as armed workers.</summary>
    public int ArmedWorkersOf(Fleet.Worker w) => ViewOf(w).ArmedWorkers;

    private void FinishEncounter(Npc n, long tick)
    {
        var order = n.Work;
        var fight = order.Fight;
        // The fight is cleared before anything else, so a re-entry finds no fight.
        order.Fight = null;

        var pirate = NpcById(fight.Pirate);
        // The pirate is released only if it is still engaged with this worker.
        if (pirate != null && pirate.Engaged == n.Id) pirate.Engaged = 0;

        var stats = fight.Setup.WorkerStats;
        var final = fight.Final;
        // Shares are clamped to 0..1. A surviving pirate keeps at least 0.05 of its hull.
        n.HullShare = Math.Clamp(final.WorkerDefences.Hull / stats.HullMax, 0, 1);
        order.ShieldShare = Math.Clamp(final.WorkerDefences.Shield / stats.ShieldMax, 0, 1);
        order.ArmourShare = Math.Clamp(final.WorkerDefences.Armour / stats.ArmourMax, 0, 1);
        if (pirate != null)
            pirate.HullShare = Math.Clamp(final.PirateDefences.Hull / fight.Setup.PirateStats.HullMax, 0.05, 1);

        // Destroyed means the worker died. The pirate gets the kill, and the Lost event replaces
        // the Attacked one.
        if (fight.Outcome == Fleet.EncounterOutcome.Destroyed)
        {
            if (pirate != null)
            {
                pirate.Kills++;
                Credit(pirate, true, n, tick);
            }
            KillWorker(n, tick, pirate == null ? "pirates" : "the pirate " + pirate.Name, false);
            return;
        }

        // Tonnes carries the hull share left, not cargo.
        FleetEvent(new Fleet.FleetEvent(tick,
            fight.Outcome == Fleet.EncounterOutcome.PirateDestroyed
                ? Fleet.FleetEventKind.PirateDown : Fleet.FleetEventKind.Attacked,
            order.Owner, order.FleetId, n.System)
        { Cause = pirate?.Name ?? "", Tonnes = n.HullShare });

        if (fight.Outcome == Fleet.EncounterOutcome.PirateDestroyed && pirate != null)
        {
            Event(new TrafficEvent(tick, TrafficEventKind.PirateDown, pirate.Id, n.Id, n.System));
            Kill(pirate, tick);
        }

        // A docked finish parks at the safe body. Otherwise the worker plans afresh from where the
        // fight left it.
        if (final.WorkerDocked)
        {
            n.Body = fight.Setup.Safe.Id;
            Dock(n, tick);
            return;
        }
        Plan(n, tick, final.Worker.Position);
    }

    /// <summary>Hands a live fight to the player: the encounter ends here
    /// and now, at the frame it had reached.</summary>
    public (Fleet.EncounterFrame Frame, Npc Pirate)? TakeOver(Npc n, long tick)
    {
        var fight = n.Work?.Fight;
        if (fight == null)
            return null;
        // The frame index is clamped to 0..int.MaxValue, so a start in the future reads frame 0.
        var frame = Fleet.EncounterModel.At(fight.Setup, Config.CruiseSpeed,
            (int)Math.Min(int.MaxValue, Math.Max(0, tick - fight.Start)));
        n.Work.Fight = null;
        n.Work.Revision++;
        var pirate = NpcById(fight.Pirate);
        // A pirate engaged with someone else is left alone.
        pirate = pirate != null && pirate.Engaged == n.Id ? pirate : null;
        if (pirate != null)
        {
            pirate.Engaged = 0;
            // The pirate is held for a single tick at its frame position.
            Hold(pirate, tick, frame.Pirate.Position, NpcActivity.Patrol, 1);
        }
        var stats = fight.Setup.WorkerStats;
        n.HullShare = Math.Clamp(frame.WorkerDefences.Hull / stats.HullMax, 0, 1);
        n.Work.ShieldShare = Math.Clamp(frame.WorkerDefences.Shield / stats.ShieldMax, 0, 1);
        n.Work.ArmourShare = Math.Clamp(frame.WorkerDefences.Armour / stats.ArmourMax, 0, 1);
        if (frame.WorkerDocked)
        {
            n.Body = fight.Setup.Safe.Id;
            Dock(n, tick);
        }
        else
        {
            // The dock cruise continues from the frame position. To, Goal and End are kept.
            n.From = frame.Worker.Position;
            n.Start = tick;
        }
        return (frame, pirate);
    }

    /// <summary>Breaking off: nearest usable body, at once.</summary>
    public void Flee(Npc n, long tick, Vec2 at)
    {
        var order = n.Work;
        // Dead, jumping and docked ships are left as they are.
        if (order == null || n.Activity is NpcActivity.Dead or NpcActivity.Jump or NpcActivity.Docked)
            return;
        var safe = NearestBody(n.System, at);
        if (safe == null)
            return;
        // A ship already cruising to dock at that body is not restarted, so repeated calls are
        // harmless.
        if (n.Activity == NpcActivity.Cruise && n.Goal == CruiseGoal.Dock && n.Body == safe.Value.Id)
            return;
        order.Revision++;
        // Fled is only recorded at threat response 2 and above.
        if (ViewOf(order).ThreatResponse >= 2)
            order.Fled = true;
        Cruise(n, tick, at, CruiseGoal.Dock, safe.Value.Position, safe.Value.Id);
    }

    /// <summary>How promptly a group breaks off — from the owner's own
    /// risk policy, the same place the order's stance lives.</summary>
    public int ThreatResponseOf(Fleet.Worker w) => ViewOf(w).ThreatResponse;

    /// <summary>A hostile in sight in the worker's system, reported however
    /// far off it is. When the owner's risk policy calls for it, every other
    /// ship of the owner in the same system that flees when attacked, and
    /// is neither escorting nor in a convoy, is handed to
    /// <paramref name="warn"/>.</summary>
    public void Sighted(Npc n, long tick, Action<Npc> warn)
    {
        var order = n.Work;
        if (order == null)
            return;
        var view = ViewOf(order);
        view.ReportHostile(n.System, tick);
        // Warnings go out only at threat response 3 and above.
        if (view.ThreatResponse < 3)
            return;
        // Runs over a copy, so whatever warn does to the owned set does not disturb this pass.
        foreach (var mate in OwnedOf(order.Owner).ToArray())
        {
            if (mate == null || !mate.Real || mate.Work is not { } o || ReferenceEquals(mate, n)
                || o.Owner != order.Owner || mate.System != n.System
                || o.Order.IfAttacked != Fleet.IfAttacked.Flee
                || o.Order.Kind is Fleet.FleetOrderKind.Escort or Fleet.FleetOrderKind.Convoy)
                continue;
            warn(mate);
        }
    }

    /// <summary>The fuel multiplier a ship's route is planned at: escorts
    /// and convoys plan at 1, everyone else at 1 plus the owner's fuel
    /// weighting, never below one half.</summary>
    private double FuelFactor(Fleet.Worker w) =>
        w.Order.Kind is Fleet.FleetOrderKind.Escort or Fleet.FleetOrderKind.Convoy
            ? 1 : 1 + Math.Max(-0.5, ViewOf(w).WorkerFuel);

    /// <summary>How much fuel it is worth buying at <paramref name="perJump"/>
    /// a jump for a ship flying <paramref name="route"/>, where
    /// <paramref name="counter"/> tells which systems sell fuel: just enough
    /// to reach the cheapest of them within one tank's reach, if it is
    /// cheaper than <paramref name="hereprice"/>; a full tank when there is
    /// none. Never less than nothing, and never more than one tank.</summary>
    public static double FuelToBuy(Func<uint, long> priceAt,
                                    IReadOnlyList<uint> route, Func<uint, bool> counter,
                                    double fuel, double capacity, double perJump, long hereprice)
    {
        // With capacity 10, fuel 2 and perJump 3, want is 8 and the tank reaches 3 jumps. If stop
        // 2 is cheapest, the ship buys 2*3-2 = 4.
        var want = capacity - fuel;
        if (route == null || route.Count < 2 || perJump <= 0)
            return want;
        // How far a tank reaches is fixed by the hull, not by what it
        // holds.
        var jumps = (int)Math.Floor(capacity / perJump + 1e-9);
        var best = hereprice;
        var at = 0;
        for (var i = 1; i < route.Count && i <= jumps; i++)
        {
            if (!counter(route[i])) continue;
            var price = priceAt(route[i]);
            // Only a strictly lower price moves the target, so a tie keeps the nearer stop.
            if (price >= best) continue;
            best = price;
            at = i;
        }
        // With no cheaper seller in reach, the ship fills the tank.
        if (at == 0)
            return want;
        // Fuel already past the stop's need clamps the purchase to 0.
        return Math.Clamp(at * perJump - fuel, 0, want);
    }

    public void KillWorker(Npc n, long tick, string cause, bool live)
    {
        var order = n.Work;
        // A second call for a dead or unowned ship does nothing.
        if (order == null || n.Activity == NpcActivity.Dead)
            return;
        order.LostCause = cause;
        // Ore with no named cargo reports as "ore".
        var cargo = n.Cargo ?? (n.Ore.Total > 0 ? "ore" : "");
        FleetEvent(new Fleet.FleetEvent(tick, Fleet.FleetEventKind.Lost, order.Owner, order.FleetId, n.System)
        {
            Item = cargo,
            Tonnes = n.Tonnage,
            Cause = cause,
            Live = live,
        });
        Kill(n, tick);
    }

    private void ReleasePirate(Npc pirate) => pirate.Engaged = 0;

    public void ReportAttack(Npc n, long tick, string attacker)
    {
        var order = n.Work;
        if (order == null)
            return;
        // At most one Attacked report per ship every 1800 ticks.
        if (_attackReported.TryGetValue(n.Id, out var at) && tick - at < 1800)
            return;
        _attackReported[n.Id] = tick;
        FleetEvent(new Fleet.FleetEvent(tick, Fleet.FleetEventKind.Attacked, order.Owner, order.FleetId, n.System)
        {
            Cause = attacker,
            Tonnes = n.HullShare,
            Live = true,
        });
    }

    private void Arrived(Npc n, long tick, StarSystem from)
    {
        n.ArrivalHeading = from.JumpBearing(Sys(n.System));
        n.ArrivedTick = tick;
    }

    /// <summary>
    /// The velocity a ship keeps on arriving along <paramref name="heading"/>:
    /// unchanged when it runs with the heading, at rest when it runs against
    /// it.
    /// </summary>
    public static Vec2 ArrivalVelocity(int heading, Vec2 velocity)
    {
        var path = new Flight.ShipState(Vec2.Zero, Vec2.Zero, heading, 0).Forward;
        // A non-negative dot product keeps the velocity, so a perpendicular arrival keeps its
        // speed.
        return velocity.X * path.X + velocity.Y * path.Y >= 0 ? velocity : Vec2.Zero;
    }

    /// <summary>Whether a point is within the belt's reach of working there -
    /// the field's own strip plus 400 m of slack around it.</summary>
    private static bool InBeltReach(Mining.AsteroidFieldSpec belt, Vec2 p)
    {
        var angle = FixedAngle.FromDegrees(belt.AngleDegrees);
        var c = FixedAngle.Cos(angle);
        var s = FixedAngle.Sin(angle);
        var rel = p - belt.Centre;
        // An ellipse in the belt's own frame with 400 added to each semi-axis. With RadiusAlong
        // 1000, a point 1400 along the axis sits on the edge.
        var along = (rel.X * c + rel.Y * s) / (belt.RadiusAlong + 400);
        var across = (-rel.X * s + rel.Y * c) / (belt.RadiusAcross + 400);
        return along * along + across * across <= 1;
    }

    /// <summary>How long a worker's flight takes: the simulated leg, scaled
    /// by BuyMargin when the owner routes around hazards and the system
    /// actually has currents in it. A system with no currents is flown as
    /// simulated.
    /// <paramref name="goal"/>/<paramref name="to"/>: where the ship is
    /// heading, as Cruise stores it.</summary>
    private long WorkerLegTicks(Npc n, Vec2 from, CruiseGoal goal, Vec2 to, uint bodyId)
    {
        var ticks = FlownLegTicks(n, from, goal, to, bodyId);
        if (n.Work == null || ViewOf(n.Work).HazardRouting < 3 || !HasCurrents(Sys(n.System)))
            return ticks;
        // Rounded up and never below one tick.
        return Math.Max(1, (long)Math.Ceiling(ticks * BuyMargin));
    }

    private static bool HasCurrents(StarSystem sys)
    {
        if (SpaceFields.Of(sys).Any(f => f.Kind == FieldKind.Eddy))
            return true;
        return sys.Wells.Any(w => w.CurrentAccel > 0);
    }

    /// <summary>How long this worker flies a leg. Every answer is remembered
    /// by everything that decides it (the flown-leg cache), since each one
    /// takes a full flight simulation.</summary>
    private long FlownLegTicks(Npc n, Vec2 from, CruiseGoal goal, Vec2 to, uint bodyId)
    {
        var hull = PaceOf(n);
        var docking = goal == CruiseGoal.Dock
            ? Sys(n.System).SimBodyAt(bodyId, OrbitNow) : null;
        // With no body to dock at, this is a default body, and FlyLeg's dock branch needs a radius
        // above 0.
        var body = docking ?? default;
        var belt = goal == CruiseGoal.Belt ? BeltOf(n, null) : null;
        // The key holds everything the simulated leg depends on, including tonnage and whether the
        // ship is arriving.
        var key = (from, to, goal, body.Position, body.Radius, hull, n.Tonnage, _arriving, belt);
        if (_flown.TryGetValue(key, out var cached))
            return cached;
        // A hit in the older generation is moved back into the current one.
        if (_flownOld.Remove(key, out cached))
            return _flown[key] = cached;
        // The two generations together hold at most twice FlownCap legs.
        if (_flown.Count >= FlownCap)
        {
            // Rotate rather than drop everything: the last generation stays
            // reachable in the old cache.
            (_flown, _flownOld) = (_flownOld, _flown);
            _flown.Clear();
        }
        return _flown[key] = FlyLeg(hull, from, goal, to, body, belt, n.Tonnage);
    }

    /// <summary>The leg simulation itself, uncached: steers tick by tick
    /// toward the leg's destination (<paramref name="body"/> when docking,
    /// <paramref name="belt"/> when mining) until it arrives, or gives up
    /// after a bound. <see cref="FlownLegTicks(Npc, Vec2, CruiseGoal, Vec2, uint)"/>
    /// wraps it with the cache.</summary>
    private long FlyLeg(Flight.HullStats hull, Vec2 from, CruiseGoal goal, Vec2 to,
        Body body, Mining.AsteroidFieldSpec belt, double tonnage)
    {
        var heading = NpcSteering.Unit(to - from, new Vec2(0, 1));
        // An arriving ship starts at cruise speed along its heading, otherwise from rest.
        var velocity = _arriving ? heading * Config.CruiseSpeed : Vec2.Zero;
        var sim = new Flight.ShipState(from, velocity, FixedAngle.HeadingOf(heading.X, heading.Y), tonnage);
        // Twice the straight flight plus a fixed slack: headroom for a slow
        // leg, yet short enough that a hull that can never make the goal
        // fails fast.
        var delta = 2 * TravelTicks((to - from).Length) + 1800;
        for (long tick = 1; tick <= delta; tick++)
        {
            Flight.ShipInput input;
            if (goal == CruiseGoal.Dock && body.Radius > 0)
            {
                // Inside the body's radius and slow enough to dock.
                var dp = sim.Position - body.Position;
                if (dp.Length <= body.Radius && sim.Speed <= 30)
                    return tick + 1; // the pilot docks a step later
                // Hover at 40% of the body's radius, on the ship's side of it.
                var hover = body.Position + NpcSteering.Unit(sim.Position - body.Position, new Vec2(0, -1))
                    * (body.Radius * 0.4);
                input = NpcSteering.Steer(sim, hull, hover, Config.CruiseSpeed, 0);
            }
            else
            {
                var remaining = to - sim.Position;
                // The leg ends within 250 of the target, or anywhere inside a mining belt's reach.
                if (remaining.Length <= 250
                    || (belt != null && InBeltReach(belt, sim.Position)))
                    return tick;
                input = NpcSteering.Steer(sim, hull, to, Config.CruiseSpeed,
                    goal == CruiseGoal.Waypoint ? 60 : 0);
            }
            sim = Flight.FlightModel.Step(sim, input, hull, default, 0);
        }
        // A leg that never arrives costs the whole bound.
        return delta;
    }

    /// <summary>The price of a unit of fuel at a system, through the
    /// world's own market-driven source when one is wired, else the
    /// designed equilibrium.</summary>
    public Func<uint, long> FuelPrice { get; set; }

    /// <summary>Whether a body is a fort whose depot sells fuel, by system
    /// and body.</summary>
    public Func<uint, uint, bool> FortDepotAt { get; set; }

    private long FuelPriceAt(uint system) =>
        FuelPrice?.Invoke(system) ?? JumpFuel.UnitPrice(_galaxy, system);

    private bool SellsFuel(uint system, uint body) =>
        JumpFuel.SellsFuel(Sys(system), body, _marketAt(system, body) != null, FortDepotAt?.Invoke(system, body) ?? false);

    /// <summary>A worker's jump: straight through when the tank holds a
    /// jump's fuel, else off to the nearest body that sells fuel, waiting
    /// for fuel or budget when it has to.</summary>
    private void WorkerJump(Npc n, long tick, Vec2 at, uint next)
    {
        var order = n.Work;
        // The 1e-9 lets a tank holding exactly one jump pass.
        if (order.Fuel + 1e-9 >= order.Fit.Hull.FuelPerJump)
        {
            JumpTo(n, tick, at, next);
            return;
        }
        Body? nearest = null;
        foreach (var b in Sys(n.System).SimBodiesAt(OrbitNow))
        {
            if (!SellsFuel(n.System, b.Id)) continue;
            if (nearest == null || (b.Position - at).LengthSquared < (nearest.Value.Position - at).LengthSquared)
                nearest = b;
        }
        // A ship not yet waiting heads straight to the nearest seller.
        if (nearest != null && order.Waiting is not (Fleet.WaitReason.NoFuel or Fleet.WaitReason.NoBudget))
        {
            Cruise(n, tick, at, CruiseGoal.Dock, nearest.Value.Position, nearest.Value.Id);
            return;
        }
        // The notice goes out once, when waiting starts.
        if (order.Waiting == Fleet.WaitReason.None)
            Notice(n, tick, Fleet.WaitReason.NoFuel);
        // A budget wait is not overwritten by a fuel wait.
        if (order.Waiting != Fleet.WaitReason.NoBudget)
            order.Waiting = Fleet.WaitReason.NoFuel;
        order.Phase = Fleet.WorkerPhase.Waiting;
        if (nearest is { } body)
            Cruise(n, tick, at, CruiseGoal.Dock, body.Position, body.Id);
        else
            // No seller at all: hold where the ship is.
            Hold(n, tick, at, NpcActivity.Patrol, long.MaxValue - tick);
    }

    /// <summary>Tops a worker's tank up from its fleet's budget while it is
    /// parked at a body that sells fuel - as much as the route calls for,
    /// and when the budget is tight, as many whole jumps' worth as it
    /// allows.</summary>
    private void TopUpFuel(Npc n, long tick)
    {
        var order = n.Work;
        var sys = Sys(n.System);
        // Here, fuel is the room left in the tank.
        var fuel = order.Fit.FuelCapacity - order.Fuel;
        if (fuel <= 1e-9 || !SellsFuel(n.System, n.Body))
            return;
        // An escort short of a jump's fuel at a public depot is filled to
        // one jump's worth without charge, once per visit to a system.
        if (order.Order.Kind == Fleet.FleetOrderKind.Escort
            && order.DepotVisit != n.System
            && JumpFuel.IsPublicDepot(_galaxy, sys)
            && order.Fuel + 1e-9 < order.Fit.Hull.FuelPerJump)
        {
            // Fills to one jump only, and DepotVisit limits this to once per system visited.
            order.Fuel = Math.Min(order.Fit.FuelCapacity, order.Fit.Hull.FuelPerJump);
            order.DepotVisit = n.System;
            order.Revision++;
            fuel = order.Fit.FuelCapacity - order.Fuel;
            if (fuel <= 1e-9) return;
        }
        var price = FuelPriceAt(n.System);
        // Cheap-system fuel routing: an owned, no-escort ship buys for the
        // whole route instead of jump by jump - full at a cheap system, or
        // just what the cheap stop ahead needs.
        if (ViewOf(order).EfficientRouting >= 2
            && order.Order.Kind is not (Fleet.FleetOrderKind.Escort or Fleet.FleetOrderKind.Convoy))
        {
            // The route runs to whichever end of the order the ship is not at. Standing at that
            // end gives a null route and a full tank.
            var home = n.System == order.Order.HomeSystem ? order.Order.TargetSystem : order.Order.HomeSystem;
            var route = home == n.System ? null : Fleet.RoutePlanner.Plan(_galaxy,
                ViewOf(order), order.Order.Risk, n.System, home, tick);
            fuel = FuelToBuy(FuelPriceAt, route,
                s => JumpFuel.SellsFuelIn(Sys(s), b => _marketAt(s, b) != null,
                    b => FortDepotAt?.Invoke(s, b) ?? false),
                order.Fuel, order.Fit.FuelCapacity,
                order.Fit.Hull.FuelPerJump * FuelFactor(order), price);
            if (fuel <= 1e-9) return;
        }
        var cost = JumpFuel.Cost(fuel, price);
        var budget = BudgetOf(order);
        // Afford as much as the fleet's account allows rather than none at
        // all, so a tight budget buys the fuel to reach the jump gate
        // instead of stalling at the market forever; whole jumps' worth,
        // and no more than one tank.
        if (budget.Spent + cost > budget.Order.Budget)
        {
            // With budget 1000, spent 700, price 10 and 4 per jump: 30 units is 7 whole jumps, so
            // 28.
            var room = Math.Floor((double)(budget.Order.Budget - budget.Spent) / price / order.Fit.Hull.FuelPerJump)
                       * order.Fit.Hull.FuelPerJump;
            if (room <= 1e-9)
            {
                // Mention it once: Waiting returns to None when a top-up
                // finally succeeds.
                if (order.Fuel + 1e-9 < order.Fit.Hull.FuelPerJump && order.Waiting != Fleet.WaitReason.NoBudget)
                {
                    Notice(n, tick, Fleet.WaitReason.NoBudget);
                    order.Waiting = Fleet.WaitReason.NoBudget;
                }
                return;
            }
            fuel = Math.Min(fuel, room);
            cost = JumpFuel.Cost(fuel, price);
        }
        // If the port refuses, nothing is bought or charged.
        if (Port != null && !Port.BuyFuel(order, n.System, n.Body, fuel, cost))
            return;
        order.Fuel += fuel;
        budget.Spent += cost;
        // The budget may be a separate account, and that account gets its own revision bump.
        if (!ReferenceEquals(budget, order)) budget.Revision++;
        if (order.Waiting is Fleet.WaitReason.NoFuel or Fleet.WaitReason.NoBudget)
            order.Waiting = Fleet.WaitReason.None;
        order.Revision++;
    }

    public long GateTransits { get; private set; }
    public long GateTolls { get; private set; }

    /// <summary>Every transit gate in the galaxy, by id.</summary>
    public System.Collections.Generic.IReadOnlyCollection<TrafficGate> GateEnds => _gateById.Values;

    /// <summary>Installs the transit network: every gate keyed by id, and
    /// per system the gates whose far end is known, ordered by id.</summary>
    public void UseGates(System.Collections.Generic.IEnumerable<TrafficGate> gates)
    {
        _gatesIn.Clear();
        _gateById.Clear();
        // A later gate with the same id replaces an earlier one.
        foreach (var g in gates)
            _gateById[g.GateId] = g;
        // Only gates whose link is known are listed. Sorting by id makes GateToward try the lowest
        // id first.
        foreach (var by in _gateById.Values.Where(g => _gateById.ContainsKey(g.LinkGateId)).GroupBy(g => g.System))
            _gatesIn[by.Key] = by.OrderBy(g => g.GateId).ToArray();
    }

    /// <summary>Whether a gate end is open. A transit needs both ends open,
    /// so the gate is open only if both are. Unset, every gate is
    /// open.</summary>
    public System.Func<uint, bool> GateOpen { get; set; }

    /// <summary>
    /// Both ends must pass the predicate.
    /// </summary>
    private bool Open(TrafficGate g) =>
        GateOpen is not { } open || (open(g.GateId) && open(g.LinkGateId));

    /// <summary>The way through this system toward the next one, if one of
    /// this system's gates forwards to it and is open.</summary>
    private TrafficGate? GateToward(uint system, uint next)
    {
        if (!_gatesIn.TryGetValue(system, out var gates)) return null;
        foreach (var g in gates)
            if (g.LinkSystem == next && Open(g)) return g;
        return null;
    }

    /// <summary>The civilian traffic that transits one gate to the next
    /// and nothing else: plain traders on their way through, not owned,
    /// chartered, escorting, resident or pirate ships.</summary>
    private static bool GateTrader(Npc n) =>
        n.Role == NpcRole.Trader && n.Work == null && n.Agent == null && n.PeopleAgent < 0 && n.Celebrity == 0
        && n.Charter == 0 && !n.Resident && n.Escorting == 0 && n.CampId == 0 && !n.Turncoat && n.Faction != "pirate";

    /// <summary>Sets off for a gate's lane slot to transit to the next
    /// system's end. A transit carries no body id.</summary>
    private void GateTo(Npc n, long tick, Vec2 at, TrafficGate g)
    {
        n.NextSystem = g.LinkSystem;
        // ViaGate holds the far end's id, which GateArrival reads back.
        n.ViaGate = g.LinkGateId;
        Cruise(n, tick, at, CruiseGoal.Jump, LaneSlot(n, g.At), 0);
    }

    /// <summary>Completing a gate transit: read which gate the ship just
    /// used (set by <see cref="GateTo"/>), count the transit and the exit
    /// end's toll, and land the ship in a lane slot beyond that end's
    /// mouth.</summary>
    private Vec2 GateArrival(Npc n, StarSystem from)
    {
        var arrived = n.ViaGate;
        // Cleared so that a later jump not made through a gate is not counted as a transit.
        n.ViaGate = 0;
        if (!_gateById.TryGetValue(arrived, out var entered))
            return LaneSlot(n, Sys(n.System).ArrivalPoint(from)); // not via a gate: the system's own arrival point
        GateTransits++;
        // The toll added is that of the gate the arrival end links to.
        if (_gateById.TryGetValue(entered.LinkGateId, out var exit)) GateTolls += exit.Toll;
        // Outward from the sun past the mouth; a mouth at the sun has no
        // direction of its own, so it uses a fixed one.
        var along = entered.At.Length > 1 ? entered.At * (1 / entered.At.Length) : new Vec2(0, 1);
        return LaneSlot(n, entered.At + along * GateExit);
    }
}
