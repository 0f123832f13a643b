using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Fitting;
using So.Sim.World;

namespace So.Sim.Traffic;

public sealed partial class TrafficSim
{
    // A patrol group's leader sits at a fixed id per group; its four
    // escorts take the ids right after it.
    public static uint PatrolLeaderId(int group) => (uint)(0x2800_0000 + group * 8);
    /// <summary>
    /// Each group owns eight ids from 0x2800_0000 + group * 8: the leader, then escorts at +1 to
    /// +4.
    /// </summary>
    public Npc? PatrolLeader(int group) => NpcById(PatrolLeaderId(group));

    /// <summary>The groups whose leader exists and is not dead.</summary>
    public int PatrolGroupsAlive => _patrolGroups.Count(g => PatrolLeader(g) is { } l && l.Activity != NpcActivity.Dead);

    /// <summary>Create or update a patrol group from its spec: the
    /// leader and up to four escorts, with surplus escorts sent
    /// dormant. Null when the spec cannot fly.</summary>
    public Npc? SetPatrolGroup(PatrolGroupSpec spec, long tick)
    {
        // A negative group would give ids below its block, so it is rejected here.
        if (spec.Group < 0 || spec.Hull.Length == 0 || !Flyable(spec.Stop)) return null;
        bool resident = _galaxy.IsFrontier(spec.Stop);
        int esc = Math.Clamp(spec.Escorts, 0, 4);
        // The group is born at From when From is a different flyable system, then flies to Stop.
        uint start = spec.From != spec.Stop && Flyable(spec.From) ? spec.From : spec.Stop;
        var leader = PatrolLeader(spec.Group);
        if (leader == null)
        {
            leader = new Npc
            {
                Id = PatrolLeaderId(spec.Group), Role = spec.Role, Faction = spec.Faction, Book = spec.Book,
                Home = start, HomeBody = MainBody(start), System = start,
                PatrolGroup = spec.Group + 1, Name = "", Hull = spec.Hull,
                Resident = resident || _galaxy.IsFrontier(start), EnemyOf = spec.EnemyOf,
            };
            Insert(leader);
            Reborn(leader, tick);
            // Home switches to Stop only after Reborn has placed the leader at start.
            leader.Home = spec.Stop; leader.HomeBody = MainBody(spec.Stop);
            SetDestination(leader, spec.Stop, leader.HomeBody);
            _patrolGroups.Add(spec.Group);
        }
        else
        {
            // A real hull keeps its own outfit; only a synthetic pilot
            // is updated in place.
            bool reborn = false;
            if (!leader.Real) { leader.Faction = spec.Faction; leader.Book = spec.Book; leader.Hull = spec.Hull; leader.EnemyOf = spec.EnemyOf; }
            // Only a dormant leader with no respawn timer is revived, at start.
            if (leader.Activity == NpcActivity.Dead && leader.End == long.MaxValue)
            {
                (leader.Home, leader.HomeBody, leader.System) = (start, MainBody(start), start);
                leader.Resident = leader.Resident || _galaxy.IsFrontier(start);
                Reborn(leader, tick, first: false);
                reborn = true;
            }
            // The leader re-targets on revival or when the stop moved; an unchanged stop keeps its
            // route.
            if (reborn || leader.Home != spec.Stop || leader.DestSystem != spec.Stop)
            {
                leader.Home = spec.Stop; leader.HomeBody = MainBody(spec.Stop);
                leader.Resident |= resident;
                if (leader.Activity != NpcActivity.Dead) SetDestination(leader, spec.Stop, leader.HomeBody);
            }
        }
        for (uint e = 1; e <= 4; e++)
        {
            var wing = NpcById(leader.Id + e);
            // Escorts past the clamped count go dormant if synthetic and alive.
            if (e > esc) { if (wing != null && !wing.Real && wing.Activity != NpcActivity.Dead) Dormant(wing, tick); continue; }
            if (wing == null)
            {
                wing = new Npc
                {
                    Id = leader.Id + e, Role = NpcRole.Patrol, Faction = spec.Faction, Book = spec.Book,
                    Home = leader.Home, HomeBody = leader.HomeBody, System = leader.System,
                    PatrolGroup = spec.Group + 1, Escorting = leader.Id, Name = "", Hull = spec.EscortHull,
                    Resident = leader.Resident, EnemyOf = spec.EnemyOf,
                };
                Insert(wing);
                Reborn(wing, tick);
            }
            else
            {
                if (!wing.Real) { wing.Faction = spec.Faction; wing.Book = spec.Book;
                                  wing.Hull = spec.EscortHull;
                                  wing.Resident = leader.Resident; wing.EnemyOf = spec.EnemyOf; }
                // Every wing follows the leader's home, real hulls included.
                wing.Home = leader.Home; wing.HomeBody = leader.HomeBody;
                if (wing.Activity == NpcActivity.Dead && wing.End == long.MaxValue)
                {
                    wing.System = leader.System;
                    Reborn(wing, tick, first: false);
                }
            }
        }
        return leader;
    }

    /// <summary>An abandoned group stands down: the leader and every
    /// synthetic wing still alive go dormant.</summary>
    public void RetirePatrolGroup(int group, long tick)
    {
        var leader = PatrolLeader(group);
        if (leader is null) return;
        // e = 0 covers the leader itself.
        for (uint e = 0; e <= 4; e++)
        {
            var wing = NpcById(leader.Id + e);
            if (wing is { Real: false, Activity: not NpcActivity.Dead }) Dormant(wing!, tick);
        }
    }

    /// <summary>The live groups, for an assigner to prune what it holds.</summary>
    public IReadOnlyCollection<int> PatrolGroups => _patrolGroups;

    private bool Flyable(uint system) =>
        // A known system, one in a region, or a frontier stop.
        system < (uint)_galaxy.Systems.Count || _galaxy.RegionOf(system) != null
        || _galaxy.IsFrontier(system);

    // A group member flies to its destination, then cruises its patrol
    // points there; a trader-role member loiters about its body instead.
    private bool PatrolGroupLeg(Npc n, long tick, Vec2 at)
    {
        if (!n.HasDest) SetDestination(n, n.Home, n.HomeBody);
        if (n.System != n.DestSystem && FollowRoute(n, tick, at))
            return true;
        if (n.Role == NpcRole.Trader)
        {
            var alert = Rng(n, tick, 17);
            // Stream 17 holds trader-role members 1500 to 1500 + EdgeKeep around the body.
            Cruise(n, tick, at, CruiseGoal.Waypoint, Around(n.System, n.DestBody, 1500 + EdgeKeep * alert.NextDouble(), ref alert));
            return true;
        }
        Cruise(n, tick, at, CruiseGoal.Waypoint, PatrolPoint(n, Rng(n, tick, 16)));
        return true;
    }
}
