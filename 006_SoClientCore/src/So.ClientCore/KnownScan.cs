using So.Sim.Survey;

namespace So.ClientCore;

/// <summary>
/// One body's last scan: its depth, whether it was taken remotely, when it was taken, and who first
/// charted the body.
/// </summary>
public readonly record struct KnownScan(ScanDepth Depth, bool Remote, DateTime ScannedUtc, string FirstChartedBy)
{
    /// <summary>How long since this body was scanned, against the client's UTC clock.</summary>
    public TimeSpan Age => DateTime.UtcNow - ScannedUtc;
}
