using So.Sim.Fitting;
using So.Sim.Skills;
using So.Sim.Survey;
using So.Sim.World;
using static So.ClientCore.ClientText;

namespace So.ClientCore;

/// <summary>
/// The Scan control as the player sees it: a verb, and when a scan
/// completes, what to do about what came back.
///
/// The client has no idea what is around it, and were the button
/// always "Scan" there would be nothing to tell whether that press
/// did anything. The server ignores a repeat with the same read and
/// the same gear, so the label is the whole of the affordance: you
/// see it change and you know you have what there is to be had.
/// </summary>
public readonly record struct ScanView(ScanOffer Offer, bool Deep, string? Hint = null)
{
    /// <summary>
    /// A complete scan shows no button at all rather than a
    /// permanently dead one.
    /// </summary>
    public bool ShowButton => Offer != ScanOffer.Complete;

    /// <summary>
    /// Every offer but Again reads plain Scan.
    /// </summary>
    public string ButtonLabel => Offer == ScanOffer.Again
        ? T("Scan again")
        : T("Scan");
}

/// <summary>
/// What a scan can reach: the sensor picture's band plus the three
/// skills the ladder reads. The same function the sim's `scan`
/// handler uses, a client needs to predict. One implementation
/// rather than two that could disagree, which would be the scan
/// service showing a page the server contradicts.
///
/// <see cref="Beats"/> is the whole decision: a repeat is worth
/// sending only when the gear is higher, because the server ignores
/// one that is not and a press that does nothing must not read as a
/// working button.
/// </summary>
public readonly record struct ScanGear(
    int Band, int DeepScanning, int PlanetarySurvey, int HazardNavigation)
{
    /// <summary>
    /// These skill keys must match the ones the sim's ladder reads, or the prediction drifts from
    /// the server.
    /// </summary>
    public static ScanGear Of(Fit fit, SkillSet skills) => new(
        (int)SensorPicture.Band(fit),
        skills.LiveRank("survey.deep_scanning"),
        skills.LiveRank("survey.planetary_survey"),
        skills.LiveRank("flight.hazard_navigation"));

    /// <summary>
    /// Any single field higher is enough, even if others are lower, so two gears can each beat the
    /// other. Equal gear never beats, matching the server ignoring that repeat.
    /// </summary>
    public bool Beats(ScanGear then)
        => Band > then.Band || DeepScanning > then.DeepScanning
            || PlanetarySurvey > then.PlanetarySurvey
            || HazardNavigation > then.HazardNavigation;
}
