using System.IO;

namespace So.ClientCore;

/// <summary>
/// The install's personal ID: a random GUID, created on first run and
/// kept from then on in the per-user data folder.
/// </summary>
public static class InstallIdentity
{
    /// <summary>The file the ID lives in, inside the per-user folder.</summary>
    public const string FileName = "install_id";

    /// <summary>The per-user default root
    /// (<c>%LOCALAPPDATA%\SomethingOnline</c>).</summary>
    public static string DefaultFolder =>
        Path.Combine(
            System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.LocalApplicationData),
            "SomethingOnline");

    /// <summary>This install's ID, loaded (or minted) once from
    /// <see cref="DefaultFolder"/>.</summary>
    public static System.Guid Current => Saved.Value;

    /// <summary>Reads <paramref name="folder"/>'s ID, minting one (written
    /// via temp + move, so a power cut mid-write can't blank it) when the
    /// file is missing or corrupt. A write that fails still returns the
    /// minted ID.</summary>
    public static System.Guid LoadOrCreate(string folder)
    {
        string path = Path.Combine(folder, FileName);
        try
        {
            // Blank or unparsable text, or the empty GUID, counts as corrupt and falls through to
            // minting a fresh ID. Trim lets a trailing newline still parse.
            if (File.Exists(path)
                && System.Guid.TryParse(File.ReadAllText(path).Trim(), out var saved)
                && saved != System.Guid.Empty) return saved;
        }
        catch (System.Exception e) when (e is IOException or
            System.UnauthorizedAccessException) { }

        var fresh = System.Guid.NewGuid();
        try
        {
            Directory.CreateDirectory(folder);
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, fresh.ToString("D"));
            // The move replaces an old or corrupt file in one step, so readers see either the old
            // file or the complete new ID.
            File.Move(tmp, path, overwrite: true);
        }
        catch (System.Exception e) when (e is IOException or
            System.UnauthorizedAccessException) { }
        // If the write failed, the next run finds no file and mints a different ID.
        return fresh;
    }

    /// <summary>
    /// The first read of Current does the file I/O. The default Lazy is thread-safe, so concurrent
    /// first callers all get the same ID.
    /// </summary>
    private static readonly System.Lazy<System.Guid> Saved =
        new(() => LoadOrCreate(DefaultFolder));
}
