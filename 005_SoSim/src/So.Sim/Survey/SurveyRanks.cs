using So.Sim.Mining;
using So.Sim.Skills;

namespace So.Sim.Survey;

/// <summary>A surveyor's live ranks in the four survey specializations, and which pools
/// they care about.</summary>
public sealed record SurveyRanks(int Atmosphere, int Isotope, int Comet, int Exotic)
{
    public static SurveyRanks From(SkillSet s) => new(
        s.LiveRank(SurveyData.AtmosphereId),
        s.LiveRank(SurveyData.IsotopeId),
        s.LiveRank(SurveyData.CometId),
        s.LiveRank(SurveyData.ExoticId));

    /// <summary>Whether this surveyor wants a pool's stock read: any pool at Exotic rank 3,
    /// an isotope pool at Isotope rank 3, a comet pool at Comet rank 1.</summary>
    public bool WantsStock(PoolSite p) =>
        Exotic >= 3
        || (Isotope >= 3 && SurveyData.IsIsotopePool(p))
        || (Comet >= 1 && SurveyData.IsCometPool(p));

    /// <summary>
    /// Matches WantsStock's thresholds, plus atmosphere rank 1, which wants no stock read on its
    /// own.
    /// </summary>
    public bool WantsAny => Atmosphere >= 1 || Isotope >= 3 || Comet >= 1 || Exotic >= 3;

    /// <summary>
    /// All ranks 0, so it wants nothing.
    /// </summary>
    public static SurveyRanks None { get; } = new(0, 0, 0, 0);
}
