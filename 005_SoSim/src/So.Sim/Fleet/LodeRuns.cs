using So.Sim.Mining;
using So.Sim.World;

namespace So.Sim.Fleet;

/// <summary>The lode half of an order's check: only a mining order names lodes, the second only beside a first;
/// the crew needs the lode workers' rank (two for a second lode), each lode must be a site of the target system,
/// and a lode another run already works is not handed out again.</summary>
public static class LodeRuns
{
    public static OrderRefusal Check(Galaxy galaxy, FleetOrder o, FleetSkills skills,
        Func<uint, int, bool> workedLode, Func<uint, int, LodeSite?>? lodeSiteOf)
    {
        // An order naming no lode passes here untouched.
        if (o.Lode <= 0 && o.Lode2 <= 0) return OrderRefusal.None;
        // A second lode needs a first and must differ from it, and only a Mine order may carry any
        // lode.
        if (o.Kind != FleetOrderKind.Mine || o.Lode <= 0 || o.Lode2 < 0 || o.Lode2 == o.Lode) return OrderRefusal.Invalid;
        if (skills.LodeWorkers < (o.Lode2 > 0 ? 2 : 1)) return OrderRefusal.NotQualified;
        if (galaxy.Find(o.TargetSystem) is null) return OrderRefusal.UnknownPlace;
        foreach (int lode in o.Lode2 > 0 ? [o.Lode, o.Lode2] : new[] { o.Lode })
        {
            // With no lodeSiteOf supplied, every lode is refused as an unknown place.
            if (lodeSiteOf?.Invoke(o.TargetSystem, lode) is null) return OrderRefusal.UnknownPlace;
            if (workedLode(o.TargetSystem, lode)) return OrderRefusal.TooMany;
        }
        return OrderRefusal.None;
    }
}
