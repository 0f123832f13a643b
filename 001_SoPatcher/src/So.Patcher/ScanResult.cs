using So.Catalog;

namespace So.Patcher;

/// <summary>Where a read-only scan of the content folder stands.</summary>
public enum ScanOutcome { UpToDate, Play, Unsigned, Offline, UpdateAvailable, NeedsClientUpdate, Failed }

/// <summary>Read-only answer to what this content folder needs against the published build.</summary>
public sealed record ScanResult(
    ScanOutcome Outcome,
    ContentManifest? Manifest,
    ContentManifest? Installed,
    string Message,
    IReadOnlyList<ContentFile> Needed,
    IReadOnlyList<string> Stale,
    DateTime? LastVerified,
    TimeSpan Took)
{
    /// <summary>
    /// This is the same set as PatchResult.Playable. Offline counts as playable, while
    /// UpdateAvailable and Unsigned do not.
    /// </summary>
    public bool Playable => Outcome is ScanOutcome.UpToDate or ScanOutcome.Play or ScanOutcome.Offline;

    /// <summary>Download size of <see cref="Needed"/>, counting files with the same content once.</summary>
    public long NeededBytes => Needed.GroupBy(f => f.Sha256).Sum(g => g.First().Size);

    /// <summary>Signed manifest bytes and install stamps captured by the scan.</summary>
    internal byte[]? Signed { get; init; }
    /// <summary>
    /// Signed and Stamps are init-only with no record parameter, so both stay null unless set when
    /// the result is created.
    /// </summary>
    internal IReadOnlyDictionary<string, InstallState.FileStamp>? Stamps { get; init; }

    /// <summary>Number of files repaired.</summary>
    public int Repaired { get; init; }
}

/// <summary>Progress of a running patch: current phase, byte totals and rate, and which
/// files are downloading right now with each one's position.</summary>
public sealed record PatchSnapshot(
    string Phase,
    long TotalBytes,
    long DoneBytes,
    double BytesPerSecond,
    int FilesTotal,
    int FilesDone,
    IReadOnlyList<(string Rel, long Done, long Size)> Active);
