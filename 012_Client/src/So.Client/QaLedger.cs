using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using So.ClientCore.Bot;

namespace So.Client;

/// <summary>What the ledger makes of a finding.</summary>
internal enum QaVerdict
{
    /// <summary>Never filed before: file it.</summary>
    New,
    /// <summary>Filed in an earlier run; seen for the first time in this one.</summary>
    Known,
    /// <summary>Seen again in this run: only counted.</summary>
    Counted,
}

/// <summary>
/// The QA explorer's memory in its folder: a running log (<see cref="LogPath"/>, the findings log
/// <see cref="BotReports"/> reads), every
/// signature ever filed with how often it was seen (filed.json, kept across runs, so one bug
/// is filed once), and a summary of the last run.
/// </summary>
internal sealed class QaLedger
{
    /// <summary>
    /// A null or missing filed.json leaves the ledger empty. Only a JsonException is caught here,
    /// so read errors from the file system still propagate out of the constructor.
    /// </summary>
    private readonly string _filedPath;
    private readonly string _summaryPath;
    private readonly Dictionary<string, int> _seen = new(StringComparer.Ordinal);
    private readonly HashSet<string> _thisRun = new(StringComparer.Ordinal);

    public QaLedger(string folder)
    {
        Directory.CreateDirectory(folder);
        LogPath = Path.Combine(folder, "qa_findings.log");
        _filedPath = Path.Combine(folder, "filed.json");
        _summaryPath = Path.Combine(folder, "summary.txt");
        try
        {
            if (File.Exists(_filedPath) && JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(_filedPath)) is { } filed)
                foreach (var (sig, n) in filed) _seen[sig] = n;
        }
        catch (JsonException e)
        {
            // The unreadable file is not deleted, but the next Consider rewrites it with whatever
            // this run counts.
            Console.Error.WriteLine($"Bot QA: {_filedPath} is unreadable ({e.Message}); starting a fresh ledger.");
        }
    }

    public string LogPath { get; }

    /// <summary>Signatures filed so far, this run and before.</summary>
    public int Filed => _seen.Count;

    public int SeenCount(string signature) => _seen.GetValueOrDefault(signature);

    public void Note(DateTimeOffset at, string line)
        => File.AppendAllText(LogPath, $"{at:yyyy-MM-dd HH:mm:ss}Z {line}{Environment.NewLine}");

    /// <summary>Counts the finding and says whether it is new, known from before, or a repeat.</summary>
    public QaVerdict Consider(QaFinding finding, DateTimeOffset at)
    {
        string sig = finding.Signature;
        // Both tests must run before the count below goes up. For example, a signature filed last
        // run and seen twice now gives Known first, then Counted.
        bool before = _seen.ContainsKey(sig);
        bool again = !_thisRun.Add(sig);
        _seen[sig] = SeenCount(sig) + 1;
        // The whole map is rewritten on every finding, so counts survive a run that ends abruptly.
        File.WriteAllText(_filedPath, JsonSerializer.Serialize(_seen));
        var verdict = again ? QaVerdict.Counted : before ? QaVerdict.Known : QaVerdict.New;
        // Only New is logged as FILED. Known and Counted both read DUPLICATE and differ only in
        // the count.
        Note(at, $"{(verdict == QaVerdict.New ? "FILED" : "DUPLICATE")} x{SeenCount(sig)} {QaText.ShortId(sig)} [{finding.Detector}] {finding.Window} | {finding.Situation.Key} | {finding.Message}");
        return verdict;
    }

    public void WriteSummary(DateTimeOffset at, IEnumerable<string> coverage)
    {
        var lines = new List<string> { $"QA summary {at:yyyy-MM-dd HH:mm:ss}Z", $"signatures this run: {_thisRun.Count}, filed in all: {_seen.Count}", "coverage:" };
        lines.AddRange(coverage.Select(c => "  " + c));
        lines.Add("seen this run:");
        lines.AddRange(_thisRun.OrderByDescending(SeenCount).Select(s => $"  {s} x{SeenCount(s)}"));
        File.WriteAllLines(_summaryPath, lines);
    }
}

/// <summary>
/// Keeps the bot's reports to the host apart: one per <see cref="Spacing"/>, and none for
/// <see cref="Backoff"/> after the host refuses the bot control.
/// </summary>
internal sealed class QaHostPacer
{
    public static readonly TimeSpan Spacing = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan Backoff = TimeSpan.FromMinutes(30);

    /// <summary>
    /// MinValue lets the very first report through.
    /// </summary>
    private DateTimeOffset _next = DateTimeOffset.MinValue;

    public bool MaySend(DateTimeOffset now) => now >= _next;

    public void Sent(DateTimeOffset now) => Hold(now + Spacing);

    public void Refused(DateTimeOffset now) => Hold(now + Backoff);

    private void Hold(DateTimeOffset until)
    {
        // The hold only ever moves later. After a refusal at 10:00, a send at 10:05 would ask for
        // 10:07, but 10:30 stands.
        if (until > _next) _next = until;
    }
}
