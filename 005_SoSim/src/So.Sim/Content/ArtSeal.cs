using System.Security.Cryptography;
using System.Text;

namespace So.Sim.Content;

/// <summary>Encrypted art packs (.sop): each entry's path and bytes are encrypted together and bound to the pack id and the entry's position.</summary>
public static class ArtSeal
{
    public const string Extension = ".sop";

    private static readonly byte[] Magic = "SOAP"u8.ToArray();
    private const byte Version = 1;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private const int MaxEntries = 65_536;
    private const int MaxEntryBytes = 512 << 20;

    /// <summary>The families whose art ships in packs.</summary>
    public static readonly IReadOnlySet<string> SealedFamilies =
        new HashSet<string>(StringComparer.Ordinal) { "ai", "organic", "glints", "hush", "abyssal", "raptor" };

    /// <summary>What an art name's own convention says it is ("station_sol_nave" → "sol"): only a family
    /// sealed to <see cref="SealedFamilies"/> has an on-disk pack of it.</summary>
    public static string FamilyOf(string artName)
    {
        // Empty pieces are dropped, so leading or doubled underscores do not shift which piece
        // names the family.
        var parts = artName.ToLowerInvariant().Split('_', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";
        // A bare "station" with no second part falls to the default and names the family
        // "station"; an empty or all-underscore name gives "", which is never sealed.
        return parts[0] switch
        {
            "station" when parts.Length > 1 => parts[1],
            // 'craft_<tier>_<family>_<part>…' names a sealed family; any other craft name is Sol's
            "craft" when parts.Length > 3 && IsSealed(parts[2]) => parts[2],
            "craft" => "sol",
            _ => parts[0],
        };
    }

    /// <summary>Whether a family is sealed: one of the fixed set, or any family whose name starts with "minor".</summary>
    public static bool IsSealed(string family) =>
        SealedFamilies.Contains(family) || family.StartsWith("minor", StringComparison.Ordinal);

    /// <summary>Whether an art name calls for a per-family pack at all.</summary>
    public static bool IsSealedArt(string artName) => IsSealed(FamilyOf(artName));

    private static byte[]? _secret;
    /// <summary>
    /// Read once and cached, so a later change to the variable is not seen here, while
    /// HasRealSecret reads it afresh on every call.
    /// </summary>
    public static byte[] Secret => _secret ??= FromEnvironment() ?? SHA256.HashData("something-online/development-art-seal"u8);
    public static bool HasRealSecret => FromEnvironment() is not null;

    private static byte[]? FromEnvironment()
    {
        var value = Environment.GetEnvironmentVariable("SO_PACK_SECRET")?.Trim();
        if (string.IsNullOrEmpty(value)) return null;
        // Hex is tried first, so a value that is valid as both hex and base64 is read as hex.
        // Either decoding must give at least 32 bytes, or the value is ignored.
        try { var bytes = Convert.FromHexString(value); if (bytes.Length >= 32) return bytes; } catch (FormatException) { }
        // else base64
        try { var bytes = Convert.FromBase64String(value); if (bytes.Length >= 32) return bytes; } catch (FormatException) { }
        return null;
    }

    /// <summary>
    /// Keeps the first 16 hex characters of the HMAC. The "id:" and "key:" prefixes keep the pack
    /// id and the key separate though both come from one secret.
    /// </summary>
    public static string PackId(string family, byte[]? secret = null)
        => Convert.ToHexStringLower(
            HMACSHA256.HashData(secret ?? Secret, Encoding.UTF8.GetBytes("id:" + family)))[..TagBytes];

    public static byte[] PackKey(string family, byte[]? secret = null)
        => HMACSHA256.HashData(secret ?? Secret, Encoding.UTF8.GetBytes("key:" + family));

    /// <summary>Writes a pack of the given entries, each encrypted with the key and bound to the pack id and its index.</summary>
    public static void Seal(Stream output, string packId, byte[] key,
        IEnumerable<(string Path, byte[] Bytes)> entries)
    {
        var items = entries.ToList();
        // Checked before anything is written, so an oversized list leaves the stream untouched.
        if (items.Count > MaxEntries) throw new InvalidDataException("Too many files for one pack.");
        using (var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(Magic);
            writer.Write(Version);
            writer.Write(items.Count);
            using var gcm = new AesGcm(key, TagBytes);
            for (var index = 0; index < items.Count; index++)
            {
                var (path, bytes) = items[index];
                if (!SafePath(path)) throw new InvalidDataException($"Unsafe pack path '{path}'.");
                var name = Encoding.UTF8.GetBytes(path);
                // Layout is a 2-byte name length, then the name, then the content; "a.png" with
                // 100 bytes gives 2 + 5 + 100 = 107.
                var plain = new byte[2 + name.Length + bytes.Length];
                BitConverter.TryWriteBytes(plain.AsSpan(0, 2), (ushort)name.Length);
                name.CopyTo(plain, 2);
                bytes.CopyTo(plain, 2 + name.Length);
                // The nonce comes from the key, the name and a hash of the content, so resealing
                // the same input reproduces the same bytes.
                var nonce = HMACSHA256.HashData(key.AsSpan(), [.. name, .. SHA256.HashData(bytes)])[..NonceBytes];
                var cipher = new byte[plain.Length];
                var tag = new byte[TagBytes];
                // The pack id and index are authenticated, so an entry moved to another position
                // or pack fails to decrypt.
                gcm.Encrypt(nonce, plain, cipher, tag, Associated(packId, index));
                writer.Write(nonce);
                writer.Write(cipher.Length);
                writer.Write(cipher);
                writer.Write(tag);
            }
        }
    }

    /// <summary>Yields a pack's (path, bytes) entries, decrypting with the family key; throws CryptographicException on a wrong key.</summary>
    public static IEnumerable<(string Path, byte[] Bytes)> Open(Stream input, string packId, byte[] key)
    {
        // Open is lazy: nothing, not even the header check, runs until enumeration starts, and the
        // stream must stay open until it ends.
        using var reader = new BinaryReader(input, Encoding.UTF8, leaveOpen: true);
        if (!reader.ReadBytes(4).AsSpan().SequenceEqual(Magic) || reader.ReadByte() != Version)
            throw new InvalidDataException("Not an art pack.");
        var count = reader.ReadInt32();
        if (count is < 0 or > MaxEntries) throw new InvalidDataException("Bad art pack entry count.");
        using var gcm = new AesGcm(key, TagBytes);
        for (var index = 0; index < count; index++)
        {
            var nonce = reader.ReadBytes(NonceBytes);
            var length = reader.ReadInt32();
            // At least 2 for the name length; the cap bounds the allocation before anything is
            // read.
            if (length is < 2 or > MaxEntryBytes) throw new InvalidDataException("Bad art pack entry.");
            var cipher = reader.ReadBytes(length);
            var tag = reader.ReadBytes(TagBytes);
            // ReadBytes returns a short array at end of stream instead of throwing.
            if (nonce.Length != NonceBytes || cipher.Length != length || tag.Length != TagBytes)
                throw new InvalidDataException("Truncated art pack.");
            var plain = new byte[length];
            // Entries before a failing one have already been yielded.
            gcm.Decrypt(nonce, cipher, tag, plain, Associated(packId, index));
            var pathLength = BitConverter.ToUInt16(plain, 0);
            if (2 + pathLength > plain.Length) throw new InvalidDataException("Bad art pack entry name.");
            var path = Encoding.UTF8.GetString(plain, 2, pathLength);
            if (!SafePath(path)) throw new InvalidDataException($"Unsafe pack path '{path}'.");
            yield return (path, plain[(2 + pathLength)..]);
        }
    }

    /// <summary>Opens a pack file into a temp folder then renames, so no half-written pack is ever served.</summary>
    public static bool OpenTo(string packFile, string packId, byte[] key, string folder)
    {
        var part = folder + ".part";
        try
        {
            if (Directory.Exists(part)) Directory.Delete(part, true);
            using (var stream = File.OpenRead(packFile))
                foreach (var (path, bytes) in Open(stream, packId, key))
                {
                    var target = Path.GetFullPath(Path.Combine(part, path));
                    // On a mismatch the .part folder is left behind; the next call deletes it
                    // first.
                    if (!target.StartsWith(Path.GetFullPath(part) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        return false;
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.WriteAllBytes(target, bytes);
                }
            // Directory.Move fails if the destination exists.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.Move(part, folder);
            return true;
        }
        catch (Exception exception) when (exception is CryptographicException or InvalidDataException or EndOfStreamException)
        {
            if (Directory.Exists(part)) Directory.Delete(part, true);
            return false;
        }
    }

    /// <summary>Slash-separated relative paths of plain names: no traversal, no drive, bounded.</summary>
    public static bool SafePath(string path)
    {
        var length = path.Length;
        if (length <= 0 || length > 240) return false;
        var parts = path.Split('/');
        // Empty segments rule out leading, trailing and doubled slashes; only ASCII is allowed, so
        // the length is also the UTF-8 byte count.
        return parts.All(p => p.Length > 0 && p != "." && p != ".." && p.All(c =>
            c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '_' or '-' or '.'));
    }

    private static byte[] Associated(string packId, int index) => [.. Encoding.UTF8.GetBytes(packId), .. BitConverter.GetBytes(index)];
}
