/*
 * Works out automatic scanning settings from the ship's fit and skills: how many scans run side by
 * side, whether deep scanning runs, which grid cell a point is watched in and how many cells are
 * watched. It also checks sensor filters before they are stored and tests rocks and ships against
 * a filter's channel. A channel that a match method does not handle matches nothing.
 */
using So.Sim.Fitting;
using So.Sim.Mining;
using So.Sim.Skills;
using So.Sim.World;

namespace So.Sim.Survey;

public static class AutoScan
{
    public const int AutoDeepRank = 2;
    public const double PointCell = 1;
    public const int WantedRank = 5;

    public static int Parallel(SensorBand band, int fieldSurvey)
    {
        // The deep band runs no parallel scans. Other bands start from the band's own value and
        // gain one at field survey rank 3 and another at rank 5, so a band value of 2 at rank 5
        // gives 4.
        if (band == SensorBand.Deep) return 0;
        int p = (int)band;
        if (fieldSurvey >= 3) p++;
        if (fieldSurvey >= 5) p++;
        return p;
    }
    public static int Parallel(Fit fit, SkillSet skills)
        => Parallel(SensorPicture.Band(fit), skills.Rank("survey.field"));

    /// <summary>
    /// Both the skill rank and a nonzero deep scan range from the fit are needed.
    /// </summary>
    public static bool Deep(Fit fit, SkillSet skills)
        => skills.Rank("survey.deep_scanning") >= AutoDeepRank
        && Sensors.DeepScanRange(fit, skills) > 0;

    // The watch cell a point falls in: at least 500 across, else the
    // deep scan range.
    public static (int, int) Cell(Vec2 at, double deepRange)
    {
        // With a deep range of 800, the point (1700, -100) falls in cell (2, -1). Floor keeps
        // negative coordinates in the lower cell instead of rounding toward zero.
        double d = System.Math.Max(500, deepRange * PointCell);
        return ((int)System.Math.Floor(at.X / d), (int)System.Math.Floor(at.Y / d));
    }

    /// <summary>
    /// Ranks 0 and 1 both give 3, and rank 4 gives 6.
    /// </summary>
    public static int WatchSize(int surveyAnalysis) => 3 + System.Math.Max(0, surveyAnalysis - 1);
    public static int WatchSize(SkillSet skills) => WatchSize(skills.Rank("survey.analysis"));

    // Settings that cannot be typed into meaning are refused at the
    // gate, never stored.
    public static bool Valid(SensorFilter f) => f.Channel switch
    {
        FilterChannel.Ore       => System.Enum.IsDefined((OreType)f.Value),
        FilterChannel.Family    => System.Enum.IsDefined((OreFamily)f.Value),
        FilterChannel.Tier      => f.Value <= 6,
        FilterChannel.HullClass => f.Value <= 3,
        FilterChannel.Hidden    => System.Enum.IsDefined((HiddenKind)f.Value),
        FilterChannel.Wrecks or FilterChannel.Lodes or FilterChannel.Phenomena
            or FilterChannel.Wanted => f.Value == 0,
        _ => false,
    };

    // The rock match over the ore the grid sees here, else over the
    // between-bed fallback (the sweep's own tier or family).
    public static bool RockMatches(SensorFilter f, OreType? ore, int sweepTier, int sweepFamily) => f.Channel switch
    {
        FilterChannel.Ore => ore == f.Ore,
        FilterChannel.Family => ore is OreType e
            ? Ores.Family(e) == f.Family
            : sweepFamily >= 0 && sweepFamily == (int)f.Family,
        FilterChannel.Tier => ore is OreType o
            ? Ores.Tier(o) == f.Tier
            : sweepTier >= 0 && sweepTier == f.Tier,
        FilterChannel.Lodes => ore is OreType l
            ? Lodes.IsLodeRock(l)
            : sweepTier == 2,
        _ => false,
    };

    public static bool ShipMatches(SensorFilter f, int sizeClass, bool tierRead, bool wantedRead) => f.Channel switch
    {
        FilterChannel.HullClass => tierRead && sizeClass == f.Class,
        FilterChannel.Wanted => wantedRead,
        _ => false,
    };
}
