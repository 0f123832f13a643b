using System.Collections.Generic;
using So.Contracts;

namespace So.ClientCore;

/// <summary>
/// The job's hand-in spot, as Sim reports it.
/// </summary>
public static class JobHandIn
{
    /// <summary>Where a job is handed over: its system, the body to meet
    /// it at, whether Sim has it ready there (<c>Ready</c>), and the
    /// target's name for that spot.</summary>
    public static (uint System, uint Body, bool Ready, string PlaceName) Place(JobInfo j) =>
        (j.ReadyAtSystem, j.ReadyAtBody, j.Ready,
         // Named only where it's the job's own target spot.
         j.ReadyAtBody == j.TargetBody && j.ReadyAtSystem == j.TargetSystem
             ? j.TargetName : "");

    /// <summary>The job is ready to hand in where the pilot is now: in
    /// this system, at this (non-zero) body.</summary>
    public static bool Ready(JobInfo j, uint system, uint body) =>
        body != 0 && j.Ready && j.ReadyAtSystem == system && j.ReadyAtBody == body;

    /// <summary>The first job ready to hand in right here, in list
    /// order, or null.</summary>
    public static JobInfo? FirstReadyHere(IEnumerable<JobInfo> jobs, uint system, uint body)
    {
        // Body 0 never counts as here, even for a job whose ReadyAtBody is 0.
        if (body == 0) return null;
        foreach (var j in jobs)
            if (Ready(j, system, body)) return j;
        return null;
    }
}
