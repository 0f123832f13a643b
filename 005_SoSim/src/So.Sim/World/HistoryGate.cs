using So.Sim.History;
using So.Sim.Survey;

namespace So.Sim.World;

/// <summary>
/// How far a world has gone when it speaks of the past: which of
/// its anchor pins carry history, and which peoples are hidden.
/// </summary>
public sealed record HistoryGate(
    Func<StarSystem, IReadOnlySet<int>> GatedPins,
    IReadOnlySet<int> HiddenPeoples,
    IReadOnlySet<string>? HeldBack = null)
{
    /// <summary>
    /// The gate for a surveyed world: the hidden-site verdicts on every
    /// anchor pin and hidden people.
    /// </summary>
    public static HistoryGate From(Galaxy galaxy, HistoryRecord history,
        ulong salt)
    {
        // Hidden peoples are worked out once here, with the same salt later passed to each pin
        // placement, so the gate and its pins agree.
        var hidden = HiddenSites.HiddenPeoples(galaxy, history, salt);
        // GatedPins re-places sites on every call, uncached; pins with HistorySite zero are
        // dropped, and HeldBack stays null.
        return new HistoryGate(
            sys => HiddenSites.Place(galaxy, sys,
                    HistoricSites.Place(sys, history), hidden, salt)
                .Where(s => s.HistorySite != 0)
                .Select(s => s.HistorySite)
                .ToHashSet(),
            hidden);
    }
}
