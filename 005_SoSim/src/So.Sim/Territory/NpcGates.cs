using So.Sim.History;
using So.Sim.World;

namespace So.Sim.Territory;

/// <summary>What an NPC gate pair is laid for (no level is named by the code yet).</summary>
public enum NpcGateAim : byte
{
}

/// <summary>The NPC gates' placing rules.</summary>
public static class NpcGates
{
    /// <summary>NPC gate ids count up from here, two to a pair (near end even, far end odd), clear of the
    /// pocket gates' block below and the bridge gates' above.</summary>
    private const uint IdBase = 0x2800_0000u;

    /// <summary>Pairs each web's faction lays out of its core.</summary>
    private const int PairsPerWeb = 2;

    private const ulong Salt = 0x4E50_4347_4154_4553UL; // "NPCGATES"

    /// <summary>A gate end's depth: systems from the edge of the protected core, as the forts read it.</summary>
    public static int DepthOf(Galaxy g, uint system) => g.Find(system)?.CoreDepth ?? 0;

    /// <summary>
    /// Every web's NPC gate pairs. Each web's faction leaves its core from the inner ring (core depth one
    /// or two, seeded order) and lands in the web's own open space as far out as a gate leg reaches
    /// (<see cref="Jumpgates.MaxLegJumps"/>), the far ends kept a pocket spacing apart. No end stands where a
    /// Grant Ring does (<see cref="GateRings.NpcGateAllowed"/>). The leg is the plan's (map jumps and void
    /// cells); a galaxy without a plan measures it in jumps.
    /// </summary>
    public static IReadOnlyList<NpcGatePair> Place(Galaxy g, HistoryRecord history)
    {
        var pairs = new List<NpcGatePair>();
        var plan = g.Plan;
        for (var web = 0; web < g.Webs; web++)
        {
            var core = web == 0 ? g.Systems : g.Origins[web - 1].Systems.Take(g.Origins[web - 1].CoreCount);
            var near = core
                .Where(s => s.CoreDepth is 1 or 2 && !TerritoryRules.LaunchHolder(s).IsNobody && GateRings.NpcGateAllowed(history, s.Id))
                .OrderBy(s => SplitMix.Mix(g.Seed ^ Salt, (ulong)web, s.Id))
                .ToList();
            var open = g.OpenSpaceOf(web).ToArray();
            var fars = new Dictionary<uint, int[]?>();
            GateLeg? Leg(uint a, uint b, int[]? fromA) =>
                plan is not null ? GateLeg.Measure(plan, (int)a, (int)b)
                : fromA![b] is var h and > 0 ? new GateLeg(h, 0) : null;
            foreach (var from in near)
            {
                if (fars.Count >= PairsPerWeb) break;
                var hops = plan is null ? g.JumpHops(from.Id) : null;
                var far = open
                    .Select(id => (Id: id, Leg: Leg(from.Id, id, hops)))
                    .Where(c => c.Leg is { MapJumps: > 0 and <= Jumpgates.MaxLegJumps })
                    .OrderByDescending(c => c.Leg!.Value.MapJumps).ThenBy(c => c.Id)
                    .FirstOrDefault(c => !fars.ContainsKey(c.Id) && GateRings.NpcGateAllowed(history, c.Id)
                        && fars.All(f => Leg(f.Key, c.Id, f.Value) is not { } l || l.MapJumps >= PocketGates.SpacingJumps));
                if (far.Leg is not { } leg) continue;

                var index = (uint)pairs.Count;
                fars[far.Id] = plan is null ? g.JumpHops(far.Id) : null;
                pairs.Add(new NpcGatePair(from.Faction, from.Id, far.Id, leg.MapJumps, leg.VoidJumps, default,
                    IdBase + 2 * index, IdBase + 2 * index + 1));
            }
        }
        return pairs;
    }
}
