using System.Globalization;
using System.Numerics;

namespace So.Sim.Logistics;

/// <summary>
/// Every authored story line, found by id, and the ids of the jobs and board offers its
/// steps become: a step's job is <c>story.{line}.{step}.{ending}.{serial}</c>, its offer
/// on a board <c>storyoffer.{line}.{step}</c>. A step's grade on the job is its verb's
/// bit, counted from one. The step builders below are the held verbs' common shapes.
/// </summary>
public static class StoryLines
{
    public const string JobPrefix = "story.";
    public const string OfferPrefix = "storyoffer.";
    /// <summary>The chapter of a step whose place is sensed rather than charted.</summary>
    public const string SensedPrefix = "Sensed";
    /// <summary>Items a story leaves aboard as a keepsake: they weigh what a blueprint does.</summary>
    public const string LightKeepPrefix = "keep.";

    private static IReadOnlyList<StoryLineDef>? _lines;

    /// <summary>Every line, in file order.</summary>
    public static IReadOnlyList<StoryLineDef> Lines => _lines ??=
    [
        .. WorldArcs.All, LongTick.Line, HullCameBack.Line, Lodger.Line, Choir.Line, TrophyRoad.Line,
        WakeGarden.Line, .. HistoryThreadLines.All, .. GearArcs.All, .. DarkSpine.All,
        Depreciation.Line, Depreciation.LienLine, SecondSour.Line, SunderedStandard.Line,
        CrownOfHulls.Line, CrownOfHulls.TitheLine, Overwinter.Line, Overwinter.WatchLine, Bell.Line, Auditor.Line,
        PirateOnboarding.Line, SaltmarshPaper.Line, Unsated.Line, Unshared.Line,
    ];

    public static StoryLineDef? Find(string id) => Lines.FirstOrDefault(l => l.Id == id);

    /// <summary>Whether a faction has a watchline that is a road.</summary>
    public static bool HasWatchline(string faction) => Lines.Any(l => l.People == faction && l.IsRoad);

    public static bool IsLightKeep(string item) => item.StartsWith(LightKeepPrefix, StringComparison.Ordinal);

    /// <summary>Whether some line hands this hull's pattern out, as its reward or a step's grant.</summary>
    public static bool AwardsPattern(string hull) =>
        Lines.Any(l => l.Reward == hull || l.Steps.Any(s => s.Rewards.Contains(hull)
            || s.Alternatives.Any(a => a.Grants?.Contains(hull) == true)));

    /// <summary>An intro step's job is a story job of the intro chain.</summary>
    public static bool IsIntro(string jobId) => IntroChain.IsIntro(jobId);

    public static string JobId(string line, int step, int ending, int serial) =>
        string.Create(CultureInfo.InvariantCulture, $"{JobPrefix}{line}.{step}.{ending}.{serial}");

    public static string OfferId(string line, int step) =>
        string.Create(CultureInfo.InvariantCulture, $"{OfferPrefix}{line}.{step}");

    /// <summary>A step job's line, step number and serial; null for any other id.</summary>
    public static (string Line, int Step, int Serial)? Parse(string jobId) =>
        Split(jobId) is var (line, step, _, serial) ? (line, step, serial) : null;

    /// <summary>A step job's line, step number and ending; null for any other id.</summary>
    public static (string Line, int Step, int Ending)? ParseBranch(string jobId) =>
        Split(jobId) is var (line, step, ending, _) ? (line, step, ending) : null;

    /// <summary>A board offer's line and step; null for any other id.</summary>
    public static (StoryLineDef Line, StoryStepDef Step)? OfferOf(string id)
    {
        if (!id.StartsWith(OfferPrefix, StringComparison.Ordinal)) return null;
        var rest = id[OfferPrefix.Length..];
        var dot = rest.LastIndexOf('.');
        return dot > 0 && int.TryParse(rest[(dot + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var step)
            && Find(rest[..dot]) is { } line && line.Steps.FirstOrDefault(s => s.Number == step) is { } st ? (line, st) : null;
    }

    private static (string Line, int Step, int Ending, int Serial)? Split(string jobId)
    {
        if (!jobId.StartsWith(JobPrefix, StringComparison.Ordinal)) return null;
        var parts = jobId[JobPrefix.Length..].Split('.');
        if (parts.Length < 4) return null;
        int Num(string s) => int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : -1;
        var (step, ending, serial) = (Num(parts[^3]), Num(parts[^2]), Num(parts[^1]));
        if (step < 0 || ending < 0 || serial < 0) return null;
        return (string.Join('.', parts[..^3]), step, ending, serial);
    }

    /// <summary>How long a step's job runs.</summary>
    public static TimeSpan TimeOf(StoryStepDef step) => TimeSpan.FromMinutes(step.Minutes);

    /// <summary>A verb's grade: its bit, counted from one.</summary>
    public static int GradeOf(StoryVerb verb) => BitOperations.TrailingZeroCount((ulong)verb) + 1;

    /// <summary>The verb a grade names, null when none does.</summary>
    public static StoryVerb? VerbOfGrade(int grade) =>
        grade is >= 1 and <= 64 && Enum.IsDefined((StoryVerb)(1UL << (grade - 1))) ? (StoryVerb)(1UL << (grade - 1)) : null;

    /// <summary>Hold in a place for the seconds, unseen by the count; the reading is the step.</summary>
    public static StoryStepDef VigilStep(int number, string chapter, string title, string text, string place,
        double seconds, double min, long cr, StepRules? rules = null) =>
        new(number, chapter, title, text, StoryVerb.Vigil, place, seconds, min, cr, Rules: rules);

    /// <summary>Drift in a place for the seconds with the ship's noise under the ceiling.</summary>
    public static StoryStepDef SilentStep(int number, string chapter, string title, string text, string place,
        double seconds, double coldCeiling, double min, long cr) =>
        new(number, chapter, title, text, StoryVerb.Silent, place, seconds, min, cr,
            Rules: new StepRules(SilentUnder: coldCeiling));

    /// <summary>Scan a target of the place for the seconds.</summary>
    public static StoryStepDef ScanStep(int number, string chapter, string title, string text, string place,
        string target, double seconds = 30, double min = 30, long cr = 0) =>
        new(number, chapter, title, text, StoryVerb.Scan, place, seconds, min, cr, Target: target);

    /// <summary>Cut the items out of a wreck of the place.</summary>
    public static StoryStepDef SalvageStep(int number, string chapter, string title, string text, string place,
        string item, double want, double min, long cr) =>
        new(number, chapter, title, text, StoryVerb.Salvage, place, want, min, cr, Target: item);

    /// <summary>Stay inside a hazard of the place for the seconds.</summary>
    public static StoryStepDef SurviveStep(int number, string chapter, string title, string text, string place,
        double seconds, double min, long cr) =>
        new(number, chapter, title, text, StoryVerb.Survive, place, seconds, min, cr);

    /// <summary>Be at the place when its watch opens.</summary>
    public static StoryStepDef WitnessStep(int number, string chapter, string title, string text, string place,
        double min, long cr) =>
        new(number, chapter, title, text, StoryVerb.Witness, place, 1, min, cr);

    /// <summary>Hold at the place for the seconds inside a recurring window of the period.</summary>
    public static StoryStepDef WindowStep(int number, string chapter, string title, string text, string place,
        double seconds, double period, double length, double min, long cr, StepRules? rules = null,
        IReadOnlyList<string>? grants = null) =>
        new(number, chapter, title, text, StoryVerb.Window, place, seconds, min, cr,
            Target: StoryVerbs.WindowTarget(period, length), Rules: rules, Grants: grants);
}
