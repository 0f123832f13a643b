using So.Contracts;
using So.Sim.Logistics;

namespace So.Client;

/// <summary>The carry contracts a pilot holds against how many they may hold: the base two,
/// one more for each rank of Contract Work.</summary>
internal static class RouteJobs
{
    /// <summary>
    /// Only jobs that JobRules counts as carry work are tallied. The cap is the base plus one per
    /// rank, so with two ranks of Contract Work it is BaseCarryContracts + 2.
    /// </summary>
    public static (int Carried, int Max) Carry(IReadOnlyList<JobInfo> jobs, int contractWork)
        => (jobs.Count(j => JobRules.IsCarry((JobKind)j.Kind, j.Item)), JobRules.BaseCarryContracts + contractWork);
}
