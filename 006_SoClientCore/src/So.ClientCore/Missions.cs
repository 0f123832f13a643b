/*
 * Describes one mission entry and derives its deadline state and its map systems from its fields.
 */
using So.Contracts;

namespace So.ClientCore;

public sealed record MissionEntry(
    string Id,
    MissionCategory Category,
    JobKindCode Kind,
    string Title,
    string What,
    JobGoal? Goal,
    string PlaceName,
    int Jumps,
    double CargoTonnes,
    int Cabins,
    int DataUnits,
    long SecondsLeft,
    double AllowedSeconds,
    long Reward,
    string Giver,
    int StepsDone,
    int StepsTotal,
    bool CanAbort,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<uint> Stopovers,
    string Desk = "",
    string DeskLine = "",
    bool Shared = false,
    string Note = "")
{
    /// <summary>
    /// SecondsLeft value for entries without a deadline.
    /// </summary>
    public const long NoDeadline = long.MaxValue;
    public bool HasDeadline => SecondsLeft != NoDeadline;
    /// <summary>
    /// The window is the larger of ten minutes and a quarter of the allowed time: allowed 4000 s
    /// gives 1000 s, allowed 1000 s gives 600 s.
    /// </summary>
    public bool Urgent => HasDeadline && SecondsLeft >= 0 && SecondsLeft <= Math.Max(600d, AllowedSeconds * 0.25);
    public bool Late => HasDeadline && SecondsLeft < 0;

    // Endpoint and any picked-up stopovers, each system once.
    public IEnumerable<uint> MapSystems =>
        (Goal is { } goal ? new[] { goal.System } : Array.Empty<uint>()).Concat(Stopovers).Distinct();
}
