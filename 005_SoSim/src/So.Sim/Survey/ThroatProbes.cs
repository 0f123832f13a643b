using System.Linq;
using So.Catalog;

namespace So.Sim.Survey;

/// <summary>
/// The throat-probe path's pure mechanics (§18.4.1): the NPC counter-scan rule, the reading schedule,
/// the probe's own flight, and the drone-link survival odds. No components or IO here.
/// </summary>
public static class ThroatProbes
{
    /// <summary>The throat probe ship (§18.4.1.6): an expendable core:ship craft in all six bins.</summary>
    public const string CraftId = "core:craft/throat_probe";

    /// <summary>Launch range: the port station only (§18.4.1.4).</summary>
    public const double LaunchReach = 3000;

    /// <summary>The probe's travel speed: a flat 250 m/s (§18.4.1.4).</summary>
    public const double Speed = 250;

    /// <summary>Seconds between successive rim readings (§18.4.1.4).</summary>
    public const int SecondReadingSeconds = 20;

    /// <summary>Survival odds per <c>remote.drone_link</c> rank, capped (§18.4.1.9).</summary>
    public const double SurvivalPerRank = 0.10;

    /// <summary>Survival caps at rank 5 (§18.4.1.9).</summary>
    public const double SurvivalCap = 0.5;

    /// <summary>The un-ranked sweep's timer granularity in seconds (§18.4.1.4).</summary>
    public const int CoarseSeconds = 600;

    /// <summary>Whether readings sell at this security: below 0.45 (§18.4.1.4 R2a).</summary>
    public static bool SoldAt(double security) => security < 0.45;

    /// <summary>The occupant's recorded scan class against a probe's outer rim (§18.4.1.5 O3).</summary>
    /// <remarks>3 = direction + anomalies + Layer 3; 2 = direction + anomalies; 1 = direction (Just Scan); 0 = nothing.</remarks>
    public static int ScanClass(int anomaly, SensorBand band, bool mk2)
        => anomaly >= 5 && band >= SensorBand.P2 && mk2 ? 3
           : anomaly >= 4 && band >= SensorBand.P2 ? 2
           : anomaly >= 3 || band >= SensorBand.P1 ? 1 : 0;

    /// <summary>The spread and cadence a scan class gives the exact timer (§18.4.1.5 O4); zero spread means exact.</summary>
    /// <remarks>Class 0 sweeps the un-ranked grid (§18.4.1.4).</remarks>
    public static (int SpreadSeconds, int CadenceSeconds) ScanSpread(int scanClass)
        => scanClass switch
        {
            0 => (1800, ThroatProbes.CoarseSeconds),
            1 => (900, 300),
            2 => (300, 60),
            _ => (0, 1),
        };

    /// <summary>
    /// An interval covering an exact time-left: symmetric within its spread but never past the roll, and
    /// stepped on the class cadence. <paramref name="maxSeconds"/> is the cache forecast's hull +
    /// Towing III bound (§18.4.1.5 O4a), never below <paramref name="left"/> (the truth always recalls).
    /// </summary>
    public static (long Minimum, long Maximum) ScanRange(long left, int scanClass, ulong seed, long maxSeconds = 8400)
    {
        // A non-positive time left gives (0, 0).
        if (left <= 0)
        {
            return (0, 0);
        }

        var (spread, cadence) = ScanSpread(scanClass);
        // Class 3 and above have zero spread, so the exact time is returned.
        if (spread == 0)
        {
            return (left, left);
        }

        // The top 53 bits of the seed make a fraction in [0, 1), so the offset lies in [0, 2 ×
        // spread).
        var offset = (long)(((seed >> 11) * (1.0 / (1UL << 53))) * 2 * spread);
        // The lower edge is floored to the cadence and not below 0. Because the offset is below 2
        // × spread, the upper edge always lies past left.
        var min = System.Math.Max(0, (left - offset) / cadence * cadence);
        // Left 1000, class 2 (spread 300, cadence 60), offset 150: the minimum floors 850 to 840.
        // The maximum rounds 1450 up to 1500, under the 8400 bound, giving (840, 1500).
        var max = System.Math.Min(System.Math.Max(maxSeconds, left), (left - offset + 2 * spread + cadence - 1) / cadence * cadence);
        // Lifting the maximum to left keeps the true value inside even when maxSeconds is smaller.
        return (min, System.Math.Max(max, left));
    }

    /// <summary>Anomaly I reads the timer exact (§18.4.1.5 O4).</summary>
    public static bool ExactTimer(int anomaly) => anomaly >= 1;

    /// <summary>Anomaly II reads the throat's mass limit (§18.4.1.5 O4).</summary>
    public static bool MassLimit(int anomaly) => anomaly >= 2;

    /// <summary>Anomaly III reads the throat's hazard exit profile (§18.4.1.4).</summary>
    public static bool ExitHazards(int anomaly) => anomaly >= 3;

    /// <summary>The survival odds from drone-link rank (§18.4.1.9): 10% per rank to 50%.</summary>
    public static double Survival(int droneLink) => System.Math.Min(SurvivalCap, SurvivalPerRank * System.Math.Max(0, droneLink));

    /// <summary>Rolls the survival odds: deterministic per ship and tick, never shipState (§42.7).</summary>
    public static bool Survives(int droneLink, uint ship, long tick)
        => new SplitMix(SplitMix.Mix(0x5052_4F42_4553_2121, ship, (ulong)tick)).NextDouble() < Survival(droneLink);

    /// <summary>What the throat-exit reading shows the ship: exact from anomaly I, else a coarse quantum.</summary>
    /// <remarks>Coarse readings round the truth down to 600-second steps, never below 600 (§18.4.1.4).</remarks>
    public static long ShownSeconds(long left, int anomaly)
        => ExactTimer(anomaly) ? left : left > 0 ? System.Math.Max(CoarseSeconds, left / CoarseSeconds * CoarseSeconds) : 0;

    /// <summary>Ticks for the probe's flight at its flat speed, rounded up (§18.4.1.4).</summary>
    public static int FlightTicks(double distance) => (int)System.Math.Ceiling(System.Math.Max(0, distance) / Speed * SimConstants.SimulationTickHz);
}
