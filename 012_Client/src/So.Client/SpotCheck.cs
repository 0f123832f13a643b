using So.Sim.Fitting;

namespace So.Client;

/// <summary>
/// Whether a named module is legal on the named ship, before it is asked to,
/// so the fit editor can say so beside the name. A module the ship cannot
/// mount says why rather than offering a slot that is not there.
/// </summary>
internal sealed record ModuleSpot(
    string Socket,
    string Label,
    SpotVerdict Verdict,
    string Reason,
    FitError Error,
    string? Entry,
    Fit After,
    bool Holds)
{
    /// <summary>
    /// Any verdict other than Ok or Needs falls to the discard arm and shows as "[x]".
    /// </summary>
    public string Mark => Verdict switch
    {
        SpotVerdict.Ok => "[ok]",
        SpotVerdict.Needs => "[~]",
        _ => "[x]",
    };
}
