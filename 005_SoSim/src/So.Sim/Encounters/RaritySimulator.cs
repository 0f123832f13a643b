/*
 * Estimates how often anomalies reach pilots by replaying Director.Accrue over many simulated
 * accounts in five-minute steps and counting reveals per day. Simulate plays each pilot through a
 * warm-up week plus the measured days, then turns the counts into a Row that WithinTarget checks
 * against the Targets entry with the same hours. Report runs the whole target table in Near and
 * adds eight-hour rows for Protected and Deep.
 */
namespace So.Sim.Encounters;

/// <summary>Measures the anomaly cadence by running the director over simulated pilots.</summary>
public static class RaritySimulator
{
    /// <summary>The rarity targets by hours played a day: the expected anomalies
    /// a day and the chance of at least one.</summary>
    public static readonly (double Hours, double Expected, double AtLeastOne)[] Targets =
    {
        (1.0, 0.26, 0.26),
        (3.0, 0.60, 0.55),
        (5.0, 0.86, 0.71),
        (8.0, 1.14, 0.84),
        (12.0, 1.30, 0.88),
    };

    /// <summary>The acceptance, stated once: within 30% on the mean and twelve
    /// points on the chance.</summary>
    public const double ExpectedTolerance = 0.30;
    public const double ChanceTolerance = 0.12;

    public sealed record Row(double Hours, EncounterRegion Region,
        double Expected, double AtLeastOne, int MaxInADay,
        double TargetExpected, double TargetAtLeastOne)
    {
        /// <summary>
        /// The mean passes within a share of its target and the chance within absolute points: at
        /// five hours the mean may lie from 0.602 to 1.118 and the chance from 0.59 to 0.83.
        /// </summary>
        public bool WithinTarget =>
            Math.Abs(Expected - TargetExpected) <= ExpectedTolerance * TargetExpected
            && Math.Abs(AtLeastOne - TargetAtLeastOne) <= ChanceTolerance;
    }

    public static Row Simulate(double hours, EncounterRegion region, int pilots = 400, int days = 60,
        ulong seed = 0x5EEDE1)
    {
        long total = 0, withOne = 0;
        int max = 0;
        // Eight hours gives 96 spans of 300 seconds, played back to back from the start of each
        // day.
        var spans = (int)Math.Round(hours * 12);   // five-minute spans
        for (var p = 0; p < pilots; p++)
        {
            // Each pilot starts with twenty-five blocks banked.
            var a = new EncounterAccount { Blocks = 25 };
            var open = false;
            long openedAt = 0;
            for (var d = 0; d < 7 + days; d++)
            {
                var day = 86400L * (d + 1);
                var today = 0;
                for (var i = 0; i < spans; i++)
                {
                    var now = day + (i + 1) * 300;
                    // An open anomaly closes once a block has been gained since it was shown,
                    // which frees the next reveal.
                    if (open && a.Blocks - openedAt >= 1)
                    {
                        open = false;
                        a.ClosedAt = now;
                    }
                    var pilot = (ulong)p;
                    Director.Accrue(a, 300, now, region, open,
                        (serial) => SplitMix.Mix(seed, pilot, (ulong)serial));
                    // A reveal needs the due flag, nothing open, fewer than two entries in Shown,
                    // and a block gained since it fell due.
                    var wasDue = a.Due && !open && a.Shown.Count < 2
                        && a.Blocks - a.DueBlock >= 1;
                    if (wasDue)
                    {
                        a.Due = false;
                        a.Shown.Add(now);
                        a.ShownBlock = a.Blocks;
                        open = true;
                        openedAt = a.Blocks;
                        today++;
                    }
                }
                if (d < 7) continue;   // the first week is not counted
                total += today;
                if (today > 0) withOne++;
                max = Math.Max(max, today);
            }
        }
        // Hours missing from Targets leave both targets at zero.
        var target = Targets.FirstOrDefault(t => Math.Abs(t.Hours - hours) < 1e-9);
        var pilotDays = (double)pilots * days;
        return new Row(hours, region, total / pilotDays, withOne / pilotDays, max, target.Expected, target.AtLeastOne);
    }

    public static IReadOnlyList<Row> Report(ulong seed = 0x5EEDE1)
    {
        var rows = Targets.Select(t => Simulate(t.Hours, EncounterRegion.Near, seed: seed)).ToList();
        rows.Add(Simulate(8, EncounterRegion.Protected, seed: seed));
        rows.Add(Simulate(8, EncounterRegion.Deep, seed: seed));
        return rows;
    }
}
