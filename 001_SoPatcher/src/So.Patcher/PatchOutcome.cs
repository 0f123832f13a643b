/*
 * Four end states of a patch run, each pinned to an explicit number.
 */
namespace So.Patcher;

public enum PatchOutcome
{
    UpToDate = 0,
    Offline = 1,
    NeedsClientUpdate = 2,
    Failed = 3,
}
