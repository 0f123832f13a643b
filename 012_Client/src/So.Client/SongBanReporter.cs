using So.Contracts;
using So.ClientCore;

namespace So.Client;

/// <summary>
/// Reports per-machine song verdicts to the server. Each unreported verdict goes up
/// through the bug report command in the music category; an accepted one is marked
/// reported, a refused one is tried again after <see cref="RetrySeconds"/>.
/// </summary>
internal sealed class SongBanReporter
{
    public const double RetrySeconds = 660;

    const string Category = "music";

    /// <summary>Reports the next verdict, if any. Does nothing without an audio
    /// director; without a game client the pending wait is cleared.</summary>
    public void Tick(AudioDirector audio, GameClient? online, double now)
    {
        if (audio == null) return;
        // Skips building a link when there is nothing to send. A pending wait still goes through
        // so it can resolve or clear.
        if (_awaiting is null && !audio.Settings.Unreported.Any()) return;
        Tick(audio, online == null ? null : new ClientLink(online), now);
    }

    /// <summary>The testable core, with the source and link as seams.</summary>
    public void Tick(ISongBanSource source, ISongBanLink? link, double now)
    {
        if (_awaiting is { } awaiting)
        {
            // The response lands here once the server has decided. A link that has
            // gone away clears the wait, so the report is sent again once back online.
            if (link is null || !link.Online) { _awaiting = null; return; }
            var receipt = link.LastReceipt;
            // Only a receipt object different from the one held before sending counts as the
            // answer.
            if (receipt is null || ReferenceEquals(receipt, _before)) return;
            _awaiting = null;
            if (receipt.Accepted)
            {
                source.Settings = source.Settings.WithReported(awaiting.Song, awaiting.Verdict);
                source.SaveSettings();
            }
            else _nextTry = now + RetrySeconds;
            return;
        }

        if (now < _nextTry || link is null || !link.Online) return;
        if (!source.Settings.Unreported.Any()) return;

        // One verdict per tick, the first in the unreported list.
        var (song, first) = source.Settings.Unreported.First();
        var ban = source.BanOf(song, link.Pilot, DateTime.UtcNow);
        if (ban is null)
        {
            // With no ban left to describe, the verdict is simply marked reported.
            source.Settings = source.Settings.WithReported(song, first);
            source.SaveSettings();
            return;
        }

        _before = link.LastReceipt;
        // If sending fails, nothing is awaited and the next tick tries again without the retry
        // wait.
        if (link.SendReport(SongBans.Describe(ban with { Verdict = first }), Category))
            _awaiting = (song, first);
    }

    (string Song, SongVerdict Verdict)? _awaiting;
    CommandReceipt? _before;
    double _nextTry;

    /// <summary>The link over a live game client.</summary>
    sealed class ClientLink : ISongBanLink
    {
        readonly GameClient _client;

        public ClientLink(GameClient client) => _client = client;

        /// <summary>
        /// Counts as online only once the server's welcome has arrived.
        /// </summary>
        public bool Online => _client.Welcome != null;
        /// <summary>
        /// A missing own name is passed as an empty pilot.
        /// </summary>
        public string Pilot => _client.OwnName ?? "";
        public CommandReceipt? LastReceipt => _client.LastReceipt;

        public bool SendReport(string description, string category)
            => _client.SendBugReport(description, Array.Empty<byte>(), category, null, "", "");
    }
}
