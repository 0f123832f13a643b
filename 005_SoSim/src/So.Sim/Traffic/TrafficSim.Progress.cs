using System;
using System.Linq;
using So.Sim.Fitting;
using So.Sim.World;

namespace So.Sim.Traffic;

public sealed partial class TrafficSim
{
    public Func<Npc, int>? TierCap { get; set; }

    public int PilotsWithProgress => _npcs.Count(n => n.Progress != null);

    public long NpcUpgrades { get; private set; }

    public long NpcUpgradeCredits { get; private set; }

    private static bool Learns(Npc n) => n.Work == null;

    /// <summary>A learner's progress, seeded on first ask; null for a
    /// captain with fixed work.</summary>
    public NpcProgress? ProgressOf(Npc n, long tick)
    {
        if (!Learns(n)) return null;
        return n.Progress ??= NpcProgress.Seeded(Threat.RolledPilot(n, n.Role == NpcRole.Patrol), tick);
    }

    /// <summary>Credit the hours flown since the last visit (at most
    /// four), pay an unowned patrol its wage, and at home upgrade,
    /// refit and crew.</summary>
    private void Earn(Npc n, long tick)
    {
        SweepOffers(tick);                 // retire spent and expired posts
        var p = ProgressOf(n, tick);
        if (p == null) return;
        double hours = Math.Min(4.0, Math.Max(0, tick - p.LastTick) / HazardRates.TicksPerHour);
        p.LastTick = tick;
        if (hours > 0)
        {
            p.Hours += hours;
            Award(n, p, hours);
            if (n.Role == NpcRole.Patrol && n.Patron == 0u)
            {   // an unowned patrol draws a wage by hull tier
                Wage(n, 150.0 * hours * Math.Max(1, HullCatalog.ForModel(n.Hull)?.Tier ?? 1));
            }
        }
        // Upgrade, refit and crew only at home, docked at the home body
        // when there is one.
        if (n.System == n.Home
            && (n.HomeBody == 0 || (n.Activity == NpcActivity.Docked && n.Body == n.HomeBody)))
        {
            Upgrade(n, p, tick);
            Refit(n, p, tick);
            MaybeCrew(n, tick);
            MaybeHire(n, tick);
        }
    }

    /// <summary>Credit the hours just flown to the captain's progress,
    /// at the catalogue's rate for her hull tier, held to the gate
    /// share.</summary>
    private void Award(Npc n, NpcProgress p, double hours)
    {
        var hull = HullCatalog.ForModel(n.Hull);
        int tier = Math.Max(0, hull?.Tier ?? 0);
        double earned = p.Skills.Catalog.RatePerHour(tier) * hours * GateHaulShare;
        var next = NextHull(n, hull);
        bool guard = n.PatrolGroup != 0 && n.Escorting == 0;
        string? gun = n.Role is NpcRole.Guard or NpcRole.Patrol
            && hull is { IsCraft: false }
                ? Threat.GunFamily(HullCatalog.NpcFit(hull)) : null;
        bool hauls = n.Role is NpcRole.Trader or NpcRole.Hauler or NpcRole.Salvager;
        p.Award(n.Role, earned, tier, next, guard, gun,
            hauls && n.Activity == NpcActivity.Docked && n.System == n.Home);
    }
}
