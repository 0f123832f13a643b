namespace So.Sim.Survey;

/// <summary>A scanner-vs-hider scan contest's outcome, graded by
/// hider / scanner: below <see cref="ScanContest.Band"/> the scan picks
/// the hider up for sure (<c>Caught</c>); from the band up to a tie it
/// is a coin flip whose win chance ramps from 1 at the band edge down
/// to 0 at the tie (<c>Odds</c>); at or past a tie the hider stays
/// hidden (<c>Pass</c>).</summary>
public readonly record struct ScanOutcome(ScanResult Result, double Chance,
    double Scanner, double Hider)
{
    /// <summary>This scanner's own picture of the contest: hider / scanner
    /// (infinite against an empty scanner, exactly 1 at the tie edge).</summary>
    public double Ratio => Scanner > 0 ? Hider / Scanner : double.PositiveInfinity;

    /// <summary>Resolve a roll in [0, 1): an Odds contest is won when the
    /// roll lands under Chance; Pass and Caught ignore the roll entirely.</summary>
    public bool Found(double roll) => roll < Chance;
}

public static class ScanContest
{
    /// <summary>The band: Caught below Band * scanner (the band edge meets
    /// Odds at full chance).</summary>
    public const double Band = 0.8;

    // Tie-edge doubles wobble: "exactly at" is within a ratio of 1e-9.
    private const double Epsilon = 1e-09;

    public static ScanOutcome Outcome(double scanner, double hider)
    {
        // An empty or negative scanner never finds anything, and this return also avoids dividing
        // by zero.
        if (scanner <= 0) return new ScanOutcome(ScanResult.Pass, 0, scanner, hider);
        double ratio = hider / scanner;
        // Ties within the epsilon count as Pass.
        if (ratio >= 1 - Epsilon) return new ScanOutcome(ScanResult.Pass, 0, scanner, hider);
        // For example, a ratio of 0.9 gives a chance of (1 - 0.9) / 0.2 = 0.5. The clamp covers
        // ratios just under 0.8 that the epsilon lets in, which would otherwise exceed 1.
        if (ratio >= Band - Epsilon)
            return new ScanOutcome(ScanResult.Odds,
                Math.Clamp((1 - ratio) / (1 - Band), 0, 1), scanner, hider);
        // Well under the band, the hider is always found.
        return new ScanOutcome(ScanResult.Caught, 1, scanner, hider);
    }

    /// <summary>Binary form: a non-empty hider that at least matches the
    /// scanner beats it.</summary>
    public static bool Beats(double scanner, double hider) =>
        hider > 0 && hider >= scanner - Epsilon;
}
