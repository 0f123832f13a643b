using So.Sim.Economy;
using So.Sim.Strategy;
using So.Sim.World;
using SysMath = System.Math;

namespace So.Sim.Traffic;

/// <summary>
/// The living galaxy: non-player ships flying routes between markets and docking at them.
/// </summary>
public sealed partial class TrafficSim
{
    /// <summary>
    /// Offers is a read-only view over the same list the sim writes to, not a copy.
    /// </summary>
    public IReadOnlyList<NpcOffer> Offers => _offers;
    public long OffersPosted { get; private set; }

    /// <summary>A GM-chosen story load pinned at one captain record, with its escorts flying
    /// alongside. Idempotent: a load that is already alive is returned as it is.</summary>
    public Npc SpawnCelebrity(int celebrity, string name, string hull, string escortHull, int escorts, uint system, long tick, string faction = null, string book = null)
    {
        if (Yacht(celebrity) is { } alive) return alive; // editorial and idempotent: sync never re-rolls
        uint body = MainBody(system);
        string faction0 = faction ?? _galaxy.RegionOf(system)?.Origin ?? "sol";
        bool resident0 = _galaxy.IsFrontier(system);
        // The load takes the id from YachtId; its escorts take the next ids, c.Id + 1 upward.
        Npc c = new() { Id = YachtId(celebrity), Role = NpcRole.Hauler, Faction = faction0,
            Home = system, HomeBody = body, System = system, Celebrity = celebrity, Name = name, Hull = hull,
            Resident = resident0, Book = book };
        Insert(c);
        Reborn(c, tick, first: true);
        SetDestination(c, c.System, c.HomeBody);
        // Capped at 15, so escort ids stay within c.Id + 15. A zero or negative count spawns no
        // escorts.
        for (int i = 1; i <= SysMath.Min(escorts, 15); i++)
        {
            Npc e = new() { Id = c.Id + (uint)i, Role = NpcRole.Patrol, Faction = faction0,
                Home = system, HomeBody = MainBody(system), System = system, Celebrity = celebrity,
                Escorting = c.Id, Name = $"{name} escort {i}", Hull = escortHull, Resident = resident0, Book = book };
            Insert(e);
            Reborn(e, tick, first: true);
        }
        return c;
    }

    /// <summary>A set-piece load held at one body of a system, with its surround of escorts.
    /// Idempotent, like the yacht.</summary>
    public Npc SpawnSetPiece(int celebrity, string name, string hull, string escortHull, int escorts, uint system, uint body, long tick)
    {
        if (Yacht(celebrity) is { } alive) return alive;
        string faction0 = _galaxy.RegionOf(system)?.Origin ?? "sol";
        Npc c = new() { Id = YachtId(celebrity), Role = NpcRole.Hauler, Faction = faction0,
            Home = system, HomeBody = body, System = system, Celebrity = celebrity, Name = name, Hull = hull,
            SetPiece = true };
        Insert(c);
        Reborn(c, tick, first: true);
        SetDestination(c, c.System, body);
        for (int i = 1; i <= SysMath.Min(escorts, 15); i++)
        {
            Npc e = new() { Id = c.Id + (uint)i, Role = NpcRole.Patrol, Faction = faction0,
                Home = system, HomeBody = MainBody(system), System = system, Celebrity = celebrity,
                Escorting = c.Id, Name = $"{name} escort {i}", Hull = escortHull };
            Insert(e);
            Reborn(e, tick, first: true);
        }
        return c;
    }

    /// <summary>Move a living load's next stop. Idempotent: a load already there keeps its own legs
    /// and rolls, so a GM re-sync never re-seeds the dice.</summary>
    public void SetCelebrityStop(int celebrity, uint system)
    {
        // && binds tighter than ||. This returns when Yacht finds no load, or when the system is
        // not a known index, not in a region, and not a frontier stop that a resident load may
        // use.
        if (Yacht(celebrity) is not { } c || system >= (ulong)_galaxy.Systems.Count
            && _galaxy.RegionOf(system) == null && !(c.Resident && _galaxy.IsFrontier(system))) return;
        if (c.Home == system && c.DestSystem == system) return; // own next leg is its business
        c.Home = system;
        c.HomeBody = MainBody(system);
        // A dead load only has its home moved here; it gets no destination.
        if (c.Activity != NpcActivity.Dead) SetDestination(c, system, c.HomeBody);
    }

    /// <summary>An orbit position near a stop's own body — where its crew talk to the player.</summary>
    private Vec2 Around(uint system, uint body, double extra, ref SplitMix rng)
    {
        StarSystem s = Sys(system);
        SystemBody b = s.BodiesAt(OrbitNow).FirstOrDefault(x => x.Id == body);
        // With the body missing, the point falls on the y axis, 3000 past the star keep-out.
        Vec2 at = b?.Position ?? new Vec2(0, s.StarKeepOut + 3000);
        int a = rng.NextAngle();
        // The distance from the body centre is radius + 1500 + extra. Extra may be negative: a set
        // piece passes -900 plus a roll.
        double r = (b?.Radius ?? 0) + 1500.0 + extra;
        return at + new Vec2(FixedAngle.Cos(a) * r, FixedAngle.Sin(a) * r);
    }

    /// <summary>The load's next leg: fly to its stop, then hold near the body (set pieces and loads
    /// without a dock) or dock there.</summary>
    private bool YachtLeg(Npc n, long tick, Vec2 at)
    {
        if (!n.HasDest) SetDestination(n, n.Home, n.HomeBody); // born yacht: its stop is its destination.
        if (n.System != n.DestSystem && FollowRoute(n, tick, at)) return true;
        // Arrived: set-piece loads hold at the body; the others dock at their stop.
        SplitMix rng = Rng(n, tick, 14);
        if (n.SetPiece)
            Cruise(n, tick, at, CruiseGoal.Waypoint, Around(n.System, n.DestBody, -900.0 + LodeArrive * rng.NextDouble(), ref rng));
        else if (n.Activity == NpcActivity.None || n.DestBody == 0)
            Cruise(n, tick, at, CruiseGoal.Waypoint, Around(n.System, n.DestBody, 1200.0 + 800.0 * rng.NextDouble(), ref rng));
        else
            Cruise(n, tick, at, CruiseGoal.Dock, BodyPosition(n.System, n.DestBody), n.DestBody);
        // A load's leg always reports true; the caller never falls back for it.
        return true;
    }

    /// <summary>An escort: follows its load system by system, jumps with it, and holds station
    /// around it.</summary>
    private bool EscortLeg(Npc n, long tick, Vec2 at)
    {
        Npc yacht = NpcById(n.Escorting);
        // False hands the escort back to the caller once its load is gone or dead.
        if (yacht == null || yacht.Activity == NpcActivity.Dead) return false;
        if (yacht.System != n.System)
        {
            // Re-plan only when the target system changed or the cached route ran out; otherwise
            // the route is kept between ticks.
            if (n.DestSystem != yacht.System || n.Route.Count == 0) SetDestination(n, yacht.System, MainBody(yacht.System));
            return FollowRoute(n, tick, at);
        }
        // While the load charges its jump, the escort jumps straight to the same next system and
        // does not route there.
        if (yacht.Activity == NpcActivity.Charge && yacht.NextSystem != 0) { JumpTo(n, tick, at, yacht.NextSystem); return true; } // its jump, on own physics
        SplitMix rng = Rng(n, tick, 15);
        // Escort ids follow the load's id, so k is the escort's slot, 1 to 15.
        int k = (int)(n.Id - yacht.Id);
        // Docked: a ring around the load's body, radius + 1500 + 400 + 300k. Otherwise 300 + 250k
        // around the load's cruise target or its position; k = 2 gives 800.
        Vec2 spot = yacht.Activity == NpcActivity.Docked ? Around(yacht.System, yacht.Body, 400 + 300 * k, ref rng)
            : (yacht.Activity == NpcActivity.Cruise ? yacht.To : yacht.PositionAt(tick)) + Offset(300 + 250 * k, ref rng);
        Cruise(n, tick, at, CruiseGoal.Waypoint, spot);
        return true;
    }

    private static Vec2 Offset(double r, ref SplitMix rng)
    {
        int a = rng.NextAngle();
        return new Vec2(FixedAngle.Cos(a) * r, FixedAngle.Sin(a) * r);
    }

    /// <summary>Continue the cached multi-hop route, re-planning it when it ran out before the
    /// destination.</summary>
    private bool FollowRoute(Npc n, long tick, Vec2 at)
    {
        // A route head equal to the current system is a hop already made.
        if (n.Route.Count > 0 && n.Route[0] == n.System) n.Route.RemoveAt(0);
        // Re-plan only when the route ran out short of a destination in another system.
        if (n.Route.Count == 0 && n.HasDest && n.DestSystem != n.System)
            SetDestination(n, n.DestSystem, n.DestBody);
        if (n.Route.Count == 0) return false;
        JumpTo(n, tick, at, n.Route[0]);
        // The hop is consumed only after JumpTo has started it.
        n.Route.RemoveAt(0);
        return true;
    }

    /// <summary>Fill the fleet: one ship for every seat of each agent kind. Returns how many came
    /// alive. No-op once the roster exists.</summary>
    public int SpawnAgents(long tick)
    {
        // Any agent outside the people fleets means the roster was already spawned.
        if (AnyNpc(static n => n.Agent.HasValue && n.PeopleAgent < 0)) return 0;
        // Ids count up from here. The people fleets start at 0x2000_2800, which leaves 0x1800
        // (6144) ids for this roster.
        uint id = 0x2000_1000;
        int born = 0;
        foreach ((AgentKind kind, int count) in AgentPopulation)
        {
            for (int seat = 0; seat < count; seat++)
            {
                Npc n = new() { Id = id++, Role = AgentRole(kind), Faction = AgentFaction(kind),
                    Home = 0, System = 0, Agent = kind };
                Insert(n);
                Reborn(n, tick, first: true);
                born++;
            }
        }
        return born;
    }

    /// <summary>Capital systems, one per web (a single start when the galaxy has no plan).</summary>
    public static uint[] AgentStarts(Galaxy g) =>
        Enumerable.Range(0, g.Plan is null ? 1 : g.Webs).Select(w => g.WebCapital(w)).ToArray();

    /// <summary>Seed (or re-seed) the agent's home. Returns false when nothing else reaches the draw —
    /// the caller's guard against an infinite loop over an unservable roster.</summary>
    private bool PickAgentHome(Npc n, long tick)
    {
        if (n.PeopleAgent >= 0) return true; // civilized fleets keep their people's own hubs
        double[] pull = State.AgentPull[(int)n.Agent!.Value];
        bool May(uint s) =>
            s < (ulong)pull.Length && pull[s] > 0 && !((n.Role is NpcRole.Hauler or NpcRole.Salvager) && MainBody(s) == 0);
        double mass = 0;
        foreach (StarSystem s in _galaxy.Systems)
            if (May(s.Id)) mass += pull[s.Id];
        if (mass <= 1e-9) return false;
        // Weighted draw. With pulls 2, 1, 3 the mass is 6. A pick of 2.5 drops to 0.5, then to
        // -0.5, which hits the second system. If rounding leaves pick at or above 0, the last
        // eligible system wins.
        double pick = Rng(n, tick, 11).NextDouble() * mass;
        uint hit = n.Home;
        foreach (StarSystem s in _galaxy.Systems)
        {
            if (!May(s.Id)) continue;
            hit = s.Id; pick -= pull[s.Id];
            if (pick < 0) break;
        }
        n.Home = hit;
        // Pirates home at body 0.
        n.HomeBody = n.Role is NpcRole.Pirate ? 0 : MainBody(hit);
        return true;
    }

    /// <summary>One roaming leg: sometimes pick a new home while at home; haulers only continue a
    /// route they already have, the others fly back toward home. <c>false</c> = parked at home.</summary>
    private bool AgentLeg(Npc n, long tick, Vec2 at)
    {
        // A 5% roll per leg, made only at home. PickAgentHome runs only when the roll succeeds,
        // because && short-circuits.
        if (n.System == n.Home && Rng(n, tick, 13).NextDouble() < 0.05 && PickAgentHome(n, tick)
            && n.Role != NpcRole.Hauler) // haulers get their legs at the dock
            SetDestination(n, n.Home, n.HomeBody);
        if (n.Role == NpcRole.Hauler)
            return n.HasDest && n.System != n.DestSystem && FollowRoute(n, tick, at);
        if (n.System == n.Home) return false;
        if (n.DestSystem != n.Home || n.Route.Count == 0) SetDestination(n, n.Home, n.HomeBody);
        return FollowRoute(n, tick, at);
    }

    /// <summary>Seed the peoples' own fleets at the home hubs of their regions. Idempotent.</summary>
    public int SpawnPeopleAgents(long tick)
    {
        // With no origin regions, or with people fleets already present, nothing is spawned.
        if (_galaxy.Origins.Count == 0 || AnyNpc(static n => n.PeopleAgent >= 0)) return 0;
        uint id = 0x2000_2800;
        int born = 0;
        for (int i = 0; i < PeopleAgents.Length; i++)
        {
            PeopleAgentKind k =PeopleAgents[i];
            OriginRegion region =_galaxy.Origins.FirstOrDefault(x => x.Origin == k.Origin);
            if (region == null) continue;
            List<uint> homes = PeopleHomes(region, k.Home);
            if (homes.Count == 0) continue;
            for (int j = 0; j < k.Count; j++)
            {
                // Homes are reused round robin. Ten ships over eight homes put ships 8 and 9 at
                // homes 0 and 1.
                uint home =homes[j % homes.Count];
                Npc n = new() { Id = id++, Role = AgentRole(k.Kind), Faction = k.Faction, Home = home,
                    HomeBody = k.Kind == AgentKind.Pirate ? 0 : MainBody(home), System = home, Agent = k.Kind, PeopleAgent = i };
                Insert(n);
                Reborn(n, tick, first: true);
                born++;
            }
        }
        return born;
    }

    /// <summary>Home-hub rule → up to eight systems of one region: ring, near_ring, far_core, or
    /// any system of the region.</summary>
    private List<uint> PeopleHomes(OriginRegion region, string rule)
    {
        int[] hops = _galaxy.JumpHops(region.CapitalId);
        IOrderedEnumerable<StarSystem> pool = rule switch
        {
            "ring" => region.Systems.Where(s => hops[s.Id] >= 1 && hops[s.Id] <= 3)
                .OrderBy(s => s.Security).ThenBy(s => s.Id),
            "near_ring" => region.Systems.Where(s => hops[s.Id] >= 2 && hops[s.Id] <= 3)
                .OrderBy(s => s.Id == region.CapitalId ? int.MaxValue : hops[s.Id]).ThenBy(s => s.Id),
            "far_core" => region.Systems.Where(s => region.IsCore(s.Id) && hops[s.Id] >= 1)
                .OrderByDescending(s => hops[s.Id]).ThenBy(s => s.Id),
            _ => region.Systems.Where(s => hops[s.Id] >= 0).OrderBy(s => s.Id),
        };
        // Id tiebreaks keep the list stable across runs; at most eight homes are taken.
        return pool.Select(s => s.Id).Take(8).ToList();
    }

    /// <summary>An idle civilized ship at home takes its own people's errand: to the capital, or to a
    /// random core system with a port. Away from home, or without an errand, it heads home.</summary>
    private void PeopleErrand(Npc n, long tick)
    {
        PeopleAgentKind kind = PeopleAgents[n.PeopleAgent];
        OriginRegion region = _galaxy.Origins.FirstOrDefault(r => r.Origin == kind.Origin);
        // An errand always starts from home. At the errand system the ship is away from home, so
        // the next dock sends it back, and trips alternate out and home.
        if (kind.Errand.Length == 0 || region == null || n.System != n.Home)
        {
            SetDestination(n, n.Home, n.HomeBody);
            return;
        }
        uint target;
        if (kind.Errand == "capital")
            target = region.CapitalId;
        else
        {
            uint[] core = region.Systems.Where(s => region.IsCore(s.Id) && MainBody(s.Id) != 0).Select(s => s.Id).ToArray();
            if (core.Length == 0)
            {
                SetDestination(n, n.Home, n.HomeBody);
                return;
            }
            SplitMix rng = Rng(n, tick, 16);
            // Stream 16 picks the core system uniformly by modulo.
            target = core[(int)(rng.Next() % (ulong)core.Length)];
        }
        n.ErrandSystem = target;
        n.ErrandBody = MainBody(target);
        SetDestination(n, n.ErrandSystem, n.ErrandBody);
    }

    private void LivingDock(Npc n, long tick)
    {
        if (n.Celebrity != 0)
        {
            // A live set piece's load on its stop of the script: the next leg is pinned by the sync,
            // so dock stretches stall until it lands.
            n.End = tick + 3 * Config.DockTicks;
            return;
        }
        // There may be no market at this dock; here is then null and no sale happens.
        Market here = _marketAt(n.System, n.Body); SplitMix rng;
        if (n.PeopleAgent >= 0)
        {
            if (n.Agent == AgentKind.Smuggler && here != null) Sell(n, here, tick);
            PeopleErrand(n, tick);
            return;
        }
        int[] hops = Hops(n.System); rng = Rng(n, tick, 12);
        if (n.Agent == AgentKind.Smuggler && here != null)
        {
            Sell(n, here, tick);
            if (Blockaded(n.System))
            {
                // Trapped: head for the nearest open market within three jumps.
                if (_specs.Where(d => { int h = hops[d.SystemId]; return h >= 1 && h <= 3 && !Blockaded(d.SystemId); })
                        .OrderBy(d => hops[d.SystemId]).ThenBy(d => d.SystemId).ThenBy(d => d.BodyId).FirstOrDefault() is { } f)
                    SetDestination(n, f.SystemId, f.BodyId);
                return;
            }
            // uint.MaxValue is the same no-destination marker Dormant writes, so HasDest below
            // reflects only what PlanHaul sets.
            n.DestSystem = uint.MaxValue; n.DestBody = 0;
            // A haul is planned only when home is blockaded and home has a dock spec.
            if (Blockaded(n.Home) && _specs.FirstOrDefault(d => d.SystemId == n.Home && d.BodyId == n.HomeBody) is { } sh)
                PlanHaul(n, here, tick, sh);
            if (!n.HasDest) SetDestination(n, n.Home, n.HomeBody); // a haul may have set another dock
            return;
        }
        else if (n.System == n.Home && rng.NextDouble() < 0.5)
        {
            // At home: take one errand to a nearby open hub, or sit out the next rotation.
            if (_specs.Where(d => { int h = hops[d.SystemId]; return h >= 1 && h <= 2 && !Blockaded(d.SystemId); })
                    .ToArray() is { Length: > 0 } pool)
            { var d = pool[rng.Next() % (ulong)pool.Length]; SetDestination(n, d.SystemId, d.BodyId); return; }
        }
        SetDestination(n, n.Home, n.HomeBody);
    }


    /// <summary>How many of a system's resident slots are alive.</summary>
    public int ResidentsAlive(uint system)
    {
        // Each system owns 32 ids from 0x2001_0000 + system * 32; system 3 owns 0x2001_0060 to
        // 0x2001_007F.
        uint b = 0x2001_0000 + system * 32;
        int alive = 0;
        for (uint k = 0; k < 32; k++) if (NpcById(b + k) is { Activity: not NpcActivity.Dead }) alive++;
        return alive;
    }

    /// <summary>Spawn/resurrect exactly the resident slots that should be on this evaluation slice. A
    /// vanished slot goes dormant.</summary>
    public int EnsureResidents(uint system, IReadOnlyList<ResidentSpec?> slots, long tick)
    {
        uint b = 0x2001_0000 + system * 32; int made = 0;
        // Slots past 32 are ignored. Slots past slots.Count are never visited, so they are not
        // retired either.
        for (int i = 0; i < SysMath.Min(slots.Count, 32); i++)
        {
            ResidentSpec? spec = slots[i]; Npc n = NpcById(b + (uint)i);
            if (spec is not { } r)
            {
                // Only synthetic ships go dormant; a real ship in a vanished slot is left alone.
                if (n is { Real: false, Activity: not NpcActivity.Dead }) Dormant(n, tick);
                continue;
            }
            if (n == null)
            {
                n = new Npc { Id = b + (uint)i, Role = r.Role, Faction = r.Faction, Home = system,
                    HomeBody = r.HomeBody, System = system, Resident = true, Hull = r.Hull, Book = r.Book };
                Insert(n); Reborn(n, tick, first: true); made++;
            }
            else if (n.Role == r.Role)
            {
                if (!n.Real) { n.Faction = r.Faction; n.Hull = r.Hull; n.Book = r.Book; n.HomeBody = r.HomeBody; }
                // End == long.MaxValue is Dormant's mark for a ship with no respawn timer; only
                // those are revived here.
                if (n.Activity == NpcActivity.Dead && n.End == long.MaxValue)
                {
                    // Reapplied so a revived real hull also takes the slot's spec, which the line
                    // above skipped.
                    n.Faction = r.Faction; n.Hull = r.Hull; n.Book = r.Book; n.HomeBody = r.HomeBody;
                    Reborn(n, tick, first: false); made++;
                }
            }
        }
        return made;
    }

    /// <summary>Spawn/resurrect/retire the garrison slots of a system.</summary>
    public int EnsureGarrisons(uint system, IReadOnlyList<GarrisonSpec?> slots, long tick)
    {
        uint b = 0x2100_0000 + system * GarrisonSlots; int made = 0;
        for (int i = 0; i < GarrisonSlots; i++)
        {
            // Slots past slots.Count count as empty, so shrinking the list retires trailing
            // garrisons.
            GarrisonSpec? spec = i < slots.Count ? slots[i] : null;
            Npc n = NpcById(b + (uint)i);
            if (spec is not { } g)
            {
                if (n is { Real: false, Activity: not NpcActivity.Dead }) Dormant(n, tick);
                continue;
            }
            if (n == null)
            {
                n = new Npc { Id = b + (uint)i, Role = NpcRole.Patrol, Faction = g.Faction, Home = system,
                    System = system, Resident = true, Hull = g.Hull, GuardBody = g.Body, GuardUnit = g.Unit,
                    GuardRoam = g.Roam, GuardPolice = g.Police };
                Insert(n); Reborn(n, tick, first: true); made++;
            }
            else
            {
                if (!n.Real)
                {
                    n.Faction = g.Faction; n.Hull = g.Hull; n.GuardBody = g.Body; n.GuardUnit = g.Unit; n.GuardRoam = g.Roam; n.GuardPolice = g.Police;
                }
                // Unlike residents, only synthetic garrisons are revived.
                if (n.Activity == NpcActivity.Dead && n.End == long.MaxValue && !n.Real)
                {
                    n.Faction = g.Faction; n.Hull = g.Hull; n.GuardBody = g.Body; n.GuardUnit = g.Unit;
                    n.GuardRoam = g.Roam; n.GuardPolice = g.Police; Reborn(n, tick, first: false); made++;
                }
            }
        }
        return made;
    }

    private Vec2 GuardPoint(Npc n, SplitMix rng)
    {
        if (n.GuardRoam) return PatrolPoint(n, rng);
        SystemBody body = Sys(n.System).BodiesAt(OrbitNow).FirstOrDefault(b => b.Id == n.GuardBody);
        if (body is null) return new Vec2(0, Sys(n.System).StarKeepOut + 2000);
        // The guard point sits 1700–3100 past the body radius.
        int a = rng.NextAngle(); double r = body.Radius + (1500 + 200 + 1400 * rng.NextDouble());
        return body.Position + new Vec2(FixedAngle.Cos(a) * r, FixedAngle.Sin(a) * r);
    }

    private Vec2 PatrolPoint(Npc n, SplitMix rng)
    {
        StarSystem s = Sys(n.System);
        IReadOnlyList<uint> lanes = Lanes(n);
        // 30% of patrol points are transit points toward a random lane.
        if (lanes.Count > 0 && rng.NextDouble() < 0.3)
            return s.TransitPoint(Sys(lanes[(int)(rng.Next() % (ulong)lanes.Count)]), 0);
        if (s.Bodies.Count == 0) return new Vec2(0, s.StarKeepOut + 2000);
        IReadOnlyList<SystemBody> bodies = s.BodiesAt(OrbitNow);
        SystemBody body = bodies[(int)(rng.Next() % (ulong)s.Bodies.Count)];
        // The patrol point sits 2500–6000 past the body radius.
        int a = rng.NextAngle(); double r = body.Radius + (2500 + 3500 * rng.NextDouble());
        return body.Position + new Vec2(FixedAngle.Cos(a) * r, FixedAngle.Sin(a) * r);
    }

    private static Vec2 LaneEnd(Npc n, StarSystem here, StarSystem other)
        => n.Work != null || n.Celebrity != 0 ? here.ArrivalPoint(other) : here.TransitPoint(other, 0);

    private static Vec2 LaneSlot(Npc n, Vec2 point)
    {
        double len = point.Length;
        if (len < 1e-6 || n.Work != null) return point; // work comes and goes: no identity lane offset
        Vec2 normal = new(-point.Y / len, point.X / len);
        // This hashes the id; the uint product wraps, and >> 16 leaves 0–65535. % 9 - 4 gives
        // -4..4, so ships spread over nine tracks 120 apart, up to 480 either side of the lane.
        return point + normal * (120.0 * ((int)(n.Id * 2654435761U >> 16) % 9 - 4));
    }

    private void Dormant(Npc n, long tick)
    {
        // The pirate engagement is released before the ship's state is wiped.
        if (n.Engaged != 0) ReleasePirate(n);
        n.Route.Clear(); n.DestSystem = uint.MaxValue; n.DestBody = n.NextSystem = n.ViaGate = 0;
        n.Activity = NpcActivity.Dead; n.Goal = CruiseGoal.None; n.Start = tick;
        // Agents get a respawn timer. All others get long.MaxValue, the mark that the Ensure and
        // patrol-group methods revive.
        n.End = n.Agent.HasValue ? tick + Config.RespawnTicks : long.MaxValue;
    }

    /// <summary>
    /// Dispatch order matters: loads first, then patrol groups, hired escorts, then agents. Any
    /// other ship gets false.
    /// </summary>
    private bool LivingLeg(Npc n, long tick, Vec2 at)
        => n.Celebrity != 0 ? (n.Escorting == 0 ? YachtLeg(n, tick, at) : EscortLeg(n, tick, at))
        : n.PatrolGroup != 0 ? (n.Escorting == 0 ? PatrolGroupLeg(n, tick, at) : EscortLeg(n, tick, at))
        : n.Patron != 0 && n.Escorting != 0 ? HiredLeg(n, tick, at) // hired escorts follow their own script
        : n.Agent.HasValue && AgentLeg(n, tick, at);

    /// <summary>The people the ship rolls its identity from: a turncoat keeps its own naming people,
    /// ships homed in an ai or organic region speak that region's people, civilized fleets speak
    /// their own people and the rest are sol.</summary>
    private string PeopleOfNpc(Npc n)
    {
        if (n.Turncoat && n.NamePeople.Length > 0) return n.NamePeople;
        OriginRegion here = _galaxy.RegionOf(n.Home);
        if (here is { Origin: "ai" or "organic" }) return here.Origin;
        return n.PeopleAgent < 0 ? "sol" : PeopleAgents[n.PeopleAgent].Origin;
    }

    private bool NameTaken(string name, Npc except)
    {
        int N = FirstOwned();
        for (int i = 0; i < N; i++)
            if (!ReferenceEquals(_npcs[i], except) && _npcs[i].Activity != NpcActivity.Dead && _npcs[i].Name == name) return true;
        return false;
    }

    private static string Fit(string title, string name)
    {
        // Names are capped at 32 characters. Past the cap, only the last word of the name is kept,
        // then the result is cut.
        if (title.Length + name.Length <= 32) return title + name;
        string family = name[(name.LastIndexOf(' ') + 1)..]; // people-grammar properties can bring long House names
        if (title.Length + family.Length <= 32) return title + family;
        return (title + family)[..32].TrimEnd();
    }

    /// <summary>A unique name for the ship: the first free candidate from its people's pool, else the
    /// first free ranked variant of the first candidate.</summary>
    private string NameOf(Npc n, ulong d1, ulong d2)
    {
        string title = n.PeopleAgent < 0 ? (n.Agent.HasValue ? AgentTitle(n.Agent.Value) : "") : PeopleAgents[n.PeopleAgent].Title;
        string people = PeopleOfNpc(n);
        bool callsign = n.Role == NpcRole.Pirate && people == "sol";
        string Candidate(int attempt)
        {
            ulong seed = SplitMix.Mix(d1, d2, (ulong)attempt);
            return Fit(title, callsign ? Crew.CrewNames.Pirate(seed) : Crew.CrewNames.Make(people, seed));
        }
        // Only living ships hold a name, so deaths free exactly the names they held; rank numbers
        // only for a genuinely full pool.
        for (int attempt = 0; attempt < PatrolGroupsPerCiv; attempt++)
        {
            string candidate = Candidate(attempt);
            if (!NameTaken(candidate, n)) return candidate;
        }
        string head = Candidate(0);
        // The living ships hold finitely many names, so some rank is always free and the loop
        // ends.
        for (int rank = 2; ; rank++)
        {
            string suffix = rank switch { 2 => " II", 3 => " III", 4 => " IV", 5 => " V", _ => $" {rank}" };
            // The stem is cut so that stem plus suffix fits in 32 characters.
            string stem = head[..SysMath.Min(head.Length, 32 - suffix.Length)].TrimEnd();
            string candidate = stem + suffix;
            if (!NameTaken(candidate, n)) return candidate;
        }
    }

    /// <summary>A patrol name: the force's title and the first free surname from the pool, else the
    /// first surname with " II".</summary>
    public string PatrolName(string force, ulong seed)
    {
        for (int attempt = 0; attempt < PatrolGroupsPerCiv; attempt++)
        {
            string candidate = Fit(force + " ", Crew.CrewNames.Surname(SplitMix.Mix(seed, (ulong)attempt, 0)));
            if (!NameTaken(candidate, null)) return candidate;
        }
        string head = Fit(force + " ", Crew.CrewNames.Surname(seed));
        // When " II" would push past 32, the head is cut to 29.
        return head.Length + 3 > 32 ? head[..29] + " II" : head + " II";
    }
}
