using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace So.Link;

/// <summary>
/// Wire format shared by both sides. A frame is session id (4), counter (8), ciphertext and tag
/// (16), so Overhead is 4 + 8 + 16 = 28.
/// </summary>
public static class LinkCrypto
{
    /// Version byte on the wire. Never reused for a different layout.
    public const byte Version = 1;

    public const int TagSize = 16;

    /// Bytes added to every datagram by sealing: session id, counter and tag.
    public const int Overhead = 28;

    /// Uncompressed P-256 point.
    public const int PointSize = 65;

    /// Bytes before the sealed block in a hello: a zero word, version, key id, session, time,
    /// client point, counter. Bound as associated data, so every one of them is
    /// checked rather than merely included.
    public const int HelloHeader = 4 + 1 + 1 + 4 + 8 + PointSize + 8;   // 91

    /// <summary>
    /// 91 + 16 = 107 bytes.
    /// </summary>
    public const int HelloOverhead = HelloHeader + TagSize;

    public const int MaxDatagram = 1432;

    /// Nonce prefix for client-to-host traffic, "SOC1" little-endian.
    public const uint ClientToHost = 0x31434F53u;

    /// Nonce prefix for host-to-client traffic, "SOH1" little-endian.
    public const uint HostToClient = 0x31484F53u;

    /// <summary>
    /// 3600 seconds. The host accepts that much skew in either direction.
    /// </summary>
    public const long HelloWindowSeconds = 60 * 60;

    /// <summary>
    /// Compared against the low five bits of the first body byte (mask 0x1F).
    /// </summary>
    public const int ConnectRequestProperty = 6;

    public static ReadOnlySpan<byte> Info => "something-online link v1"u8;

    /// <summary>
    /// One buffer per thread, at least 2048 bytes, reused and grown on demand. It may be longer
    /// than requested, so callers slice by their own length. It must not be used again on the same
    /// thread until they have copied out of it.
    /// </summary>
    [ThreadStatic] static byte[]? scratch;

    /// Each direction gets 256 bits of HKDF(shared secret, salt = both public points).
    /// The shared secret is zeroed afterwards.
    public static (byte[] ClientToHost, byte[] HostToClient) DeriveKeys(
        byte[] shared, ReadOnlySpan<byte> clientPoint, ReadOnlySpan<byte> hostPoint)
    {
        // Both sides must build the salt in this order, client point first and host point second,
        // or the keys differ.
        var salt = new byte[PointSize * 2];
        clientPoint.CopyTo(salt);
        hostPoint.CopyTo(salt.AsSpan(PointSize));

        // The first 32 bytes key client-to-host traffic and the last 32 key host-to-client.
        var both = new byte[32 * 2];
        HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, both, salt, Info);
        // This clears the caller's array, so shared must not be used after this call.
        CryptographicOperations.ZeroMemory(shared);
        return (both[..32], both[32..]);
    }

    public static byte[] Point(ECDiffieHellman key)
    {
        // P-256 coordinates are 32 bytes each. With the leading 4 that gives 1 + 32 + 32 = 65.
        var p = key.ExportParameters(false).Q;
        var bytes = new byte[PointSize];
        bytes[0] = 4;
        p.X!.CopyTo(bytes, 1);
        p.Y!.CopyTo(bytes, 1 + 32);
        return bytes;
    }

    public static ECDiffieHellman FromPoint(ReadOnlySpan<byte> point)
    {
        // Only the uncompressed form is accepted. A point that the import rejects throws, and the
        // half-built key is disposed first.
        if (point.Length != PointSize || point[0] != 4)
            throw new CryptographicException("Not an uncompressed P-256 point.");

        var key = ECDiffieHellman.Create();
        try
        {
            key.ImportParameters(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = point[1..33].ToArray(), Y = point[33..].ToArray() },
            });
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// First byte of the point's SHA-256.
    public static byte KeyId(ReadOnlySpan<byte> point) => SHA256.HashData(point)[0];

    /// <summary>
    /// A 12-byte nonce: 4-byte direction prefix, then the 8-byte counter.
    /// </summary>
    public static void Nonce(Span<byte> nonce, uint direction, ulong counter)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(nonce, direction);
        BinaryPrimitives.WriteUInt64LittleEndian(nonce[4..], counter);
    }

    /// <summary>
    /// Five bytes of associated data, version then session id, so the cleartext session id at
    /// offset 0 is checked by the tag.
    /// </summary>
    static void FrameAd(Span<byte> ad, uint sessionId)
    {
        ad[0] = Version;
        BinaryPrimitives.WriteUInt32LittleEndian(ad[1..], sessionId);
    }

    internal static byte[] Scratch(int size) =>
        scratch is not null && scratch.Length >= size ? scratch : scratch = new byte[Math.Max(size, 2048)];

    // -------------------------------------------------------------------------
    // Framing
    // -------------------------------------------------------------------------

    internal static void SealFrame(AesGcm aes, uint direction, uint sessionId, ulong counter, ReadOnlySpan<byte> plain, Span<byte> frame)
    {
        // The counter travels in clear so the receiver can rebuild the nonce. Altering it changes
        // the nonce and the tag fails.
        BinaryPrimitives.WriteUInt32LittleEndian(frame, sessionId);
        BinaryPrimitives.WriteUInt64LittleEndian(frame[4..], counter);

        Span<byte> nonce = stackalloc byte[12];
        Nonce(nonce, direction, counter);
        Span<byte> ad = stackalloc byte[5];
        FrameAd(ad, sessionId);

        // The frame span must hold plain.Length + 28 bytes. The ciphertext starts at 12 and the
        // tag follows it.
        aes.Encrypt(nonce, plain, frame[12..(12 + plain.Length)], frame[(12 + plain.Length)..(12 + plain.Length + TagSize)], ad);
    }

    /// False when the tag does not verify.
    internal static bool OpenFrame(AesGcm aes, uint direction, uint sessionId, ulong counter, ReadOnlySpan<byte> frame, Span<byte> plain)
    {
        Span<byte> nonce = stackalloc byte[12];
        Nonce(nonce, direction, counter);
        Span<byte> ad = stackalloc byte[5];
        FrameAd(ad, sessionId);

        // Callers pass at least Overhead + 1 bytes, so length is at least 1. plain must hold
        // length bytes.
        var length = frame.Length - Overhead;
        try
        {
            aes.Decrypt(nonce, frame[12..(12 + length)], frame[(12 + length)..], plain[..length], ad);
            return true;
        }
        catch (AuthenticationTagMismatchException)
        {
            return false;
        }
    }

    // -------------------------------------------------------------------------
    // Handshake
    // -------------------------------------------------------------------------

    internal static void SealHello(AesGcm aes, byte keyId, uint sessionId, long unixSeconds,
                                   ReadOnlySpan<byte> clientPoint, ulong counter, ReadOnlySpan<byte> request, Span<byte> frame)
    {
        WriteHelloHeader(frame, keyId, sessionId, unixSeconds, clientPoint, counter);

        Span<byte> nonce = stackalloc byte[12];
        // A hello uses the client-to-host prefix and the same counter sequence as the client's
        // frames.
        Nonce(nonce, ClientToHost, counter);

        // The whole 91-byte header is associated data, so key id, session, time, point and counter
        // are all authenticated.
        aes.Encrypt(nonce, request,
                    frame[HelloHeader..(HelloHeader + request.Length)],
                    frame[(HelloHeader + request.Length)..(HelloHeader + request.Length + TagSize)], frame[..HelloHeader]);
    }

    /// <summary>
    /// Writes the hello's cleartext header, which is the associated data of its sealed part.
    /// </summary>
    internal static void WriteHelloHeader(Span<byte> frame, byte keyId, uint sessionId, long unixSeconds,
                                          ReadOnlySpan<byte> clientPoint, ulong counter)
    {
        // A frame has its session id here, and that is never zero, so this word marks a hello.
        // Fields follow at 4, 5, 6, 10, 18 and 83, ending at 91.
        BinaryPrimitives.WriteUInt32LittleEndian(frame, 0);
        frame[4] = Version;
        frame[5] = keyId;
        BinaryPrimitives.WriteUInt32LittleEndian(frame[6..], sessionId);
        BinaryPrimitives.WriteInt64LittleEndian(frame[10..], unixSeconds);
        clientPoint.CopyTo(frame[18..]);
        BinaryPrimitives.WriteUInt64LittleEndian(frame[83..], counter);
    }

    internal static bool OpenHello(AesGcm aes, ulong counter, ReadOnlySpan<byte> frame, Span<byte> plain)
    {
        Span<byte> nonce = stackalloc byte[12];
        Nonce(nonce, ClientToHost, counter);

        // Frame length minus 107. The caller guarantees at least one sealed byte.
        var length = frame.Length - HelloOverhead;
        try
        {
            aes.Decrypt(nonce, frame[HelloHeader..(HelloHeader + length)],
                        frame[(HelloHeader + length)..], plain[..length], frame[..HelloHeader]);
            return true;
        }
        catch (AuthenticationTagMismatchException) { return false; }
    }
}

/// Which of the last 256 counters have already been seen.
internal sealed class ReplayWindow
{
    public const int Size = 256;
    readonly ulong[] bits = new ulong[Size / 64];
    ulong highest;
    bool any;

    /// <summary>
    /// Any counter above the highest is fresh. One 256 or more behind it is refused. Bit i records
    /// highest - i.
    /// </summary>
    public bool Fresh(ulong counter)
    {
        // Fresh records nothing. Mark is called only after the tag verifies, and only for a
        // counter Fresh accepted, which keeps behind below 256.
        if (!any || counter > highest) return true;
        var behind = highest - counter;
        return behind < Size && (bits[behind / 64] & (1UL << (int)(behind % 64))) == 0;
    }

    public void Mark(ulong counter)
    {
        if (!any || counter > highest)
        {
            // The first Mark clears every bit. For example, with highest 10 a counter of 13 shifts
            // by 3, and the old bit 0 moves to bit 3.
            var shift = any ? counter - highest : (ulong)Size;
            if (shift >= Size) Array.Clear(bits);
            else Shift((int)shift);
            highest = counter;
            any = true;
        }
        var behind = highest - counter;
        bits[behind / 64] |= 1UL << (int)(behind % 64);
    }

    /// <summary>
    /// Moves every bit up by n, from 1 to 255. It walks down from the top word so no source word is
    /// overwritten before it is read.
    /// </summary>
    private void Shift(int n)
    {
        var word = n / 64;
        var bit = n % 64;
        for (var i = bits.Length - 1; i >= 0; i--)
        {
            var source = i - word;
            ulong value = 0;
            if (source >= 0)
            {
                value = bits[source] << bit;
                // Skipped when bit is 0 because a 64-bit shift by 64 is taken modulo 64 and would
                // not yield zero.
                if (bit > 0 && source - 1 >= 0) value |= bits[source - 1] >> (64 - bit);
            }
            bits[i] = value;
        }
    }
}

/// A host's public identity as text, key id and base64 point, in the form the portal serves
/// on /portal/api/v1/public/link-key.
public sealed record LinkPublicKey(byte KeyId, byte[] Point)
{
    public string Text => $"{KeyId}:{Convert.ToBase64String(Point)}";

    public static LinkPublicKey? Parse(string? text)
    {
        if (text is null) return null;
        var parts = text.Trim().Split(':');
        // The id is decimal text, and the text must have exactly one colon.
        if (parts.Length != 2 || !byte.TryParse(parts[0], out var id)) return null;
        try
        {
            var point = Convert.FromBase64String(parts[1]);
            using var verified = LinkCrypto.FromPoint(point);   // an invalid point fails here, not later
            // The id must equal the first byte of the point's SHA-256, else the key is refused.
            return LinkCrypto.KeyId(point) == id ? new LinkPublicKey(id, point) : null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return null; }
    }
}

/// A host's long-term P-256 key.
public sealed class LinkKeyPair : IDisposable
{
    public ECDiffieHellman Key { get; }
    /// The public half, with its key id.
    public LinkPublicKey Public { get; }

    private LinkKeyPair(ECDiffieHellman key)
    {
        Key = key;
        var point = LinkCrypto.Point(key);
        Public = new LinkPublicKey(LinkCrypto.KeyId(point), point);
    }

    public static LinkKeyPair Generate() => new(ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256));
    public static LinkKeyPair Load(string path)
    {
        var key = ECDiffieHellman.Create();
        key.ImportPkcs8PrivateKey(File.ReadAllBytes(path), out _);
        return new LinkKeyPair(key);
    }

    /// An existing file wins and a missing one is created exclusively.
    public static LinkKeyPair LoadOrCreate(string path)
    {
        LinkKeyPair pair;
        if (File.Exists(path))
        {
            var key = ECDiffieHellman.Create();
            key.ImportPkcs8PrivateKey(File.ReadAllBytes(path), out _);
            pair = new LinkKeyPair(key);
        }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            pair = Generate();
            var pkcs8 = pair.Key.ExportPkcs8PrivateKey();
            // CreateNew throws if the file appeared after the existence check, so an existing key
            // is never overwritten.
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(path, options))
                stream.Write(pkcs8);
            // Only the owner may read or write the private key.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            CryptographicOperations.ZeroMemory(pkcs8);
        }
        // The public mirror is rewritten on every call, including when an existing key is loaded.
        File.WriteAllText(PublicPath(path), pair.Public.Text + "\n");
        return pair;
    }

    /// Where the public half is mirrored next to the private one.
    public static string PublicPath(string keyPath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(keyPath))!, "link_key.pub");

    public void Dispose() => Key.Dispose();
}

/// <summary>
/// Where a client finds a host's public key: one registered by a host in this process, one
/// mirrored on disk, or one fetched from the host's portal and remembered.
/// </summary>
public static class LinkKeys
{
    private static readonly ConcurrentDictionary<int, LinkPublicKey> InProcess = new();

    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SomethingOnlineDev");
    public static string DefaultKeyPath => Path.Combine(DataFolder, "link_key.pkcs8");

    public static void Register(int port, LinkPublicKey key) => InProcess[port] = key;
    /// <summary>
    /// Removes the entry only while the port still maps to an equal key. For this record that means
    /// the same KeyId and the same Point array, so a later host's registration survives.
    /// </summary>
    public static void Unregister(int port, LinkPublicKey key) => InProcess.TryRemove(KeyValuePair.Create(port, key));

    /// The key a host in this process registered for the port, else the one mirrored on disk.
    public static LinkPublicKey? Local(int port)
    {
        if (InProcess.TryGetValue(port, out var key)) return key;
        var pub = Environment.GetEnvironmentVariable("SO_LINK_KEY_PUB");
        // A non-empty SO_LINK_KEY_PUB overrides the default path.
        var path = pub is { Length: > 0 } ? pub : Path.Combine(DataFolder, "link_key.pub");
        try { return File.Exists(path) ? LinkPublicKey.Parse(File.ReadAllText(path)) : null; }
        catch (IOException) { return null; }
    }
    public static Uri PortalUri(string host) => new($"https://{host}/portal/api/v1/public/link-key");

    /// A hard timeout of ten seconds.
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// Where fetched keys are remembered between runs, one file per host.
    public static string CacheFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SomethingOnline", "link_keys");

    /// The key for <paramref name="host"/>, asking the portal first and falling back to the last
    /// one seen while it is unreachable. A freshly fetched key replaces the remembered one.
    public static async Task<LinkPublicKey?> FetchOrRememberedAsync(string host, CancellationToken ct = default)
    {
        // Characters other than ASCII letters, digits, '-' and '.' become '_'. For example "a:1"
        // gives "a_1.pub".
        var file = Path.Combine(CacheFolder, string.Concat(host.Select(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '.' ? c : '_')) + ".pub");
        var fetched = await FetchAsync(host, ct);
        if (fetched is not null)
        {
            try
            {
                Directory.CreateDirectory(CacheFolder);
                await File.WriteAllTextAsync(file, fetched.Text, ct);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return fetched;
        }
        // The remembered key is used only when the fetch returned null.
        try { return File.Exists(file) ? LinkPublicKey.Parse(await File.ReadAllTextAsync(file, ct)) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// The key a portal serves for its own host. Null when it could not be read.
    public static async Task<LinkPublicKey?> FetchAsync(string host, CancellationToken ct = default)
    {
        try
        {
            using var response = await Http.GetAsync(PortalUri(host), ct);
            if (!response.IsSuccessStatusCode) return null;
            // Expects a JSON object with a string "key". A non-string value makes GetString throw
            // InvalidOperationException, which is caught.
            using var document = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            return document.RootElement.TryGetProperty("key", out var key)
                ? LinkPublicKey.Parse(key.GetString()) : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException
                                       or InvalidOperationException) { return null; }
    }
}
