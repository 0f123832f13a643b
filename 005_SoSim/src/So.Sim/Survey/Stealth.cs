using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.World;

namespace So.Sim.Survey;

/// <summary>The cargo-stealth channel (SPEC §14.15): a scan-rank fit listens on the same
/// scan contest as discovery, against the concealment a ship's fit carries — no cargo
/// prober, no new detection stat.</summary>
public static partial class Stealth
{
    /// <summary>Cargo concealment's strength cap, in the channel's own 0–1 terms.</summary>
    public const double MaxConcealment = 0.6;

    /// <summary>One scanner's contest, on the same rule as the scan's discovery read
    /// (SPEC §14.15), with the concealment scaled to points.</summary>
    public static bool CargoScanBeaten(double strength, double concealment) => ScanContest.Beats(strength, concealment * 100);

    /// <summary>The fit's concealment, as scan-model points.</summary>
    public static double GearPoints(global::So.Sim.Fitting.Fit fit) => Concealment(fit) * 100;
}
