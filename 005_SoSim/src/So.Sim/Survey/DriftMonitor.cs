using System;

namespace So.Sim.Survey;

/// <summary>
/// Tachyon drift (§18.4.4): the alarm monitor's pure reading and band rules.
/// </summary>
public static class DriftMonitor
{
    /// <summary>The green band's top edge as a fraction of node time (§18.4.4).</summary>
    public const double GreenMax = 0.15;

    /// <summary>The alarm band opens above this; the band between green and here is amber.</summary>
    public const double AlarmAbove = 0.25;

    /// <summary>One recalibration step, as a fraction of node time.</summary>
    public const double Step = 0.15;

    /// <summary>The scale ceiling.</summary>
    public const double MaxScale = 1.3;

    /// <summary>
    /// The scale-weighted mean of remaining/full over the lines whose values are all positive, minus 1.
    /// Null when no line counts.
    /// </summary>
    public static double? Reading(System.Collections.Generic.IEnumerable<(double Remaining, double Full, double Scale)> lines)
    {
        var weight = 0.0;
        var reading = 0.0;
        foreach (var (remaining, full, scale) in lines)
        {
            // A line with any non-positive value neither weighs nor reads, so it cannot drag the
            // mean or cause a division by zero.
            if (full <= 0 || scale <= 0 || remaining <= 0)
            {
                continue;
            }

            weight += scale;
            // Lines (120, 100, 1) and (90, 100, 3) give weight 4 and sum 1.2 + 2.7 = 3.9. The mean
            // is 0.975, so the reading is −0.025, which is green.
            reading += scale * (remaining / full);
        }

        // Null when no line counts; BandOf turns that into None, and NextScale then holds the
        // scale.
        return weight <= 0 ? null : reading / weight - 1;
    }

    /// <summary>The band (§18.4.4): green at r ≤ 0.15, amber above it, alarm above 0.25.</summary>
    public static DriftBand BandOf(double? reading) => reading is not { } r ? DriftBand.None
        : r > AlarmAbove ? DriftBand.Alarm
        : r > GreenMax ? DriftBand.Watch
        : DriftBand.Green;

    /// <summary>
    /// The next network recalibration scale (§18.4.4.5): one 0.15 step down while green, one step up on
    /// alarm, held otherwise — clamped between 1 and the ceiling.
    /// </summary>
    public static double NextScale(double scale, DriftBand band) => band switch
    {
        DriftBand.Green => Math.Max(1, Math.Round(scale - Step, 6)),
        DriftBand.Alarm => Math.Min(MaxScale, Math.Round(scale + Step, 6)),
        _ => scale,
    };
}
