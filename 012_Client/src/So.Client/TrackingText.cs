/*
 * Builds one status line from the client's latest track notice and trace result. A "was tracked"
 * notice shows first, for under 20 seconds; otherwise a trace result up to 30 seconds old is
 * turned into a localised message by its outcome, and anything older or unlisted gives null.
 */
using So.Contracts;
using So.ClientCore;
using So.UI;

namespace So.Client;

/// <summary>The status line for the most recent track results, or null when nothing
/// reportable has happened recently (30 s for a trace result, 20 s for the
/// "was tracked" notice).</summary>
static class TrackingText
{
    public static string? Line(GameClient online)
    {
        // One reading of the clock, so both time windows are measured from the same instant.
        var now = DateTime.UtcNow;
        if (online.LastTrackNotice is { Code: TrackNoticeCode.WasTracked } &&
            now - online.LastTrackNoticeAt < TimeSpan.FromSeconds(20))
        {
            return Loc.T("Someone tried to trace your jump; your interference jammed it");
        }

        // The trace window keeps a result exactly 30 seconds old; only an older one gives null.
        if (online.LastTrace is not { } trace ||
            now - online.LastTraceAt > TimeSpan.FromSeconds(30))
        {
            return null;
        }

        // Completed and Refreshed name every leg through SystemName, so two legs read "first →
        // second".
        return trace.Outcome switch
        {
            TrackOutcomeCode.Completed or TrackOutcomeCode.Refreshed =>
                Loc.F("Traced: {0} jumped to {1}", trace.ShipName,
                    string.Join(" → ", trace.Legs.Select(online.SystemName))),
            TrackOutcomeCode.Jammed => Loc.F("Trace on {0} jammed: its interference was stronger", trace.ShipName),
            TrackOutcomeCode.Scrambled => Loc.F("Trace on {0} failed: strong gravity scrambled the wake", trace.ShipName),
            TrackOutcomeCode.Expired => Loc.T("Too late to trace: the wake has faded"),
            TrackOutcomeCode.NotWitnessed => Loc.T("You did not see that jump"),
            TrackOutcomeCode.NoSkill => Loc.T("Tracing a jump needs FTL Analysis"),
            TrackOutcomeCode.WrongRelation => Loc.T("Cannot trace now"),
            TrackOutcomeCode.Lost => Loc.T("The trace broke off"),
            _ => null,
        };
    }
}
