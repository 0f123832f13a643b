using System.Collections.Generic;
using So.Contracts;
using So.Sim.Logistics;

namespace So.ClientCore;

/// <summary>
/// Which among the given jobs the views show first: the first job in the
/// given order that is neither shared nor an offered story-line row;
/// failing that, the first offered row, then the first shared one.
/// </summary>
public static class JobFocus
{
    public static JobInfo? Pick(IReadOnlyList<JobInfo> jobs)
    {
        JobInfo? offered = null;
        JobInfo? shared = null;
        foreach (var j in jobs)
        {
            // Shared is checked before Offered, so a shared offered row counts as shared and ranks
            // last.
            if (j.Shared) { shared ??= j; continue; }
            if (Offered(j)) { offered ??= j; continue; }
            return j;
        }
        // An empty list, or one with only offered and shared rows, yields the first offered row,
        // else the first shared one, else null.
        return offered ?? shared;
    }

    /// <summary>An offered row is a question, not the current mission.</summary>
    public static bool Offered(JobInfo j) =>
        // Every story-line row outside the intro chain is an offer.
        StoryLines.Parse(j.Id) != null && !IntroChain.IsIntro(j.Id);
}
