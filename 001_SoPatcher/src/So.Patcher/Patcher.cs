using System.Net.Http;
using System.Net.Security;
using So.Catalog;

namespace So.Patcher;

/// <summary>Everything the updater needs to know about one installation.</summary>
public sealed class PatchOptions
{
    /// <summary>Base URL the content is fetched from.</summary>
    public required string ContentUrl { get; init; }

    /// <summary>Public key the manifest signature is checked against.</summary>
    public required byte[] PublicKey { get; init; }

    /// <summary>
    /// This has no default and must be set at creation. ClientVersion is empty unless given.
    /// </summary>
    public required string ContentDir { get; init; }
    public string ClientVersion { get; init; } = "";

    /// <summary>Downloads in flight at once.</summary>
    public int Parallel { get; init; } = 6;

    public int Retries { get; init; } = 5;
    public TimeSpan Backoff { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>How long a download may go without receiving data.</summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Optional HttpClient to use instead of the default one.</summary>
    public HttpClient? Http { get; init; }

    /// <summary>Receives progress lines.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>Verify every installed file's content, not just its size.</summary>
    public bool VerifyAll { get; init; }
}

/// <summary>How a patch run ended.</summary>
public enum PatchOutcome { UpToDate, Play, Unsigned, Offline, NeedsClientUpdate, Failed }

/// <summary>What a patch run did and how it ended.</summary>
public sealed record PatchResult(
    PatchOutcome Outcome,
    ContentManifest Manifest,
    string Message,
    int BlobsDownloaded,
    long BytesDownloaded,
    long ResumedBytes,
    int Repaired,
    int Removed)
{
    /// <summary>Whether the content may be launched after this run.</summary>
    public bool Playable => Outcome is PatchOutcome.UpToDate or PatchOutcome.Play or PatchOutcome.Offline;
}
