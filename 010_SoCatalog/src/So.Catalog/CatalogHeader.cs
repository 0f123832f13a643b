using System.Text.Json;
using System.Text.Json.Serialization;

namespace So.Catalog;

/// <summary>catalog.json — what the set *is*: its version, when it was
/// built, what simulation build, schema and content hash it was built
/// with, the files it lists and the art paths it names, and its place in
/// the chain (<see cref="Parent"/>).</summary>
public sealed class CatalogHeader
{
    /// <summary>The only header format this build reads and writes.</summary>
    public const int CurrentFormat = 1;

    public int Format { get; set; } = CurrentFormat;

    /// <summary>The set's version: 1, then 2, 3, ...</summary>
    public long Serial { get; set; }

    /// <summary>Parent catalog serial, below <see cref="Serial"/>; 0 when
    /// there is none.</summary>
    public long Parent { get; set; }

    /// <summary>Set only when this catalog reverses an earlier one; it
    /// names an earlier serial.</summary>
    public long? RollbackOf { get; set; }

    /// <summary>Content hash, lowercase hex.</summary>
    public string Hash { get; set; } = "";

    /// <summary>Created date, yyyy-MM-dd UTC.</summary>
    public string Created { get; set; } = "";

    public string Notes { get; set; } = "";

    /// <summary>Art paths, each checked by <see cref="IsArtPath"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? Art { get; set; }

    /// <summary>The simulation builds this catalog was tested against.</summary>
    public List<string> SimBuild { get; set; } = [];

    /// <summary>Schema version per catalog file.</summary>
    public SortedDictionary<string, int> Schema { get; set; }
        = new(StringComparer.Ordinal);

    /// <summary>file → entry.</summary>
    public SortedDictionary<string, CatalogFileEntry> Files { get; set; }
        = new(StringComparer.Ordinal);

    public void Validate()
    {
        if (Format != CurrentFormat) throw new FormatException($"unknown catalog format {Format}");
        // Serial starts at 1 and the parent must be strictly lower, so serial 1 can only have
        // parent 0 (no parent).
        if (Serial < 1 || Parent < 0 || Parent >= Serial)
            throw new FormatException($"bad catalog serial {Serial} (parent {Parent})");
        // Accepts 0 through Serial - 1; a rollback can never name itself or a later serial.
        if (RollbackOf is { } rollbackOf && (rollbackOf < 0 || rollbackOf >= Serial))
            throw new FormatException($"bad rollback serial {rollbackOf}");
        // Exactly 32 lowercase hex characters; uppercase is refused so hashes can be compared as
        // plain strings.
        if (Hash.Length != 32 || Hash.Any(c => !Uri.IsHexDigit(c)) || Hash != Hash.ToLowerInvariant())
            throw new FormatException("bad catalog hash");

        if (Files.Count == 0) throw new FormatException("a catalog with no files");
        foreach (var (name, entry) in Files)
        {
            if (!CatalogFiles.IsValidName(name))
                throw new FormatException("bad catalog file name '" + name + "'");
            // A null entry fails here too. Sha256 must be 64 lowercase hex characters.
            if (entry is null || entry.Size < 0 || entry.Sha256.Length != 64 ||
                entry.Sha256.Any(c => !Uri.IsHexDigit(c)) ||
                entry.Sha256 != entry.Sha256.ToLowerInvariant())
                throw new FormatException("bad size or hash for " + name);
            // Files and Schema must have the same keys. This loop checks one direction and the
            // loop below checks the other.
            if (!Schema.TryGetValue(name, out var declared))
                throw new FormatException("no schema for " + name);
            // Reads is 0 for an unknown name, so such a name always fails. A file declared newer
            // than this build fails here instead of being misread.
            if (declared < 1 || declared > CatalogSchema.Reads(name))
                throw new FormatException(
                    $"{name} is schema {declared}; this build reads up to {CatalogSchema.Reads(name)}");
        }
        foreach (var name in Schema.Keys)
            if (!Files.ContainsKey(name))
                throw new FormatException("schema for a file not listed: " + name);

        if (Art is { } arts)
        {
            if (arts.Count > 4096) throw new FormatException("too many art paths");
            foreach (var path in arts)
                if (!IsArtPath(path))
                    throw new FormatException("bad art path '" + path + "'");
        }
    }

    /// <summary>An art path is relative and names only what it names: no
    /// roots, no parents, nothing unprintable.</summary>
    public static bool IsArtPath(string path)
    {
        // Paths of 200 or more characters are refused, as is any path starting with "catalog",
        // e.g. "catalog.json" or "catalogs/a.png".
        if (path is null || path.Length == 0 || path.Length >= 200 ||
            path.StartsWith('/') || path.Contains('\\') || path.Contains(':') ||
            path.StartsWith("catalog", StringComparison.Ordinal)) return false;
        // Empty segments rule out leading, trailing and doubled slashes. Padded segments and
        // segments ending in '.' are also refused.
        foreach (var seg in path.Split('/'))
            if (seg.Length == 0 || seg == "." || seg == ".." ||
                seg.Trim() != seg || seg.EndsWith('.')) return false;
        // Printable ASCII only. Spaces and the reserved characters listed are refused.
        return path.All(c => c > ' ' && c < 127 &&
            c is not ('"' or '*' or '<' or '>' or '?' or '|'));
    }

    /// <summary>
    /// Property names become camelCase (Serial → "serial"). Empty values are still written, except
    /// Art, whose own attribute drops it when null.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
}
