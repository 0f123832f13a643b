using System.Security.Cryptography;
using System.Text.Json;

namespace So.ClientCore;

/// <summary>Where <see cref="PlatformAccount"/> keeps the player's tokens between runs.</summary>
public interface ITokenVault
{
    /// <summary>The tokens kept, or null when there are none (or they cannot be read).</summary>
    PlatformTokens? Load();

    void Save(PlatformTokens tokens);

    void Clear();
}

/// <summary>
/// The tokens in one file, sealed with the Windows data protection API to the user signed in to the
/// machine. Where that API does not exist the file is kept as the code keeps its other secrets
/// (So.Link's private key): readable and writable by its owner only.
/// </summary>
public sealed class DpapiTokenVault(string path) : ITokenVault
{
    /// <summary>The current profile's token file.</summary>
    public static string DefaultPath => UserFolder.PathFor("arcade_tokens.bin");

    public string Path { get; } = path;

    public PlatformTokens? Load()
    {
        try
        {
            // Off Windows the file holds plain JSON, kept private by its file mode.
            if (!File.Exists(Path)) return null;
            var bytes = File.ReadAllBytes(Path);
            if (OperatingSystem.IsWindows())
                bytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<PlatformTokens>(bytes);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            // Only these exceptions read as signed out; any other propagates.
            return null; // unreadable or sealed to another user: signed out
        }
    }

    public void Save(PlatformTokens tokens)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(tokens);
        if (OperatingSystem.IsWindows())
            bytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        // The full path is resolved first, so a relative path gets its directory made too.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
        var tmp = Path + ".tmp";
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write))
        {
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            stream.Write(bytes);
        }
        // Writing to a temporary file and then moving it over the old one means a failed write
        // leaves the earlier tokens in place.
        File.Move(tmp, Path, true);
    }

    public void Clear()
    {
        // Clearing with no file is a no-op.
        if (File.Exists(Path)) File.Delete(Path);
    }
}
