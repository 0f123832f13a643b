using System.IO;
using System.Text.Json.Nodes;
using System.Threading;

namespace So.Client;

/// <summary>The settings-file write step shared by every writer of settings.json (the
/// gameplay, launcher and panel-places settings): one implementation instead of the same
/// private copy in each. Writes to a temp file, renames it over the target, and retries a
/// bounded number of times when another writer holds the file.</summary>
internal static class SettingsFile
{
    /// <summary>Write <paramref name="json"/> to <paramref name="path"/> via a temp file and
    /// rename, retrying up to ten attempts with a growing pause. Returns true once written;
    /// if the last attempt still fails with an I/O or access error, that exception reaches
    /// the caller.</summary>
    public static bool Write(string path, string json)
    {
        // The temp file sits beside the target, so the move stays within one folder.
        string tmp = path + ".tmp";
        for (int attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                File.WriteAllText(tmp, json);
                File.Move(tmp, path, overwrite: true);
                return true;
            }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && attempt < 9)
            {
                // The pauses are 40, 80 … 360 ms, about 1.8 s in all. The tenth attempt fails the
                // filter, so its exception reaches the caller.
                Thread.Sleep(40 * (attempt + 1));
            }
        }
        return false;
    }
}
