using So.Sim.Skills;

namespace So.Sim.Survey;

public static partial class Sensors
{
    /// <summary>The fit's strongest scanner, or null when it carries none.</summary>
    public static ScannerSpec? Best(Fitting.Fit fit)
    {
        ScannerSpec? best = null;
        foreach (var m in fit.Modules)
            if (Scanner(m.Module) is { } s && (best is null || s.Strength > best.Value.Strength))
                best = s;
        return best;
    }

    /// <summary>The fit's scan strength: its strongest scanner's output under the fit's power,
    /// 0 without a scanner.</summary>
    public static double Strength(Fitting.Fit fit) =>
        Best(fit) is { } s ? fit.Scaled(Strength(s, SensorSkills.None)) : 0d;

    /// <summary>How far a deep scan reaches in metres: the strongest scanner's deep-scan reach
    /// under the fit's power, for a pilot trained in deep scanning; 0 otherwise.</summary>
    public static double DeepScanRange(Fitting.Fit fit, SkillSet skills) =>
        Best(fit) is { } s && skills.Rank(HiddenSites.DeepScanningId) >= 1 ? fit.Scaled(s.DeepScanKm * 1000d) : 0d;
}
