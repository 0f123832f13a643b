using So.Sim.Fitting;
using So.Sim.Fleet;
using So.Sim.Mining;
using So.Sim.World;

namespace So.Sim.Traffic;

/// <summary>The owned fleet's housekeeping: a worker's dock stop, its belt and lode, its group's shared budget
/// and common departure, the wrecks left to salvage, and a convoy's leader and guards.</summary>
public sealed partial class TrafficSim
{
    /// <summary>Ticks a group waits at the jump point for stragglers before it goes without them.</summary>
    public const long GroupWaitTicks = 1800;

    /// <summary>A worker pulled into port: ore and cargo unloaded where the order takes them, goods loaded at the
    /// pickup, tanks topped up and damage repaired; it launches again once its launch ticks have passed.</summary>
    private void WorkerDocked(Npc n, long tick)
    {
        Worker w = n.Work;
        FleetOrder o = w.Order;
        // With no port or away from a body (Body 0) nothing is unloaded or loaded, but the ship is
        // still refuelled, repaired and given its launch time below.
        if (Port is not null && n.Body != 0)
        {
            bool home = n.System == o.HomeSystem && n.Body == o.HomeBody;
            bool colony = o.ToColony && n.System == o.DestSystem && n.Body == o.DestBody;
            // Ore is unloaded only at the order's home body or, for a colony order, at its
            // destination; amounts up to 1e-9 count as empty throughout.
            if ((home || colony) && n.Ore.Total > 1e-9)
            {
                OreHold left = n.Ore;
                for (var t = OreType.Iron; t < OreType.Count; t++)
                {
                    // Ore with no commodity in the catalog is skipped and stays in the hold.
                    if (left[t] <= 1e-9 || _catalog.ForOre(t) is not { } commodity) continue;
                    double moved = colony
                        ? Port.ToColony(w, n.System, n.Body, commodity.Id, left[t])
                        : Port.Unload(w, n.System, n.Body, commodity.Id, left[t]);
                    // Clamped so a port that reports more than it was offered can never drive the
                    // hold negative.
                    left = left.Add(t, -Math.Min(moved, left[t]));
                    w.Delivered += moved;
                }
                // Leftover dust is dropped so an almost empty hold reads as empty.
                n.Ore = left.Total > 1e-9 ? left : default;
            }
            // Cargo comes off only at the trip's destination body.
            if (n.CargoTonnes > 1e-9 && n.Cargo is { } cargo && DestOf(w) is { } dest
                && dest.System == n.System && dest.Body == n.Body)
            {
                double moved = o.ToColony || o.AnyWorld
                    ? Port.ToColony(w, n.System, n.Body, cargo, n.CargoTonnes)
                    : Port.Unload(w, n.System, n.Body, cargo, n.CargoTonnes);
                n.CargoTonnes = Math.Max(0, n.CargoTonnes - moved);
                w.Delivered += moved;
                // Once the cargo is all off, the trip's destination is cleared as well, so the
                // next trip starts without one.
                if (n.CargoTonnes <= 1e-9) { n.Cargo = null; n.CargoTonnes = 0; n.CargoPaid = 0; w.TripDest = null; }
            }
            else if (n.CargoTonnes <= 1e-9 && o.Kind is FleetOrderKind.Haul or FleetOrderKind.Supply
                && n.System == o.TargetSystem && n.Body == o.TargetBody && o.Item.Length > 0)
            {
                // Room is usable cargo less what the ship already carries; never below zero.
                double room = Math.Max(0, w.UsableCargo - n.Tonnage);
                // A positive order total caps the load at what is still owed: 100 tonnes ordered
                // with 70 delivered allows at most 30.
                if (o.Tonnes > 0) room = Math.Min(room, Math.Max(0, o.Tonnes - w.Delivered));
                double loaded = room > 1e-9 ? Port.Load(w, n.System, n.Body, o.Item, room) : 0;
                if (loaded > 1e-9) { n.Cargo = o.Item; n.CargoTonnes = loaded; }
            }
        }
        TopUpFuel(n, tick);
        if (n.HullShare < 1 || w.ShieldShare < 1 || w.ArmourShare < 1) Repair(n);
        // A parked ship gets End = long.MaxValue so time alone never launches it; Math.Max keeps a
        // zero launch time to one tick.
        n.End = w.Waiting == WaitReason.LongAbsence ? long.MaxValue : tick + Math.Max(1, w.LaunchTicks);
        w.Revision++;
    }

    /// <summary>Whether a docked worker may launch: its launch ticks are up and it is not parked.</summary>
    private bool WorkerLaunchReady(Npc n, long tick) =>
        n.Work.Waiting != WaitReason.LongAbsence && tick - n.Start >= Math.Max(1, n.Work.LaunchTicks);

    /// <summary>The group an order flies with; 0 for none.</summary>
    private static uint GroupKey(Worker w) => w.Order.Group;

    /// <summary>An owner's ships in a group, in id order.</summary>
    private IReadOnlyList<Npc> GroupOf(uint key, Guid owner) =>
        key != 0 && _groups.TryGetValue((owner, key), out List<Npc> list) ? list : [];

    /// <summary>The worker whose order budget a spend books against: the first of its group, else its own.</summary>
    private Worker BudgetOf(Worker w)
    {
        // The group's list is in id order, so every member books against the same first worker.
        foreach (Npc m in GroupOf(GroupKey(w), w.Owner))
            if (m.Work is { } first && first.Order.Group == w.Order.Group) return first;
        return w;
    }

    /// <summary>Whether every member of the ship's group in this system, bound the same way, has reached the jump
    /// point; a group waits no longer than <see cref="GroupWaitTicks"/>.</summary>
    private bool GroupReady(Npc n, long tick)
    {
        Worker w = n.Work;
        uint key = GroupKey(w);
        // A ship with no group never waits.
        if (key == 0) return true;
        // -1 means not waiting; the first check starts the clock.
        if (w.GroupWaitSince < 0) w.GroupWaitSince = tick;
        // After 1800 ticks the ship leaves without stragglers and the clock is cleared.
        if (tick - w.GroupWaitSince >= GroupWaitTicks) { w.GroupWaitSince = -1; return true; }
        foreach (Npc m in GroupOf(key, w.Owner))
        {
            // Only live members in this system count; the ship itself is skipped.
            if (ReferenceEquals(m, n) || m.System != n.System || m.Activity == NpcActivity.Dead) continue;
            if (m.NextSystem != n.NextSystem) continue;
            // A member counts as arrived only while holding or charging with its own wait clock
            // running.
            bool waiting = m.Activity is NpcActivity.Hold or NpcActivity.Charge && m.Work.GroupWaitSince >= 0;
            if (!waiting) return false;
        }
        // Cleared so the next departure starts a fresh wait.
        w.GroupWaitSince = -1;
        return true;
    }

    /// <summary>The group charges together: as long as its slowest member's charge.</summary>
    private long GroupChargeOf(Npc n)
    {
        // Taking the maximum means the whole group's charge ends on the same tick.
        long charge = ChargeOf(n);
        foreach (Npc m in GroupOf(GroupKey(n.Work), n.Work.Owner))
            if (m.System == n.System && m.NextSystem == n.NextSystem && m.Activity != NpcActivity.Dead)
                charge = Math.Max(charge, ChargeOf(m));
        return charge;
    }

    /// <summary>The members holding for the group charge with the ship that set off.</summary>
    private void ChargeWaitingMembers(Npc n, long tick)
    {
        // Members take the leader's remaining charge, so all depart together; Math.Max keeps it at
        // least one tick.
        long charge = n.End - tick;
        foreach (Npc m in GroupOf(GroupKey(n.Work), n.Work.Owner))
        {
            if (ReferenceEquals(m, n) || m.System != n.System || m.NextSystem != n.NextSystem
                || m.Activity != NpcActivity.Hold || m.Work.GroupWaitSince < 0) continue;
            // Clearing the clock first keeps a member from being charged twice.
            m.Work.GroupWaitSince = -1;
            Hold(m, tick, m.PositionAt(tick), NpcActivity.Charge, Math.Max(1, charge));
        }
        n.Work.GroupWaitSince = -1;
    }

    /// <summary>Ticks a ship's jump charge takes: the traffic override, else its hull's.</summary>
    private long ChargeOf(Npc n)
    {
        // The worker's fitted hull wins over the model's catalog hull.
        HullDef? hull = n.Work?.Fit.Hull ?? HullCatalog.ForModel(n.Hull);
        // With no hull known, the configured charge is used, else one tick.
        return hull is null ? Config.ChargeTicks ?? 1 : JumpCharge.Ticks(hull, 0, overrideTicks: Config.ChargeTicks);
    }

    /// <summary>Ticks a mining stop lasts: an owned miner until its hold is full at its lasers' rate, plus the
    /// approach; an ambient miner the traffic's stop.</summary>
    private long MineTicks(Npc n)
    {
        // Ambient miners and those with no mining rate take the configured stop, which also avoids
        // dividing by zero.
        if (n.Work is not { } w || w.MiningRate <= 0) return Config.MineTicks;
        // Free room over the rate, plus approach: 60 free tonnes at 2 tonnes per second is 30
        // seconds plus the overhead.
        double seconds = Math.Max(0, w.UsableCargo - n.Tonnage) / w.MiningRate + MineOverheadSeconds;
        return Math.Max(1, (long)Math.Ceiling(seconds * SimConstants.SimulationTickHz));
    }

    /// <summary>The belt a worker works in a system (its current one by default): the trip's own pick, else the
    /// order's; null where there is no such belt.</summary>
    private AsteroidFieldSpec? BeltOf(Npc n, uint? system = null)
    {
        var belts = Sys(system ?? n.System).Belts;
        // A negative TripBelt means the trip has no pick; a ship with no worker takes belt 0.
        int i = n.Work is { } w ? (w.TripBelt >= 0 ? w.TripBelt : w.Order.Belt) : 0;
        return i >= 0 && i < belts.Count ? belts[i] : null;
    }

    /// <summary>Tonnes of a belt's ore into a hold, shared out by the belt's mix.</summary>
    private static OreHold AddByMix(OreHold hold, AsteroidFieldSpec belt, double tonnes)
    {
        if (tonnes <= 0) return hold;
        // Shares are normalised by the mix total: a mix of 3 and 1 splits 8 tonnes into 6 and 2.
        double total = belt.Mix.Sum();
        // A mix summing to zero adds nothing and the tonnes are dropped.
        if (total <= 0) return hold;
        for (int i = 0; i < belt.Mix.Length; i++)
            if (belt.Mix[i] > 0) hold = hold.Add((OreType)i, tonnes * belt.Mix[i] / total);
        return hold;
    }

    /// <summary>The lode a worker mines on this trip: the trip's pick, else the order's.</summary>
    private LodeSite? LodeSiteFor(Worker w, uint system, int tripLode) =>
        Port?.LodeSiteOf(w, system, tripLode > 0 ? tripLode : w.Order.Lode);

    /// <summary>The order's lode while it has ore left, else its second; null when both are worked dry.</summary>
    private LodeSite? CurrentLode(Npc n)
    {
        Worker w = n.Work;
        FleetOrder o = w.Order;
        // The trip's lode is tried first, then the order's second; numbers of 0 or below mean
        // none.
        foreach (int number in new[] { w.TripLode > 0 ? w.TripLode : o.Lode, o.Lode2 })
        {
            if (number <= 0 || LodeSiteFor(w, o.TargetSystem, number) is not { } site) continue;
            // A lode with nothing left is passed over for the next.
            if (Port is not null && Port.LodeLeft(w, o.TargetSystem, site.Field) == 0) continue;
            // The chosen lode is kept on the trip so later calls return it first.
            w.TripLode = number;
            return site;
        }
        return null;
    }

    /// <summary>Whether the hold carries ice a colony can use.</summary>
    private static bool HasColonyIce(Npc n)
    {
        for (var t = OreType.Iron; t < OreType.Count; t++)
            if (n.Ore[t] > 1e-9 && Ores.IsIce(t)) return true;
        return false;
    }

    /// <summary>Where a haul's goods go: the trip's chosen world, else the order's destination.</summary>
    private static HomePlace? DestOf(Worker w) =>
        w.TripDest ?? (w.Order.DestSystem != 0 ? new HomePlace(w.Order.DestSystem, w.Order.DestBody) : null);

    /// <summary>Wreckage a fallen hull leaves in a system, salvageable until it comes apart.</summary>
    private void AddWreckage(uint system, double tonnes, long tick)
    {
        // Decay is settled up to now before adding; the clock restarts, so the combined pile lasts
        // a full life from this tick.
        double have = DebrisLeft(system, tick);
        _debris[system] = (have + tonnes, tick);
    }

    /// <summary>Takes up to the tonnes wanted from a system's wreckage; returns what was taken.</summary>
    private double TakeDebris(uint system, double want, long tick)
    {
        double have = DebrisLeft(system, tick);
        double got = Math.Min(Math.Max(0, want), have);
        // A remainder of dust removes the entry altogether.
        if (have - got <= 1e-9) _debris.Remove(system);
        else _debris[system] = (have - got, tick);
        return got;
    }

    // What is left of a system's wreckage now: it comes apart evenly over its life.
    private double DebrisLeft(uint system, long tick)
    {
        if (!_debris.TryGetValue(system, out var d)) return 0;
        // Linear decay: 100 tonnes with a life of 1000 ticks leaves 75 after 250 ticks.
        double left = d.Item1 * (1 - (tick - d.Item2) / (double)FleetRules.DebrisLifeTicks);
        // Past its life the result would go negative, so it is floored at zero.
        return Math.Max(0, left);
    }

    /// <summary>The freighter a convoy guard keeps with: the first of its group that is no guard itself.</summary>
    private EscortLeader? ConvoyLeader(Worker w)
    {
        foreach (Npc m in GroupOf(GroupKey(w), w.Owner))
        {
            // Guards and ships with no work are skipped; the first other member leads.
            if (m.Work is not { } lw || lw.Order.Kind == FleetOrderKind.Convoy) continue;
            return new EscortLeader
            {
                System = m.System,
                Ship = m.Id,
                DockedBody = m.Activity == NpcActivity.Docked ? m.Body : 0,
                Target = m.DestSystem == Npc.NoSystem ? 0 : m.DestSystem,
                ChargingTo = m.Activity == NpcActivity.Charge ? m.NextSystem : null,
                DepartTick = m.Activity == NpcActivity.Charge ? m.End : 0,
                Destroyed = m.Activity == NpcActivity.Dead,
            };
        }
        return null;
    }

    /// <summary>A convoy guard plans like an escort on its convoy's freighter; with none left it goes home.</summary>
    private void PlanConvoy(Npc n, long tick, Vec2 at)
    {
        // With no freighter to follow, the guard drops its situation and heads home.
        if (ConvoyLeader(n.Work) is null)
        {
            n.Work.Situation = null;
            GoHome(n, tick, at);
            return;
        }
        PlanEscort(n, tick, at);
    }

    /// <summary>The guard that takes a fight for a worker: a live convoy guard of its group in the same system,
    /// not already fighting nor mid-jump; null when none is.</summary>
    private Npc? GuardFor(Npc n, long tick)
    {
        if (n.Work is not { } w) return null;
        foreach (Npc m in GroupOf(GroupKey(w), w.Owner))
            if (!ReferenceEquals(m, n) && m.Work is { Fight: null } g && g.Order.Kind == FleetOrderKind.Convoy
                && m.System == n.System && m.Activity != NpcActivity.Dead
                && !(m.Activity == NpcActivity.Charge && m.End > tick) && !_fighting.Contains(m.Id))
                return m;
        return null;
    }

    /// <summary>A freighter that finished a leg calls its convoy guards to plan again.</summary>
    private void NotifyGuards(Npc n, long tick)
    {
        if (n.Work is not { } w || w.Order.Kind == FleetOrderKind.Convoy) return;
        // A copy is walked, so replanning cannot disturb the loop even if it changes the group's
        // list.
        foreach (Npc m in GroupOf(GroupKey(w), w.Owner).ToList())
            if (!ReferenceEquals(m, n) && m.Work is { Fight: null } g && g.Order.Kind == FleetOrderKind.Convoy
                && m.Activity is NpcActivity.Hold && !m.Real)
                Replan(m, tick, m.PositionAt(tick));
    }

    /// <summary>A scout at a target: the system goes on its owner's record and the scout moves to the next.</summary>
    private void Survey(Npc n, long tick)
    {
        Worker w = n.Work;
        FleetEvent(new FleetEvent(tick, FleetEventKind.Survey, w.Owner, w.FleetId, n.System, n.Body));
        ViewOf(w).Known.Add(n.System);
        w.ScoutIndex++;
    }

    /// <summary>Radius past a body's surface a guard holds at.</summary>
    public const double GuardStandOff = 1500;

    /// <summary>Where a guard order holds at a tick: beside its post's body; where it stands when the post names
    /// no body; off the star when the body is not there.</summary>
    private Vec2 GuardPoint(FleetOrder o, Vec2 at, long tick)
    {
        var (system, bodyId) = o.GuardPost(tick);
        var sys = Sys(system);
        if (bodyId == 0) return at;
        // A body missing from the system gives a point on the y axis, 2000 past the star's
        // keep-out.
        if (sys.BodyPositionAt(bodyId, OrbitNow) is not { } centre) return new Vec2(0, sys.StarKeepOut + 2000);
        // Seeded by system, body and patrol leg, so every call within one leg gives the same
        // point.
        var rng = new SplitMix(SplitMix.Mix(system, bodyId, (ulong)o.PatrolLeg(tick)));
        int a = rng.NextAngle();
        // 1500 to 2000 units from the body's centre, at a random angle.
        double r = GuardStandOff + 500 * rng.NextDouble();
        return centre + new Vec2(FixedAngle.Cos(a) * r, FixedAngle.Sin(a) * r);
    }
}
