using System.Globalization;

namespace So.ClientCore.Bot;

/// <summary>
/// One entry from QA's findings log (<c>qa_findings.log</c>), re-read as it grows.
/// </summary>
public sealed record BotReport(string Time, string Detector, string Window,
                               string Situation, string Message, int Seen, string? Screenshot);

public sealed class BotReports
{
    /// <summary> Minimum seconds between two reads of the log. </summary>
    public const double RefreshSeconds = 5;

    /// <summary> Every filed report, newest first. </summary>
    public IReadOnlyList<BotReport> Filed { get; private set; } = [];

    /// <summary> Entries QA folded into an earlier report instead of writing them. </summary>
    public int DuplicatesSkipped { get; private set; }

    /// <summary> Entries QA's limit skipped. </summary>
    public int LimitSkipped { get; private set; }

    public string LogPath { get => Path.Combine(_folder, "qa_findings.log"); }

    public BotReports(string folder)
    {
        _folder = folder;
        // Starting at double.MinValue makes the first Refresh always pass the throttle, whatever
        // clock value it is given.
        _readAt = double.MinValue;
        Filed = [];
    }

    /// <summary>
    /// Read the log when its last-write stamp has changed since the last read, at most once every
    /// <see cref="RefreshSeconds"/>; an unchanged file costs one file-info call.
    /// </summary>
    public void Refresh(double now)
    {
        // Requests inside the window return before any file access.
        if (now - _readAt < RefreshSeconds) return;
        _readAt = now;

        DateTime stamp;
        try
        {
            stamp = File.Exists(LogPath) ? File.GetLastWriteTimeUtc(LogPath) : default;
        }
        catch (IOException) { return; }
        catch (UnauthorizedAccessException) { return; }
        // A missing file gives the default stamp, so a log that has never existed is never parsed.
        // A log that vanishes changes the stamp and is parsed as empty, which clears Filed.
        if (stamp == _stamp) return;

        _stamp = stamp;

        string[] lines;
        try
        {
            lines = stamp == default ? [] : ReadShared(LogPath);
        }
        catch (IOException)
        {
            // Clearing the stamp makes the next refresh read again even if the file is unchanged.
            // An access error keeps the stamp, so that read waits for the file to change.
            _stamp = default;
            return;
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }
        Parse(lines, Screens());
    }

    /// <summary>
    /// Carve the filed reports out of a log's lines. Duplicates and skipped entries are counted
    /// rather than listed.
    /// </summary>
    public void Parse(IEnumerable<string> lines, IReadOnlyList<string>? screenshots = null)
    {
        var filed = new List<BotReport>();
        int duplicates = 0, limited = 0;

        foreach (string complete in lines)
        {
            // Five fixed tokens, then the message to the end of the line.
            string[] fields = complete.Split(' ', 6, StringSplitOptions.None);
            // Split stops at six pieces, so spaces inside the message stay in fields[5]. A line
            // with fewer than six tokens is not an entry.
            if (fields.Length < 6) continue;

            string disposition = fields[2];
            if (disposition == "DUPLICATE") { ++duplicates; continue; }
            if (disposition.StartsWith("SKIPPED", StringComparison.Ordinal)) { ++limited; continue; }
            if (disposition != "FILED") continue;

            // "x3" reads as 3. A field that fails to parse leaves 0, which Math.Max below raises
            // to 1.
            int.TryParse(fields[3].TrimStart('x'), NumberStyles.Integer,
                         CultureInfo.InvariantCulture, out int seen);

            // The message may open with the detector in brackets, then window | situation | message.
            string message = fields[5];
            string detector = "";
            if (message.StartsWith('['))
            {
                int close = message.IndexOf(']');
                if (close > 0) { detector = message[1..close]; message = message[(close + 1)..].TrimStart(); }
            }
            string[] parts = message.Split(" | ", StringSplitOptions.None);

            // The screenshot, if any, is the one whose file name contains the report's id.
            string id = fields[4];
            // Matching ignores case and takes the first file that contains the id.
            string? shot = screenshots?.FirstOrDefault(
                s => Path.GetFileName(s).Contains(id, StringComparison.OrdinalIgnoreCase));

            filed.Add(new BotReport(fields[0] + " " + fields[1],
                                    detector, parts.ElementAtOrDefault(0) ?? "",
                                    parts.ElementAtOrDefault(1) ?? "", parts.ElementAtOrDefault(2) ?? "",
                                    Math.Max(1, seen), shot));
        }

        // QA appends, so the log has the newest last.
        filed.Reverse();
        // Each parse rebuilds the lists and counters from the whole log rather than adding to
        // them.
        Filed = filed;
        DuplicatesSkipped = duplicates;
        LimitSkipped = limited;
    }

    private IReadOnlyList<string> Screens()
    {
        try
        {
            string folder = Path.Combine(_folder, "reports");
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.png") : [];
        }
        catch (IOException) { return []; }
        catch (UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Open the log so that QA can go on writing, or delete, it while it is read.
    /// </summary>
    private static string[] ReadShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream);
        // TrimEntries also strips the '\r' of CRLF endings, and blank lines are dropped, so Parse
        // never sees an empty line.
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private string _folder;
    private double _readAt;
    private DateTime _stamp;
}
