using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Fitting;
using So.Sim.Skills;

namespace So.Sim.Survey;

/// <summary>A scanner module's raw output, hull-independent.</summary>
public readonly record struct ScannerSpec(
    ModuleSize Size,
    double DeepScanKm,
    double Strength);

/// <summary>
/// The sensor model: scanner specs by module, per-size scanner strength under the pilot's
/// skills, detection and scan range, and scan channel durations.
/// </summary>
public static partial class Sensors
{
    public const string SurveyScannerMk2 = "core:module/survey_scanner_mk2_s";

    /// <summary>
    /// These are base channel times before the survey.field speed-up. At 30 ticks per second, rank
    /// 1 or below gives 90 and 180 ticks. Rank 5 and above divides by 1.2, giving ceil(75) = 75 and
    /// 150 ticks.
    /// </summary>
    public const double ScanSeconds = 3.0;
    public const double DeepScanSeconds = 6.0;

    /// <summary>
    /// Ids match exactly and case-sensitively. A module missing here but whose BaseId is listed
    /// inherits that entry's size, with reach and strength multiplied by its SensorFactor. At
    /// factor 1.2, the mk2 gives 3.0 km and 19.68 strength. An exact id always wins over the base.
    /// </summary>
    static readonly Dictionary<string, ScannerSpec> Scanners = new(StringComparer.Ordinal)
    {
        ["core:module/survey_scanner_s"] = new(ModuleSize.S, 2.0, 10.0),
        [SurveyScannerMk2] = new(ModuleSize.S, 2.5, 16.4),
        ["core:module/sensor_suite_m"] = new(ModuleSize.M, 4.0, 26.0),
        ["core:module/sensor_suite_l"] = new(ModuleSize.L, 7.0, 51.0),
        ["core:module/sensor_array_xl"] = new(ModuleSize.XL, 12.0, 104.0),
        ["core:module/sensor_array_xxl"] = new(ModuleSize.XXL, 21.0, 206.0),
    };

    /// <summary>The raw output of a scanner module — its base for a derivative — or null if it scans nothing.</summary>
    public static ScannerSpec? Scanner(ModuleDef module) =>
        Scanners.TryGetValue(module.Id, out var spec)
            ? spec
            : module.BaseId is not null && Scanners.TryGetValue(module.BaseId, out var baseSpec)
                ? baseSpec with
                {
                    DeepScanKm = baseSpec.DeepScanKm * module.SensorFactor,
                    Strength = baseSpec.Strength * module.SensorFactor,
                }
                : null;

    /// <summary>The fit's local-detection distance in metres.</summary>
    public static double DetectionRange(Fitting.Fit fit) => fit.DetectionKm * 1000d;

    /// <summary>The share of detection left in an environment whose own detection factor is given,
    /// with the fit's counter modules (a sensor filter) trimming the clutter's cut.</summary>
    public static double ClutterFactor(Fitting.Fit fit, double environmentFactor) =>
        1 - ((1 - environmentFactor) * CounterModules.Combined(World.HazardResist.None, fit.Modules.Select(m => m.Module)).Clutter);

    /// <summary>
    /// Derivatives count as scanners, and unlike role detection, modules in internal sockets are
    /// included. This alone decides whether ScanRange is zero.
    /// </summary>
    public static bool HasScanner(Fitting.Fit fit) => fit.Modules.Any(m => Scanner(m.Module) is not null);

    /// <summary>
    /// Effective scan strength for one scanner under the pilot's skill set: the band's
    /// vertical axis.
    /// </summary>
    private static double Strength(ScannerSpec s, SensorSkills skills) => s.Strength * skills.StrengthFor(s.Size);

    /// <summary>
    /// The distance a deep scan can see out to: the fit's detection range, 0 without a
    /// detecting scanner.
    /// </summary>
    public static double ScanRange(Fitting.Fit fit) => HasScanner(fit) ? DetectionRange(fit) : 0d;

    /// <summary>
    /// Channel duration in ticks (30/s) for a scan, shortened 5% per survey.field rank
    /// above 1, up to four ranks.
    /// </summary>
    public static int ScanTicks(bool deep, Skills.SkillSet skills) =>
        (int)Math.Ceiling((deep ? DeepScanSeconds : ScanSeconds) * SimConstants.SimulationTickHz / (1 + 0.05 * Math.Clamp(skills.Rank("survey.field") - 1, 0, 4)));

    /// <summary>
    /// Deposit quantity reads as remaining ore at survey.analysis rank 2 or
    /// mining.prospecting rank 2.
    /// </summary>
    public static bool ShowsDepositSize(Skills.SkillSet skills) =>
        skills.Rank("survey.analysis") >= 2 || skills.LiveRank("mining.prospecting") >= 2;
}

/// <summary>
/// Per-size scanner strengths and sensor skill ranks for one pilot.
/// </summary>
public sealed record SensorSkills
{
    public const string SmallScanners = "survey.small_scanners";
    public const string MediumScanners = "survey.medium_scanners";
    public const string LargeScanners = "survey.large_scanners";
    public const string CapitalScanners = "survey.capital_scanners";
    public const string ShipScanningId = "survey.ship_scanning";
    public const string LongBaselineId = "survey.long_baseline";
    public const string SignatureMaskingId = "survey.signature_masking";
    public const string CloakHuntingId = "survey.cloak_hunting";
    public const string CloakingId = "survey.cloaking";
    public const string CloakTacticsId = "survey.cloak_tactics";

    /// <summary>
    /// Multipliers default to 1.0 so that None leaves raw scanner strength unchanged. From builds
    /// each one as 1 plus the skill stat.
    /// </summary>
    public double StrengthS { get; init; } = 1.0;
    public double StrengthM { get; init; } = 1.0;
    public double StrengthL { get; init; } = 1.0;
    public double StrengthXL { get; init; } = 1.0;
    public int CalibrationS { get; init; }
    public int CalibrationM { get; init; }
    public int CalibrationL { get; init; }
    public int CalibrationXL { get; init; }
    public int CounterSurveillance { get; init; }
    public int CloakHunting { get; init; }
    public double MaskingBonus { get; init; }
    public int SignatureMasking { get; init; }
    public double RunningDark { get; init; }
    public int CloakOperation { get; init; }
    public int CloakTactics { get; init; }
    public int ShipScanning { get; init; }
    public int LongBaseline { get; init; }

    /// <summary>All-zero skills: unscaled strengths, no calibration targeting.</summary>
    public static SensorSkills None { get; } = new();

    /// <summary>
    /// Every size above L, and any unlisted size, falls through to the XL multiplier.
    /// </summary>
    public double StrengthFor(ModuleSize size) => size switch
    {
        ModuleSize.S => StrengthS,
        ModuleSize.M => StrengthM,
        ModuleSize.L => StrengthL,
        _ => StrengthXL,
    };

    /// <summary>The calibration rank that targets <paramref name="size"/>.</summary>
    public int CalibrationFor(ModuleSize size) => size switch
    {
        ModuleSize.S => CalibrationS,
        ModuleSize.M => CalibrationM,
        ModuleSize.L => CalibrationL,
        _ => CalibrationXL,
    };

    /// <summary>Read from a skill set (live effect ranks); <see cref="None"/> when nothing applies.</summary>
    public static SensorSkills From(Skills.SkillSet skills)
    {
        var s = new SensorSkills
        {
            StrengthS = 1 + skills.Stat("scan_strength_s"),
            StrengthM = 1 + skills.Stat("scan_strength_m"),
            StrengthL = 1 + skills.Stat("scan_strength_l"),
            StrengthXL = 1 + skills.Stat("scan_strength_xl"),
            CalibrationS = skills.LiveRank(SmallScanners),
            CalibrationM = skills.LiveRank(MediumScanners),
            CalibrationL = skills.LiveRank(LargeScanners),
            CalibrationXL = skills.LiveRank(CapitalScanners),
            CounterSurveillance = skills.LiveRank("survey.counter_surveillance"),
            CloakHunting = skills.LiveRank(CloakHuntingId),
            MaskingBonus = skills.Stat("concealment"),
            SignatureMasking = skills.LiveRank(SignatureMaskingId),
            RunningDark = Limited(skills, "customs_concealment"),
            CloakOperation = skills.LiveRank(CloakingId),
            CloakTactics = skills.LiveRank(CloakTacticsId),
            ShipScanning = skills.LiveRank(ShipScanningId),
            LongBaseline = skills.LiveRank(LongBaselineId),
        };
        // Record equality compares every property. A skill set that changes nothing from the
        // defaults therefore returns the shared None instance instead of an equal copy.
        return s == None ? None : s;
    }

    // A stat clamped to its catalogue cap, keeping its sign.
    private static double Limited(Skills.SkillSet skills, string stat)
    {
        // The value is clamped in magnitude with its sign kept. With a cap of 0.3, −0.5 becomes
        // −0.3, and 0.2 passes unchanged.
        double v = skills.Stat(stat);
        return skills.Catalog.CapOf(stat) is (_, var limit) && Math.Abs(v) > limit
            ? Math.Sign(v) * limit
            : v;
    }
}
