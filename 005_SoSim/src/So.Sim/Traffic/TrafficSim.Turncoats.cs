using So.Sim.Combat;
using So.Sim.Fleet;
using So.Sim.Logistics;
using So.Sim.Skills;
using So.Sim.Social;
using So.Sim.Strategy;
using So.Sim.World;

namespace So.Sim.Traffic;

public sealed partial class TrafficSim
{
    // Where a wreck is left to drift: out past the rim of one of the system's
    // belts most of the time, else at the arrival point from a neighbouring
    // system, else where it fell.
    Vec2 WreckSite(Npc n, long tick, Vec2 at)
    {
        var s = Sys(n.System);
        var rng = Rng(n, tick, 0x5356);
        var joins = _galaxy.JumpNeighbours(n.System);
        StarSystem dest;
        if (s.Belts.Count > 0 && (joins.Count == 0 || rng.NextDouble() < 0.6))
        {
            var b = s.Belts[(int)(rng.Next() % (ulong)s.Belts.Count)];
            var ang = rng.NextAngle();
            return b.Centre + new Vec2(FixedAngle.Cos(ang), FixedAngle.Sin(ang))
                * (Math.Max(b.RadiusAlong, b.RadiusAcross) + GateExit);
        }
        if (joins.Count == 0 || (dest = _galaxy.Find(joins[(int)(rng.Next() % (ulong)joins.Count)])) is null)
            return at;
        return s.ArrivalPoint(dest);
    }

    /// Tonnes left in a belt right now: its full stock less what has been
    /// taken up to the last record, regrowing by one rock's worth every
    /// respawn period since.
    public double BeltLeft(uint system, int belt, long tick)
    {
        var s = Sys(system);
        if (belt < 0 || belt >= s.Belts.Count) return 0;
        var f = s.Belts[belt];
        var mid = (f.MinTonnes + f.MaxTonnes) / 2;
        var full = f.Count * mid;
        if (!_beltTaken.TryGetValue((system, belt), out var take)) return full;
        var regrown = mid * (tick - take.Tick) / Math.Max(1, f.RespawnSeconds * SimConstants.SimulationTickHz);
        return Math.Clamp(full - Math.Max(0, take.Taken - regrown), 0, full);
    }

    // Takes from the trip's own belt when one was picked, else the order's.
    double TakeFromBelt(Npc n, double want, long tick)
    {
        var at = n.Work.Order;
        return RecordMined(n.System, n.Work.TripBelt >= 0 ? n.Work.TripBelt : at.Belt, want, tick);
    }

    public double RecordMined(uint system, int belt, double tonnes, long tick)
    {
        var left = BeltLeft(system, belt, tick);
        var got = Math.Min(Math.Max(0, tonnes), left);
        if (belt < 0 || belt >= Sys(system).Belts.Count) return 0;
        var f = Sys(system).Belts[belt];
        _beltTaken[(system, belt)] = (f.Count * (f.MinTonnes + f.MaxTonnes) / 2 - left + got, tick);
        return got;
    }

    /// A carrier's reroll: -1 while the order's own belt still has room for
    /// a half-hold, else another of the system's belts that has, or -2 when
    /// all are dry.
    int TripBeltFor(Npc n, long tick)
    {
        var at = n.Work.Order;
        var need = Math.Max(1, n.Work.UsableCargo - n.Tonnage) * 0.5;
        if (BeltLeft(at.TargetSystem, at.Belt, tick) >= need) return -1;
        var belts = Sys(at.TargetSystem).Belts;
        for (var b = 0; b < belts.Count; b++)
            if (b != at.Belt && BeltLeft(at.TargetSystem, b, tick) >= need) return b;
        return -2;
    }

    /// Put every working hull of an owner on a long absence; escorts are left
    /// alone, and an idle hull out in space docks.
    public int ParkOwner(Guid owner, long tick)
    {
        var parked = 0;
        foreach (var n in OwnedOf(owner).ToList())
        {
            var w = n.Work;
            if (w.Owner != owner || w.Order.Kind == FleetOrderKind.Escort
                || w.Waiting == WaitReason.LongAbsence) continue;
            if (w.Order.Kind == FleetOrderKind.Stay && w.Waiting == WaitReason.None) continue;
            if (w.Waiting == WaitReason.None) Notice(n, tick, WaitReason.LongAbsence);
            w.Waiting = WaitReason.LongAbsence;
            w.Revision++;
            parked++;
            if (n.Activity == NpcActivity.Hold && !n.Real) WorkerDocked(n, tick);
        }
        return parked;
    }

    /// Release of a long absence - and only that: a hull waiting on a price
    /// or on a starved account keeps its reason, and asks again when asked.
    public int ResumeOwner(Guid owner, long tick)
    {
        var resumed = 0;
        foreach (var n in OwnedOf(owner).ToList())
        {
            var w = n.Work;
            if (w.Owner != owner || w.Waiting != WaitReason.LongAbsence) continue;
            w.Waiting = WaitReason.None;
            w.Revision++;
            resumed++;
            Replan(n, tick, n.PositionAt(tick));
        }
        return resumed;
    }

    /// <summary>
    /// Embark on a departing leader: an escort hull drops into a jump hold
    /// until the leader departs, bound for the leader's destination.
    /// </summary>
    public bool Embark(Npc n, uint destination, long tick, long departTick)
    {
        var w = n.Work;
        if (w?.Order is not { Kind: FleetOrderKind.Escort }
            || w.Phase == WorkerPhase.Lost || n.Activity == NpcActivity.Dead || w.Fight is not null)
            return false;
        w.Riding = true;
        w.Phase = WorkerPhase.Outbound;
        if (w.Waiting is WaitReason.NoRoute or WaitReason.NoBudget or WaitReason.NoFuel)
            w.Waiting = WaitReason.None; // the leader has a destination and credit to plan from

        w.Trail.Clear(); // the watch changed; nothing older still describes his heading
        n.NextSystem = destination;
        n.DestSystem = destination;
        var where = n.PositionAt(tick);
        Hold(n, tick, where, NpcActivity.Charge, Math.Max(1, departTick - tick));
        w.Situation = EscortSituation.Of(LeaderFor(w), w) with { Charging = destination };
        w.Revision++;
        return true;
    }

    /// <summary>The leader has landed; the next order decides whether the hull
    /// disembarks there and what it does.</summary>
    public void Disembark(Npc n, long tick)
    {
        var w = n.Work;
        if (w is null || !w.Riding) return;
        w.Riding = false;
        n.NextSystem = 0;
        n.DestSystem = uint.MaxValue;
        w.Situation = null;
        w.Revision++;
        Hold(n, tick, n.PositionAt(tick), NpcActivity.Docked, 1);
    }

    // A repair stop at the yard's quote, booked against the order's budget
    // and paid through the port when there is one; nothing is spent if it
    // cannot be afforded. Hull, armour and shields return to full.
    bool Repair(Npc n)
    {
        var w = n.Work;
        var stats = DefenseStats.Starter;
        var now = new Defenses(stats.ShieldMax * w.ShieldShare, stats.ArmourMax * w.ArmourShare,
            stats.HullMax * n.HullShare, 0);
        var cost = RepairPricing.Cost(SkillCatalog.Default.HullTier(w.Fit.Hull.Id), now, stats);
        var order = BudgetOf(w);
        if (order.Spent + cost > order.Order.Budget) return false;
        if (Port is not null && cost > 0 && !Port.PayRepair(w, n.System, n.Body, cost))
            return false;
        order.Spent += cost;
        n.HullShare = 1;
        w.ShieldShare = w.ArmourShare = 1;
        w.Revision++;
        return true;
    }

    public static uint TurncoatId(int index) => (uint)(0x20004000 + index);

    public Npc? TurncoatOf(Turncoats.Row row) => NpcById(TurncoatId(row.Index));

    /// <summary>Bring a turncoat to where its row stops now: created on first
    /// call, reborn after a fall once the wait has passed.</summary>
    public Npc? WakeTurncoat(Turncoats.Row row, long tick)
    {
        var at = row.StopAt(tick);
        var n = TurncoatOf(row);
        if (n is null)
        {
            var hull = Muster.PickHull(row.People, row.Role, DangerAt(at), SplitMix.Mix(row.Seed, 0x48554C4C, 0));
            if (hull.Length == 0) return null;
            n = new Npc
            {
                Id = TurncoatId(row.Index),
                Role = row.Role,
                Faction = row.Serves,
                Home = at,
                System = at,
                Resident = true,
                Hull = hull,
                Turncoat = true,
                EnemyOf = row.EnemyOf,
                Clue = row.Clue,
                Grade = row.Grade,
                Worn = row.Worn,
                NamePeople = row.NamePeople,
            };
            Insert(n);
            Reborn(n, tick, true);
            return n;
        }
        if (n.Real || n.Activity != NpcActivity.Dead) return n;
        if (n.FellAt != 0 && tick - n.FellAt < 2_592_000) return null;
        var fell = n.FellAt != 0;
        n.FellAt = 0;
        n.Home = n.System = at;
        Reborn(n, tick, !fell);
        return n;
    }

    /// <summary>Send turncoats dormant when they are off their stop or no one
    /// watches their system.</summary>
    public void SleepTurncoats(IReadOnlyList<Turncoats.Row> rows, long tick, Func<uint, bool> watched)
    {
        foreach (var row in rows)
        {
            var n = TurncoatOf(row);
            if (n is null || n.Real || n.Activity == NpcActivity.Dead) continue;
            if (n.System != row.StopAt(tick) || !watched(n.System))
                Dormant(n, tick);
        }
    }

    public static readonly Guid NpcAccount = Guid.Parse("00000000-0000-0000-0000-00000000c0de");

    // How many agents of each kind are kept in play.
    public static readonly (AgentKind Kind, int Count)[] AgentPopulation =
    {
        (AgentKind.Pirate, 8),
        (AgentKind.Trader, 8),
        (AgentKind.Courier, 8),
        (AgentKind.Miner, 8),
        (AgentKind.Patrol, 6),
        (AgentKind.Hauler, 8),
        (AgentKind.Pilgrim, 6),
        (AgentKind.Smuggler, 6),
    };

    public static readonly PeopleAgentKind[] PeopleAgents =
    {
        new("ai", AgentKind.Courier, 4, "Stray ", "ai", new[] { "courier", "scout" }, "ring", "core"),
        new("ai", AgentKind.Pilgrim, 4, "Petition carrier ", "alien", new[] { "light_hauler" }, "far_core", "capital"),
        new("organic", AgentKind.Pirate, 4, "Glint hunter ", "pirate", new[] { "light_fighter", "scout", "gunship" }, "near_ring", ""),
        new("organic", AgentKind.Pilgrim, 4, "Amberlight pilgrim ", "organic", new[] { "courier", "medium_freighter" }, "core", "capital"),
    };

    void SpawnCivilian(NpcRole role, string faction, uint body, ref SpawnBudget pool, ref SpawnSite site)
    {
        if (_npcs.Count >= pool.budget) return;
        var n = new Npc{Id = pool.next++, Role = role, Faction = faction, Home = site.sys.Id, HomeBody = body, System = site.sys.Id};
        _npcs.Add(n);
        Register(n); // civilian subsystem : on the job from arrival
        Reborn(n, pool.tick, true);
    }

    /// <summary>How one charter ended: delivered or not, by which hull,
    /// in which system and when.</summary>
    public readonly record struct CharterOutcome(uint Tag, bool Delivered, uint Npc, uint System, long Tick);

    // One people's agents: their kind and number, the title they go by,
    // the flag and hull classes they fly, where they live and where they go.
    public sealed record PeopleAgentKind(string Origin, AgentKind Kind, int Count,
        string Title, string Faction, string[] Classes, string Home, string Errand)
    {
        /// <summary>Hull ids of the given classes: a pirate power's families
        /// for pirates, else the origin's own.</summary>
        public IReadOnlyList<string> Hulls => Muster.ForClasses(Faction == "pirate"
            ? Muster.PirateFamilies(Social.PiratePowers.OfOrigin(Origin)
                ?? Social.PiratePowers.Tithers)
            : new[] { Origin }, Classes, true);
    }

    // A resident hull: its role, flag and hull, with the book it trades from
    // and its home body.
    public readonly record struct ResidentSpec(NpcRole Role,
        string Faction, string Hull, string? Book = null, uint HomeBody = 0);

    public readonly partial record struct GarrisonSpec
    {
        public GarrisonSpec(uint Body, int Unit, string Faction, string Hull, bool Roam = false, bool Police = false)
        {
            this.Body = Body;
            this.Unit = Unit;
            this.Faction = Faction;
            this.Hull = Hull;
            this.Roam = Roam;
            this.Police = Police;
        }

        public uint Body { get; init; }
    }
}
