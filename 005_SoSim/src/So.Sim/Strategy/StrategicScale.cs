using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Strategy;

/// <summary>Frontier realm-splitting: breakaway states emerging from an already
/// populated map.</summary>
public static class StrategicScale
{
    /// <summary>Grow new breakaway civs until the live count reaches <paramref name="target"/>
    /// (or nothing more fragments). The sources are the 64 largest living civs with at
    /// least 8 systems; a source forces a breakaway only on every 13th of its systems
    /// visited, and at most once per pass. Returns the number of breakaways forced.</summary>
    public static int GrowCivs(StrategicSim sim, int target)
    {
        int forced = 0;
        // Visit counts persist across passes, so every 13th system keeps counting from where the
        // last pass stopped.
        var harvested = new Dictionary<int, int>();
        while (sim.Civs.Count(c => c.Alive) < target)
        {
            int before = forced;
            bool attempted = false;
            var sources = sim.Civs.Where(c => c.Alive && c.Systems >= 8)
                .OrderByDescending(c => c.Systems).ThenBy(c => c.Id)
                .Take(64)
                .Select(c => c.Id).ToHashSet();
            // With no living civ holding eight or more systems, nothing can fragment.
            if (sources.Count == 0) break;
            int alive = sim.Civs.Count(c => c.Alive);
            for (int s = 0; s < sim.Map.Count && alive < target; s++)
            {
                int owner = sim.OwnerOf(s);
                if (owner < 0 || !sources.Contains(owner)) continue;
                int n = harvested.GetValueOrDefault(owner) + 1;
                harvested[owner] = n;
                // Only each 13th visited system of a source tries to break away.
                if (n % 13 != 0) continue;
                attempted = true;
                if (sim.ForceBreakaway(s) is null) continue;
                forced++; alive++;
                sources.Remove(owner);   // one breakaway per source per pass
            }
            // A pass that reached no 13th visit keeps counting. A pass whose attempts all failed
            // ends the growth.
            if (forced == before && attempted) break;   // nothing more splits
        }
        return forced;
    }
}
