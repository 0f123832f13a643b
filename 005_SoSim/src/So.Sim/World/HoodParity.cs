namespace So.Sim.World;

/// <summary>
/// The failsafe's parity floor, counted over the patch it already trusts.
/// Quarter figures are sqrt area, so a parity expectation follows density:
/// 80 in a 100k galaxy is 57 in a 50k galaxy.
/// </summary>
public static class HoodParity
{
    /// <summary>
    /// The parity floor scales with the square root of the asked system count and is 0 only when
    /// the galaxy has no plan.
    /// </summary>
    public static int Hood(Galaxy galaxy)
    {
        GalaxyPlan? plan = galaxy.Plan; if (plan is null) { return 0; }
        // This is never below 1, so a tiny plan still counts. For example, 25,000 asked systems
        // gives 80 × 0.5 = 40.
        return Math.Max(1, (int)Math.Round(
            80d * Math.Sqrt(plan.AskedSystems / 100_000d)));
    }

    public static int NearWeb(Galaxy galaxy, uint system, int hood)
    {
        GalaxyPlan? plan;
        // This gives -1 when hood is 0, there is no plan, the open band is past hood, or the web
        // is outside the origin range.
        return hood > 0 && (plan = galaxy.Plan) is not null && galaxy.OpenBand(system) <= hood
            && galaxy.WebOf(system) is var web && web >= 0 && web < plan.Origins.Length
            ? web : -1;
    }

    public static int[] Caps(Galaxy galaxy, IEnumerable<uint> placed)
    {
        int hood = Hood(galaxy);
        if (hood == 0) { return null!; }
        var counts = new int[galaxy.Plan!.Origins.Length];
        foreach (uint id in placed)
        {
            int web = NearWeb(galaxy, id, hood);
            if (web >= 0) { counts[web]++; }
        }
        int minimum = counts.Min();
        // The cap is at least one over the smallest web's count and grows 15% once that wins out.
        // For example, a minimum of 0 gives 1, 10 gives 11, and 40 gives 46.
        int cap = Math.Max(minimum + 1, (int)Math.Floor(minimum * 1.15));
        // A null result means no web is over the cap, and Tally admits everything then.
        return counts.All(x => x <= cap) ? null! : counts.Select(_ => cap).ToArray();
    }

    /// <summary>
    /// A pull's running tally against per-web ceilings. Every placement pass
    /// shares this. A null cap set admits all.
    /// </summary>
    public sealed class Tally(Galaxy galaxy, int[] caps)
    {
        private readonly int _hood = Hood(galaxy);
        private readonly int[] _taken = new int[galaxy.Plan?.Origins.Length ?? 0];

        public bool Take(uint system)
        {
            int web; if (caps is null || (web = NearWeb(galaxy, system, _hood)) < 0)
            { return true; }
            // Systems outside every web's hood were admitted above and never count against a cap.
            if (_taken[web] >= caps[web]) { return false; }
            _taken[web]++;
            return true;
        }
    }
}
