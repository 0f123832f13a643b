namespace So.Sim.Survey;

public static partial class LatentLodes
{
    /// <summary>Picks the latent lodes to reveal this quarter, in their order.</summary>
    /// <param name="pending">Unrevealed lodes, in any order.</param>
    /// <param name="tonnesLeft">A lode's remaining tonnes, 0 or less when someone else has it now.</param>
    /// <param name="launch">The web's cumulative launch tonnes.</param>
    /// <param name="visible">The web's tonnes already carried by visible lodes.</param>
    /// <param name="thisQuarter">What has already been revealed this quarter.</param>
    /// <param name="scale">A scale factor on the shares.</param>
    /// <returns>What to reveal: nothing unless the floor is short, otherwise lodes up to the quarter's rate.</returns>
    public static IReadOnlyList<LatentLode> Reveal(IReadOnlyList<LatentLode> pending,
        Func<LatentLode, double> tonnesLeft, double launch, double visible, double thisQuarter,
        double scale = 1.0)
    {
        var revealed = new List<LatentLode>();
        // Budget left this quarter. With launch 1000 and scale 1 it is 100; with 40 already
        // revealed, 60. Clamped at 0, so an overspent quarter reveals nothing past the
        // first-reveal case.
        var rate = Math.Max(0, QuarterShare * scale * launch - thisQuarter);
        // Shortfall below the floor, for example 350 - 300 visible = 50. A site is taken whenever
        // any shortfall remains, so the last one may overshoot it.
        var holeOpen = Math.Max(0, FloorShare * scale * launch - visible);
        foreach (var site in pending.OrderBy(l => l.Order))
        {
            if (holeOpen <= 0) break;
            var left = tonnesLeft(site);
            if (left <= 0) continue; // someone else has it now
            if (left > rate)
            {
                // Too heavy for what is left of this quarter. The first reveal of a quarter
                // goes through anyway; otherwise it waits.
                if (revealed.Count == 0 && thisQuarter <= 0) revealed.Add(site);
                // Break, not continue: a lighter site later in order never jumps ahead of a heavy
                // one.
                break;
            }
            revealed.Add(site);
            rate -= left; // left, not rate: a small site leaves most of the quarter unspent
            holeOpen -= left;
        }
        return revealed;
    }
}
