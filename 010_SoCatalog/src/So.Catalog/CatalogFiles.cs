using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace So.Catalog;

/// <summary>The files of one catalog set, by name, held in memory: its
/// serial, its content hash and where it was loaded from.</summary>
public sealed class CatalogFiles
{
    private readonly SortedDictionary<string, byte[]> _files;

    private CatalogFiles(long serial, string origin, SortedDictionary<string, byte[]> files)
    {
        Serial = serial;
        Origin = origin;
        _files = files;
        Names = [.. files.Keys];
        Hash = HashOf(files);
    }

    public long Serial { get; }

    /// <summary>SHA-256 over every file (name and bytes, name-ordered),
    /// first 16 bytes as lowercase hex.</summary>
    public string Hash { get; }

    /// <summary>Where the files were loaded from.</summary>
    public string Origin { get; }

    /// <summary>File names, ordinal order.</summary>
    public IReadOnlyList<string> Names { get; }

    public bool Has(string name) => _files.ContainsKey(name);

    /// <summary>
    /// An unknown name throws rather than returning empty bytes.
    /// </summary>
    public ReadOnlyMemory<byte> Bytes(string name) =>
        _files.TryGetValue(name, out var bytes) ? bytes
            : throw new FileNotFoundException($"catalog {Serial} ({Origin}) has no {name}", name);

    public string Text(string name) => Encoding.UTF8.GetString(Bytes(name).Span);

    /// <summary>
    /// ToArray copies, so a reader of the stream never shares the stored array.
    /// </summary>
    public Stream Open(string name) => new MemoryStream(Bytes(name).ToArray(), writable: false);

    /// <summary>The names starting with <paramref name="prefix"/> and ending
    /// with <paramref name="suffix"/>, ordinal order.</summary>
    public IEnumerable<string> Matching(string prefix, string suffix) =>
        Names.Where(n => n.StartsWith(prefix, StringComparison.Ordinal) &&
                         n.EndsWith(suffix, StringComparison.Ordinal));

    public static CatalogFiles Create(long serial, string origin, IEnumerable<KeyValuePair<string, byte[]>> files)
    {
        // Ordinal ordering keeps Names and the hash input in the same order on every machine and
        // culture.
        var byName = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (name, bytes) in files)
        {
            if (!IsValidName(name)) throw new ArgumentException("bad catalog file name '" + name + "'");
            // Add throws on a repeated name, so a set never holds two files under one name.
            byName.Add(name, bytes);
        }
        return new CatalogFiles(serial, origin, byName);
    }

    /// <summary>A catalog file name is a plain <c>.json</c> file name:
    /// lowercase letters, digits, '_' and '-', no folders.</summary>
    public static bool IsValidName(string name) =>
        name is { Length: > 5 and <= 100 } && name.EndsWith(".json", StringComparison.Ordinal) &&
        name[..^5].All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-');

    /// <summary>The baseline this build ships: every catalog file embedded in
    /// So.Sim (a resource named after its file, e.g. <c>So.Sim.Fitting.hulls.json</c>),
    /// serial 0.</summary>
    public static CatalogFiles Active => Baseline.Value;

    /// <summary>
    /// Built once, on the first read of Active. Under Lazy's default mode an exception thrown here
    /// is cached and rethrown on every later read.
    /// </summary>
    private static readonly Lazy<CatalogFiles> Baseline = new(() =>
    {
        var sim = Assembly.Load("So.Sim");
        var files = new List<KeyValuePair<string, byte[]>>();
        foreach (var resource in sim.GetManifestResourceNames())
        {
            // Keeps the last two dot-separated parts: "So.Sim.Fitting.hulls.json" becomes
            // "hulls.json". Two resources that end alike would collide in Create's Add.
            var name = string.Join('.', resource.Split('.').TakeLast(2));
            if (!CatalogSchema.Known(name)) continue;
            using var stream = sim.GetManifestResourceStream(resource)!;
            using var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            files.Add(new(name, bytes.ToArray()));
        }
        return Create(0, "embedded in So.Sim", files);
    });

    private static string HashOf(SortedDictionary<string, byte[]> files)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var (name, bytes) in files)
        {
            // Each name is followed by a newline and then its bytes. Files go in ordinal name
            // order, so the same files give the same hash whatever order Create received them in.
            hash.AppendData(Encoding.UTF8.GetBytes(name + "\n"));
            hash.AppendData(bytes);
        }
        // Only the first 16 of SHA-256's 32 bytes are kept, giving 32 hex characters.
        return Convert.ToHexStringLower(hash.GetHashAndReset().AsSpan(0, 16));
    }
}

/// <summary>One file a catalog header lists: its size and SHA-256
/// (lowercase hex).</summary>
public sealed record CatalogFileEntry(long Size, string Sha256);
