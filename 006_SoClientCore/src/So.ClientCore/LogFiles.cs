/*
 * Keeps log files bounded by size: Append creates the folder, rotates the file once it reaches the
 * cap and then adds the line, while RollAll rotates each top-level .log file in a folder.
 */
namespace So.ClientCore;

public static class LogFiles
{
    public const long Cap = 1024 * 1024;
    public const int Keep = 2;

    public static void Append(string path, string line, long cap = Cap, int keep = Keep)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        Roll(path, cap, keep);
        File.AppendAllText(path, line + Environment.NewLine);
    }

    public static bool Roll(string path, long cap = Cap, int keep = Keep)
    {
        var info = new FileInfo(path);

        // Builds sibling names such as app.1.log for app.log.
        string Numbered(int n) => Path.Combine(info.DirectoryName!,
            $"{Path.GetFileNameWithoutExtension(path)}.{n}{info.Extension}");

        if (!info.Exists || info.Length < cap)
            return false;
        // With keep 2, app.2.log is dropped, app.1.log becomes app.2.log, then app.log becomes
        // app.1.log.
        File.Delete(Numbered(keep));
        for (var i = keep - 1; i >= 1; i--)
            if (File.Exists(Numbered(i)))
                File.Move(Numbered(i), Numbered(i + 1), overwrite: true);
        File.Move(path, Numbered(1), overwrite: true);
        return true;
    }

    public static int RollAll(string folder, long cap = Cap, int keep = Keep)
    {
        if (!Directory.Exists(folder))
            return 0;
        var rolled = 0;
        foreach (var file in Directory.GetFiles(folder, "*.log"))
        {
            var stem = Path.GetFileNameWithoutExtension(file);
            // Skips already rotated copies such as app.1.log.
            if (stem.Length > 2 && stem[^2] == '.' && char.IsAsciiDigit(stem[^1]))
                continue;
            // A file that fails with an IO or access error is skipped and not counted.
            try
            {
                if (Roll(file, cap, keep))
                    rolled++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        return rolled;
    }
}
