using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using So.ClientCore;

namespace So.Client;

/// <summary>
/// Crash reporting for the client: an unhandled-exception hook (catches background threads
/// too) that writes a local report, with a minidump on Windows, and a tail of the console
/// output kept for it. The DSN is read from the assembly's metadata.
/// </summary>
public static class CrashReporting
{
    public static string SentryDsn => Assembly.GetExecutingAssembly()
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "SoSentryDsn")
        ?.Value ?? "";

    /// <summary>
    /// Console lines remembered for the next crash report: everything the game prints goes
    /// through it.
    /// </summary>
    private static LogTail? _log;

    private static bool _installed;

    /// <summary>
    /// One first crash per process: a second thread failing later must not overwrite it.
    /// </summary>
    private static int _written;

    /// <summary>
    /// One panel report per session even if more panels fault after the first.
    /// </summary>
    private static int _panelWritten;

    public static string Build { get; } = Cloud.Version;
    public static string? Folder { get; private set; }

    /// <summary>
    /// The graphics adapter in use.
    /// </summary>
    public static string? Gpu { get; set; }

    /// <summary>
    /// Every adapter the GPU enumeration found, including the ones it passed over; without
    /// this line the report only shows the card that won.
    /// </summary>
    public static string? Cards { get; set; }

    /// <summary>
    /// How the last batch of frames went.
    /// </summary>
    public static Func<string>? Perf { get; set; }

    /// <summary>
    /// How the window got going (exclusive fullscreen, windowed, falling back),
    /// so a device-lost report says which one it was on.
    /// </summary>
    public static string? Mode { get; set; }

    public static void Install(string? folder = null)
    {
        // Folder can still be changed on a repeat call; the log tail and hook are installed only
        // once.
        if (folder is not null) Folder = folder;
        if (_installed) return;
        _installed = true;
        // The tail wraps the current console writer and replaces it. All later Console output
        // passes through it.
        _log = new LogTail(Console.Out, 200);
        Console.SetOut(_log);
        // ExceptionObject need not be an Exception; the report is then written with a null error.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Record("crash", e.ExceptionObject as Exception, "", withDump: true);
    }

    /// <summary>
    /// The last lines of console output, redacted, for a report culled from a live
    /// screen instead of from a crash handler.
    /// </summary>
    public static string LogTailSnapshot() => CrashReports.Redact(_log?.Snapshot() ?? "");

    /// <summary>
    /// One line saying what the machine is, for a report culled from a live screen.
    /// The redaction pass takes out a hostname or user name pasted in.
    /// </summary>
    public static string HardwareSummary()
    {
        // Bytes to GiB: 17179869184 / 1073741824 = 16, shown as "16 GB".
        double memory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824.0;
        return CrashReports.Redact(
            $"{RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}; " +
            $"{RuntimeInformation.FrameworkDescription}; {Environment.ProcessorCount} logical processors; " +
            $"{memory:0.#} GB memory; GPU {Gpu}; build {Build}; mode {Mode}; {PerfNow()}; {Cards}");
    }

    /// <summary>
    /// How the last batch of frames went, asked for fresh; a failing source is named
    /// rather than allowed to break the summary.
    /// </summary>
    private static string PerfNow()
    {
        try { return Perf?.Invoke() ?? "no frame stats yet"; }
        catch (Exception e) { return "frame stats unavailable (" + e.GetType().Name + ")"; }
    }

    /// <summary>A lost graphics device that could not be rebuilt: recorded like a crash, with a dump.</summary>
    public static void RecordDeviceLoss(string reason, Exception? rebuildError) =>
        Record("gpu", rebuildError,
            $"Graphics device lost ({reason}) and could not be rebuilt",
            withDump: true);

    public static string? Record(string kind, Exception? error, string summary, bool withDump)
    {
        // The first caller across all threads wins. Every later caller returns null and writes
        // nothing.
        if (Interlocked.Exchange(ref _written, 1) == 1) return null;
        try
        {
            // Folder must have been given to Install before anything is recorded.
            Directory.CreateDirectory(Folder!);
            string id = CrashReports.NewId();
            // The dump is Windows-only; elsewhere the report gets an empty dump path.
            string dump = withDump && OperatingSystem.IsWindows()
                ? WriteMinidump(Path.Combine(Folder!, id + ".dmp")) : "";
            CrashReports.Write(Folder!, kind, error, summary, _log?.Snapshot() ?? "", Build, Gpu,
                Mode, id, dump);
            Console.Error.WriteLine("Crash report saved: " + id);
            return id;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// A panel's own code threw: the panel is closed, the rest of the game keeps
    /// running, and the report is offered like a crash. No minidump: it is a clean
    /// exception on the main thread the process is about to resume.
    /// </summary>
    public static string? RecordPanelFault(string panel, Exception error)
    {
        // This flag is separate from _written, so a panel report never blocks a later crash
        // report.
        if (Interlocked.Exchange(ref _panelWritten, 1) == 1) return null;
        try
        {
            Directory.CreateDirectory(Folder!);
            string id = CrashReports.NewId();
            CrashReports.Write(Folder!, "panel", error,
                "The " + panel + " screen hit an error and was closed; the game went on",
                _log?.Snapshot() ?? "", Build, Gpu, Mode, id, "");
            return id;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Deliberate crash on a worker thread, to test the unhandled-exception hook.
    /// </summary>
    public static void ForceCrash(string folder)
    {
        Install(folder);
        Mode = "crash test";
        Console.WriteLine("Crash test: throwing on a worker thread.");
        // The throw is unhandled on that thread, so the hook records it and the runtime then ends
        // the process.
        var t = new Thread(() => throw new InvalidOperationException("Forced crash (--crash-test)")) { Name = "crash test" };
        t.Start();
        t.Join();
    }

    [DllImport("dbghelp.dll", SetLastError = true)]
    private static extern bool MiniDumpWriteDump(IntPtr process, uint processId,
        SafeFileHandle file, uint type, IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);

    /// <summary>
    /// Bit flags, OR-ed together for the dump type.
    /// </summary>
    private const uint MiniDumpNormal = 0x0000_0000, MiniDumpFilterMemory = 0x0000_0008,
        MiniDumpFilterModulePaths = 0x0000_0080, MiniDumpWithThreadInfo = 0x0000_1000;

    /// <summary>
    /// Stacks and thread info only: no heap bodies (chat text, tokens on the stack),
    /// no module paths (C:\Users\that-name), and the local user/machine name scrubbed
    /// out anyway in case it is on a stack.
    /// </summary>
    private static string WriteMinidump(string path)
    {
        try
        {
            using var proc = System.Diagnostics.Process.GetCurrentProcess();
            bool written;
            // The handle is closed here, before the file is read back for scrubbing.
            using (var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                written = MiniDumpWriteDump(proc.Handle, (uint)proc.Id, file.SafeFileHandle,
                    MiniDumpNormal | MiniDumpFilterMemory | MiniDumpFilterModulePaths | MiniDumpWithThreadInfo,
                    0, 0, 0);
            }
            if (written)
            {
                byte[] bytes = File.ReadAllBytes(path);
                foreach (string who in new[] { Environment.UserName, Environment.MachineName })
                {
                    // Names under 3 characters are skipped; such short runs would blank unrelated
                    // bytes all over the dump.
                    if (who.Length < 3) continue;
                    // The needle is lower-cased because Scrub only folds the dump's bytes. ASCII
                    // runs use width 1 and UTF-16 runs width 2.
                    Scrub(bytes, System.Text.Encoding.ASCII.GetBytes(who.ToLowerInvariant()), 1);
                    Scrub(bytes, System.Text.Encoding.Unicode.GetBytes(who.ToLowerInvariant()), 2);
                }
                File.WriteAllBytes(path, bytes);
                return path;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or DllNotFoundException or EntryPointNotFoundException) { }
        // A failed or refused write leaves no partial file. "" means no dump.
        try { File.Delete(path); } catch (IOException) { }
        return "";
    }

    internal static void Scrub(byte[] data, byte[] needle, int width)
    {
        // Folds only ASCII A–Z, so the needle must already be lower case.
        static byte Lower(byte c) => c is >= (byte)'A' and <= (byte)'Z' ? (byte)(c + 32) : c;
        for (int i = 0; i + needle.Length <= data.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < needle.Length && match; j++) match = Lower(data[i + j]) == needle[j];
            if (!match) continue;
            // With width 2 only the low byte of each UTF-16 character is replaced. "bob" as 62 00
            // 6F 00 62 00 becomes 5F 00 5F 00 5F 00.
            for (int j = 0; j < needle.Length; j += width) data[i + j] = (byte)'_';
            // Jumps past the match; the minus one offsets the loop's own i++.
            i += needle.Length - 1;
        }
    }
}
