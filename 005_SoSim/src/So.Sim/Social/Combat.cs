using System.Linq;
namespace So.Sim.Social;
/// Combat v1 (12a): the record a person's name carries. The shop grade counts it back;
/// the formulas do not read it.
public sealed class CombatRecord
{
    public double Points { get; set; }
    public int Kills { get; set; }
    public int Captures { get; set; }
    /// victim type key → when, for the repeat window. Bounded by real kills in a rolling day.
    public Dictionary<string, List<long>> Recent { get; init; } = new(StringComparer.Ordinal);
}

/// The seven grades (patch-keyed numbers up top).
public static class CombatGrades
{
    public static readonly string[] Names = ["Unmarked", "Blooded", "Hardened", "Feared", "Dreaded", "Widowmaker", "Ash-bringer"];
    public static readonly double[] Thresholds = [0, 10, 60, 250, 1000, 4000, 15000];
    public static readonly double[] StrengthBonus = [0, 0.1, 0.4, 2, 6, 15, 40];
    /// Fifth contact earns nothing: farming sells weak kills, a real second wave against one raider still pays.
    public static readonly double[] RepeatFactor = [1, 0.5, 0.25, 0.1, 0.0];
    public const long RepeatWindowSeconds = 86400;
    /// The line between ordinary grades and the OUTLYING: fleet-assembly gear will not sell
    /// below this grade (twelfth pass).
    public const int Feared = 3;

    /// Bounded: no row may pass the top threshold while another climbs.
    public static int GradeOf(double points)
    {
        // Thresholds must stay ascending. 59 points gives grade 1 and 60 gives grade 2. Negative
        // points stay at 0.
        int g = 0;
        while (g + 1 < Thresholds.Length && points >= Thresholds[g + 1]) g++;
        return g;
    }
    /// <summary>
    /// Out-of-range grades clamp to the nearest name instead of throwing.
    /// </summary>
    public static string NameOf(int grade) => Names[Math.Clamp(grade, 0, Names.Length - 1)];

    /// What the victim is worth: the hull's threat score on a steep tier curve; craft read zero.
    public static double Worth(So.Sim.Fitting.HullDef hull) => hull.IsCraft ? 0
        : So.Sim.Traffic.Threat.HullScore(hull) * Math.Pow(1.9, hull.Tier);

    /// Run after the tally. Returns the points it counted (0 = the window spoke) and records a capture.
    public static double Count(CombatRecord r, So.Sim.Fitting.HullDef victim, string victimKey, bool capture, long now)
    {
        // Snapshot the keys, because emptied entries are removed inside the loop and a dictionary
        // cannot change while its key view is enumerated.
        foreach (var k in r.Recent.Keys.ToArray())
        {
            // A timestamp exactly one window old already counts as expired.
            r.Recent[k].RemoveAll(t => now - t >= RepeatWindowSeconds);
            if (r.Recent[k].Count == 0) r.Recent.Remove(k);
        }
        if (!r.Recent.TryGetValue(victimKey, out var times)) r.Recent[victimKey] = times = [];
        // Earlier contacts in the window pick the factor: the first pays 1, the second 0.5, and
        // the fifth or later 0, held there by the clamp.
        var f = RepeatFactor[Math.Min(times.Count, RepeatFactor.Length - 1)];
        // Even a zero-paying contact is recorded, so farming keeps its own window full.
        times.Add(now);
        // Worth 20 on a third contact adds 20 × 0.25 = 5.
        var add = Worth(victim) * f;
        r.Points += add;
        if (capture) r.Captures++; else r.Kills++;
        return add;
    }
}
