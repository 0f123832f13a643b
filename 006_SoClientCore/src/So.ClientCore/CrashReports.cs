using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace So.ClientCore
{
    /// <summary>
    /// What is left behind when the client crashes: one JSON per incident, with anything a person pasted
    /// redacted before it leaves the machine. A minidump, when one was written, sits beside it.
    /// </summary>
    public sealed record CrashReport
    {
        public string Id { get; init; } = "";
        public string Kind { get; init; } = "crash";
        public DateTime CreatedUtc { get; init; }
        public string Build { get; init; } = "";
        public string Os { get; init; } = "";
        public string Runtime { get; init; } = "";
        public string Gpu { get; init; } = "";
        public string Mode { get; init; } = "";
        public string Summary { get; init; } = "";
        public string Details { get; init; } = "";          // exception text
        public string LogTail { get; init; } = "";           // last lines of the session log, redacted
        public string DumpFile { get; init; } = "";          // file name of the sibling .dmp, if there is one
    }

    public static class CrashReports
    {
        /// <summary>Enough files to investigate, few enough that one bug cannot fill a disk.</summary>
        public const int MaxPending = 5;

        /// <summary>The whole zip an upload reads into memory.</summary>
        public const int MaxAttachmentBytes = 2 * 1024 * 1024;

        /// <summary>
        /// A JWT header is base64 of JSON, which starts "eyJ". The signature segment may be empty,
        /// as in an unsigned token.
        /// </summary>
        private static readonly Regex Jwt = new(@"eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]*",
            RegexOptions.Compiled);

        /// <summary>An invite code, in either case.</summary>
        private static readonly Regex Invite = new(@"\bSO-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex Email = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}",
            RegexOptions.Compiled);

        /// <summary>A long unbroken run of token characters is the token or invite that strayed into a field.</summary>
        private static readonly Regex Blob = new(@"[A-Za-z0-9+/=_-]{32,}", RegexOptions.Compiled);

        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

        public static readonly TimeSpan KeepFor = TimeSpan.FromDays(30);

        /// <summary>SO_CRASH_DIR when set, else the save directory's crashes folder.</summary>
        public static string DefaultFolder
        {
            get
            {
                var fromEnv = Environment.GetEnvironmentVariable("SO_CRASH_DIR");
                // An empty SO_CRASH_DIR counts as unset.
                return string.IsNullOrEmpty(fromEnv) ? UserFolder.PathFor("crashes") : fromEnv;
            }
        }

        /// <summary>
        /// Scrub everything that identifies the player before sending it anywhere. Tokens, invites, email
        /// addresses and opaque blobs go first, then the machine's own user and machine names, because a path
        /// or a "connected as" line can carry those and nothing else needs to know them.
        /// </summary>
        public static string Redact(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";

            // The profile folder, with both kinds of slash, before anything else splits the path into
            // smaller pieces.
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Skips a profile path as short as a drive or filesystem root, which would rewrite
            // every path in the text.
            if (profile.Length > 3)
            {
                text = text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
                text = text.Replace(profile.Replace('\\', '/'), "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
            }

            // Order matters: tokens and email addresses are replaced whole before Blob, which
            // would otherwise cut the token's segments into separate "<redacted>" pieces. The
            // replacement strings are too short, or use characters outside Blob's set, to be
            // matched again.
            text = Jwt.Replace(text, "<token>");
            text = Invite.Replace(text, "SO-****-****-****");
            text = Email.Replace(text, "<email>");
            text = Blob.Replace(text, "<redacted>");

            // Runs after the profile replacement, so a user name inside the profile path is
            // already gone as part of "%USERPROFILE%".
            foreach (var name in new[] { Environment.UserName, Environment.MachineName })
            {
                // Shorter names would rewrite half the English language.
                if (name.Length >= 3)
                    text = Regex.Replace(text, $@"(?<![A-Za-z0-9]){Regex.Escape(name)}(?![A-Za-z0-9])",
                        "<name>", RegexOptions.IgnoreCase);
            }
            return text;
        }

        /// <summary>Write one incident. The id doubles as the bug-report id, so it can be asked about later.</summary>
        public static CrashReport Write(string folder, string kind, Exception? error, string summary, string logTail,
            string build, string gpu, string mode, string id = "", string dumpPath = "")
        {
            Directory.CreateDirectory(folder);
            // An empty id gets a fresh one, so callers only pass an id when it must match one
            // already shown to the player.
            if (id.Length == 0) id = NewId();
            var report = new CrashReport
            {
                Id = id,
                Kind = kind,
                CreatedUtc = DateTime.UtcNow,
                Build = build,
                Os = RuntimeInformation.OSDescription + " " + RuntimeInformation.OSArchitecture,
                Runtime = RuntimeInformation.FrameworkDescription,
                Gpu = Redact(gpu),
                Mode = mode,
                Summary = Redact(summary.Length > 0 ? summary : (error is null ? kind : error.GetType().FullName + ": " + error.Message)),
                Details = Redact(error?.ToString() ?? ""),
                LogTail = Redact(logTail),
                DumpFile = dumpPath.Length > 0 && File.Exists(dumpPath) ? Path.GetFileName(dumpPath) : ""
            };
            // Written before pruning, so the new report counts toward MaxPending and, being the
            // newest, is never the one removed.
            File.WriteAllText(Path.Combine(folder, id + ".json"), JsonSerializer.Serialize(report, Json));
            Prune(folder);
            return report;
        }

        /// <summary>
        /// The UTC timestamp leads so that sorting file names sorts by time. Six GUID hex digits
        /// separate crashes within the same second.
        /// </summary>
        public static string NewId() => $"crash-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}";

        /// <summary>Every report still waiting to be looked at, oldest first.</summary>
        public static IReadOnlyList<CrashReport> Pending(string folder)
        {
            if (!Directory.Exists(folder)) return Array.Empty<CrashReport>();
            var found = new List<CrashReport>();
            // Name order is creation order, because the id starts with its timestamp.
            foreach (var path in Directory.GetFiles(folder, "crash-*.json").Order())
            {
                try
                {
                    var report = JsonSerializer.Deserialize<CrashReport>(File.ReadAllText(path));
                    if (report != null && report.Id is { Length: > 0 }) found.Add(report);
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
                {
                    // One unreadable file must not hide the rest.
                }
            }
            return found;
        }

        /// <summary>Delete a report and its dump.</summary>
        public static void Resolve(string folder, string id)
        {
            foreach (var suffix in new[] { ".json", ".dmp" })
            {
                // Deleting a file that does not exist does not throw, so a report without a dump
                // resolves quietly.
                try { File.Delete(Path.Combine(folder, id + suffix)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The next launch tries again; a held file is not a reason to fail.
                }
            }
        }

        /// <summary>
        /// The text sent with a report. Built from a report rather than from the live game, so it holds
        /// the same, already-redacted, words as the zip.
        /// </summary>
        public static string Describe(CrashReport r, string playerNote = "")
        {
            var text = new StringBuilder();
            if (playerNote.Trim().Length > 0) text.AppendLine(playerNote.Trim()).AppendLine();
            text.AppendLine($"[{r.Kind}] {r.Summary}");
            text.AppendLine($"Build {r.Build}, {r.Mode}, {r.CreatedUtc:yyyy-MM-dd HH:mm} UTC");
            text.AppendLine($"OS {r.Os}; {r.Runtime}; GPU {r.Gpu}");
            if (r.Details.Length > 0) text.AppendLine().AppendLine(Clip(r.Details, 2000));
            // The log tail keeps its end, where the lines just before the crash are.
            if (r.LogTail.Length > 0) text.AppendLine().AppendLine("Log tail:").AppendLine(Clip(r.LogTail, 1200, fromEnd: true));
            // The final clip bounds the whole text, player note included, at 4000 characters.
            return Clip(text.ToString(), 4000);
        }

        /// <summary>The report, the log tail and the minidump, zipped and kept under the upload cap.</summary>
        public static byte[] Attachment(string folder, CrashReport r)
        {
            byte[] Zip(bool withDump)
            {
                using var gathered = new MemoryStream();
                // leaveOpen keeps the stream alive after the archive is disposed. Disposing writes
                // the zip's central directory, so this block must close before ToArray.
                using (var zip = new ZipArchive(gathered, ZipArchiveMode.Create, leaveOpen: true))
                {
                    using (var entry = zip.CreateEntry("report.json", CompressionLevel.Optimal).Open())
                        JsonSerializer.Serialize(entry, r, Json);
                    var dump = Path.Combine(folder, r.DumpFile);
                    // The if governs the whole using chain below it.
                    if (withDump && r.DumpFile.Length > 0 && File.Exists(dump))
                    using (var entry = zip.CreateEntry("minidump.dmp", CompressionLevel.Optimal).Open())
                    using (var source = File.OpenRead(dump))
                        source.CopyTo(entry);
                }
                return gathered.ToArray();
            }

            var bytes = Zip(withDump: true);
            // A dump of a large session can blow the cap on its own. The report and the log tail are what
            // triage needs, so a too-big dump is left out rather than failing the whole upload.
            return bytes.Length <= MaxAttachmentBytes ? bytes : Zip(withDump: false);
        }

        /// <summary>Keep the newest reports and settle the folder to that. A loop must not fill a disk.</summary>
        private static void Prune(string folder)
        {
            // Ascending name order, which is oldest first. With 7 reports and MaxPending 5, the
            // first 2 are removed. Math.Max keeps the count at zero when there are fewer than 5.
            var newestFirst = Directory.GetFiles(folder, "crash-*.json").Order().ToList();
            foreach (var stale in newestFirst.Take(Math.Max(0, newestFirst.Count - MaxPending)))
            {
                Resolve(folder, Path.GetFileNameWithoutExtension(stale));
            }
        }

        /// <summary>Delete the reports older than <see cref="KeepFor"/>, with their dumps. Returns how many went.</summary>
        public static int PruneOld(string folder)
        {
            var cutoff = DateTime.UtcNow - KeepFor;
            int gone = 0;
            // Only reports Pending can parse are considered. Unreadable files are never aged out
            // here.
            foreach (var report in Pending(folder).Where(r => r.CreatedUtc < cutoff))
            {
                Resolve(folder, report.Id);
                // Resolve swallows delete failures, so success is counted by checking whether the
                // JSON is actually gone.
                if (!File.Exists(Path.Combine(folder, report.Id + ".json"))) gone++;
            }
            return gone;
        }

        private static string Clip(string text, int max, bool fromEnd = false)
        {
            if (text.Length <= max) return text;
            // The result is exactly max characters including "...". For max 2000, that is 1997
            // characters plus the ellipsis. max must be at least 3.
            return fromEnd ? "..." + text[^(max - 3)..] : text[..(max - 3)] + "...";
        }
    }
}
