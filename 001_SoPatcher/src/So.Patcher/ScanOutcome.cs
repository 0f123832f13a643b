/*
 * Five end states of a scan; UpdateAvailable at 1 shifts Offline onward, so these numbers differ
 * from PatchOutcome's.
 */
namespace So.Patcher;

public enum ScanOutcome
{
    UpToDate = 0,
    UpdateAvailable = 1,
    Offline = 2,
    NeedsClientUpdate = 3,
    Failed = 4,
}
