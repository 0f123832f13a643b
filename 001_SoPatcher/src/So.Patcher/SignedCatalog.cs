using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using So.Catalog;

namespace So.Patcher;

/// <summary>The signed catalog: one signed header over the hashes of the files a session ships with,
/// and one folder holding those files.
///
/// The signature is verified before a single byte of the header is trusted, and every file is then
/// hashed against the verified header.</summary>
public static class SignedCatalog
{
    private const string Magic = "SO-CATALOG-1 ";

    public const string HeaderName = "catalog.signed";
    public const string InstallFolder = "catalog";
    public const string StoreFolder = "catalogs";
    public const string CurrentName = "current.signed";

    /// <summary>Build the header for a staged catalog — the signer only.</summary>
    public static CatalogHeader HeaderFor(CatalogFiles files, long serial, long parent,
        IEnumerable<string> simBuilds, string notes, DateTime createdUtc)
    {
        var header = new CatalogHeader
        {
            Serial = serial,
            Parent = parent,
            Hash = files.Hash,
            Notes = notes.Trim(),
            SimBuild = simBuilds.Distinct(StringComparer.Ordinal).ToList(),
            Created = createdUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
        };
        foreach (var name in files.Names)
        {
            var bytes = files.Bytes(name);
            header.Files[name] = new CatalogFileEntry(bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes.Span)));
            header.Schema[name] = CatalogSchema.Writes(name);
        }
        header.Validate();
        return header;
    }

    /// <summary>Sign a header with the build-machine key. The signature is over the exact canonical
    /// bytes written, which is why verification re-serializes nothing.</summary>
    public static byte[] Sign(CatalogHeader header, byte[] privateKey)
    {
        header.Validate();
        var payload = JsonSerializer.SerializeToUtf8Bytes(header, CatalogHeader.Json);
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privateKey, 0));
        signer.BlockUpdate(payload, 0, payload.Length);
        var signature = signer.GenerateSignature();

        var line = Encoding.ASCII.GetBytes(Magic + Convert.ToBase64String(signature) + "\n");
        var outp = new byte[line.Length + payload.Length];
        line.CopyTo(outp, 0);
        payload.CopyTo(outp, line.Length);
        return outp;
    }

    /// <summary>Verify a signed catalog file against the content key, and return the header.
    /// Nothing in the header is read until this returns, so an unsigned catalog fails here and not
    /// somewhere later. A bad key is a CatalogException, never "trust it anyway".</summary>
    public static CatalogHeader Verify(byte[] file, byte[] publicKey)
    {
        var payload = SignedPayload(file, publicKey, Magic, "catalog", m => new CatalogException(m));

        CatalogHeader header;
        try { header = JsonSerializer.Deserialize<CatalogHeader>(payload, CatalogHeader.Json) ?? throw new CatalogException("empty catalog header"); }
        catch (JsonException e) { throw new CatalogException("catalog header JSON: " + e.Message); }
        try { header.Validate(); }
        catch (FormatException e) { throw new CatalogException(e.Message); }
        return header;
    }

    /// <summary>The content after a signed file's first line "&lt;magic&gt;&lt;base64 Ed25519 signature&gt;",
    /// once the signature is checked against the content key; <paramref name="fail"/> makes the
    /// error for a file that is not signed, is malformed, or is signed with another key.</summary>
    internal static byte[] SignedPayload(byte[] file, byte[] publicKey, string magic, string what, Func<string, Exception> fail)
    {
        var nl = Array.IndexOf(file, (byte)0x0A);
        if (nl < 0 || nl > 200) throw fail($"not a signed {what}");
        var first = Encoding.ASCII.GetString(file, 0, nl);
        if (!first.StartsWith(magic, StringComparison.Ordinal)) throw fail($"not a signed {what}");

        byte[] signature;
        try { signature = Convert.FromBase64String(first[magic.Length..]); }
        catch (FormatException) { throw fail($"bad {what} signature encoding"); }
        if (signature.Length != 64 || publicKey.Length != 32) throw fail($"bad {what} signature or key length");

        var payload = file.AsSpan(nl + 1).ToArray();
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey));
        verifier.BlockUpdate(payload, 0, payload.Length);
        if (!verifier.VerifySignature(signature))
            throw fail($"{what} signature does not match the content key");
        return payload;
    }

    /// <summary>Bind a verified header to files. The Sim build is checked before any file is read,
    /// and every file must match its signed size and hash.</summary>
    public static CatalogFiles Open(CatalogHeader header, string simBuild, Func<string, CatalogFileEntry, byte[]?> read, string origin)
    {
        if (!header.SimBuild.Contains(simBuild, StringComparer.Ordinal))
            throw new CatalogException($"catalog {header.Serial} passed the build gate for Sim build {string.Join(", ", header.SimBuild)}, not this build's {simBuild}");

        foreach (var needed in CatalogSchema.Required)
            if (!header.Files.ContainsKey(needed))
                throw new CatalogException($"catalog {header.Serial} has no {needed}");

        var inputs = new List<KeyValuePair<string, byte[]>>();
        foreach (var (name, entry) in header.Files)
        {
            if (!CatalogSchema.Known(name))
                throw new CatalogException($"catalog {header.Serial} carries {name}, which this build does not read");
            var bytes = read(name, entry) ?? throw new CatalogException($"catalog {header.Serial}: {name} is missing");
            if (bytes.Length != entry.Size || Convert.ToHexStringLower(SHA256.HashData(bytes)) != entry.Sha256)
                throw new CatalogException($"catalog {header.Serial}: {name} does not match its signed hash");
            inputs.Add(new KeyValuePair<string, byte[]>(name, bytes));
        }

        var files = CatalogFiles.Create(header.Serial, origin, inputs);
        if (files.Hash != header.Hash)
            throw new CatalogException($"catalog {header.Serial}: its files hash to {files.Hash}, the header says {header.Hash}");
        return files;
    }

    /// <summary>Read the installed catalog, in two forms: the content store holding the current
    /// catalog's files by hash, or a folder holding catalog.signed next to them. Null when neither
    /// is there.</summary>
    public static CatalogFiles? Load(string path, byte[] publicKey, string simBuild)
        => LoadWithHeader(path, publicKey, simBuild)?.Files;

    public static (CatalogFiles Files, CatalogHeader Header)? LoadWithHeader(string path, byte[] publicKey, string simBuild)
    {
        var full = Path.GetFullPath(path);

        // The content store: signed headers in catalogs/, files at <first two hex digits>/<sha256>.
        var storePointer = Path.Combine(full, StoreFolder, CurrentName);
        if (File.Exists(storePointer))
        {
            var header = Verify(File.ReadAllBytes(storePointer), publicKey);
            var files = Open(header, simBuild, (_, e) => ReadIfExists(Path.Combine(full, e.Sha256[..2], e.Sha256)), "content store " + full);
            return (files, header);
        }

        foreach (var cdnLayout in new[] { Path.Combine(full, "assets", InstallFolder), full })
        {
            var headerPath = Path.Combine(cdnLayout, HeaderName);
            if (!File.Exists(headerPath)) continue;
            var header = Verify(File.ReadAllBytes(headerPath), publicKey);
            var dir = cdnLayout;
            var files = Open(header, simBuild, (name, _) => ReadIfExists(Path.Combine(dir, name)), dir);
            return (files, header);
        }
        return null;
    }

    /// <summary>One serial out of a content store, or null when the store does not hold it.</summary>
    public static (CatalogFiles Files, CatalogHeader Header)? LoadSerial(string storeRoot, long serial, byte[] publicKey, string simBuild)
    {
        var full = Path.GetFullPath(storeRoot);
        var pointer = Path.Combine(full, StoreFolder, $"{serial}.signed");
        if (!File.Exists(pointer)) return null;
        var header = Verify(File.ReadAllBytes(pointer), publicKey);
        if (header.Serial != serial) throw new CatalogException($"{pointer} carries catalog {header.Serial}, not {serial}");
        var build = simBuild ?? header.SimBuild.FirstOrDefault() ?? "";
        var files = Open(header, build, (_, e) => ReadIfExists(Path.Combine(full, e.Sha256[..2], e.Sha256)), $"content store {full} serial {serial}");
        return (files, header);
    }

    private static byte[]? ReadIfExists(string file) => File.Exists(file) ? File.ReadAllBytes(file) : null;

    /// <summary>Install a verified catalog's folder as a signed installation catalog: the folder is
    /// emptied, then every file plus the signed header is written. The caller verified before it got
    /// here.</summary>
    public static void WriteFolder(string dir, CatalogFiles files, byte[] signedHeader)
    {
        Directory.CreateDirectory(dir);
        foreach (var stale in Directory.GetFiles(dir))
            File.Delete(stale);
        foreach (var name in files.Names)
            File.WriteAllBytes(Path.Combine(dir, name), files.Bytes(name).ToArray());
        File.WriteAllBytes(Path.Combine(dir, HeaderName), signedHeader);
    }

    /// <summary>The content public key baked into this build, or empty if none was baked.</summary>
    public static byte[] BakedPublicKey()
    {
        var baked = typeof(SignedCatalog).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), inherit: false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "SoContentKey")?.Value;
        try { return string.IsNullOrEmpty(baked) ? [] : Convert.FromBase64String(baked); }
        catch (FormatException) { return []; }
    }
}

/// <summary>Where a launching tool finds the catalog to draw from. The path comes from
/// --catalog <path> or SO_CATALOG; none means the embedded baseline. A path with no key to verify
/// it is refused — never loaded unverified.</summary>
public static class CatalogBoot
{
    public static string? PathFrom(string[] args)
    {
        var i = Array.IndexOf(args, "--catalog");
        if (i >= 0 && i + 1 < args.Length) return args[i + 1];
        return Environment.GetEnvironmentVariable("SO_CATALOG") is { Length: > 0 } env ? env : null;
    }

    /// <summary>--catalog-key <path-or-base64>. With no key given the build's own baked key is used.</summary>
    public static byte[] KeyFrom(string[] args)
    {
        var i = Array.IndexOf(args, "--catalog-key");
        if (i < 0 || i + 1 >= args.Length) return SignedCatalog.BakedPublicKey();
        var v = args[i + 1];
        if (File.Exists(v)) v = File.ReadAllText(v).Trim();
        try { return Convert.FromBase64String(v); } catch (FormatException) { return []; }
    }

    /// <summary>Resolve the catalog a tool should load, or null for the embedded baseline. Every
    /// problem lands on the baseline with the reason logged.</summary>
    public static CatalogFiles? Load(string? path, byte[] publicKey, string simBuild, Action<string> log)
    {
        if (path == null || path.Equals("baseline", StringComparison.OrdinalIgnoreCase)) return null;
        if (publicKey.Length != 32)
        {
            log($"catalog at {path} refused: this build has no content key; running the embedded baseline");
            return null;
        }
        try
        {
            var files = SignedCatalog.Load(path, publicKey, simBuild);
            if (files == null) log($"no catalog at {path}; running the embedded baseline");
            return files;
        }
        catch (Exception e) when (e is CatalogException or IOException or UnauthorizedAccessException)
        {
            log($"catalog at {path} refused: {e.Message}; running the embedded baseline");
            return null;
        }
    }
}
