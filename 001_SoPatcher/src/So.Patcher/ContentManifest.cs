using System.Text.Json;
using System.Text.Json.Serialization;

namespace So.Patcher;

/// <summary>The published content set: its anti-rollback serial, its version, the oldest game
/// that may run it, and every file by path, size and SHA-256.</summary>
public sealed class ContentManifest
{
    /// <summary>Rises with every published set; an install never goes below what it applied.</summary>
    public long Serial { get; set; }

    public string Version { get; set; } = "";

    /// <summary>Oldest game version this content runs on; empty when any will do.</summary>
    public string MinClient { get; set; } = "";

    public List<ContentFile> Files { get; set; } = [];

    /// <summary>A content path is relative and names only what it names: forward slashes, no
    /// roots, no parents, no hidden segments (the installer's own folders start with a dot),
    /// nothing unprintable.</summary>
    public static bool IsSafePath(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Length >= 260 || path.Contains('\\') || path.Contains(':'))
            return false;
        foreach (var seg in path.Split('/'))
            if (seg.Length == 0 || seg.StartsWith('.') || seg.Trim() != seg || seg.EndsWith('.'))
                return false;
        return path.All(c => c > ' ' && c < 127 && c is not ('"' or '*' or '<' or '>' or '?' or '|'));
    }

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };
}

/// <summary>One file of the content set. A file in no group is core: the launcher installs it.
/// The rest (skins, songs, sound, faces, plans) are fetched on demand during play.</summary>
public sealed record ContentFile(string Path, long Size, string Sha256)
{
    [JsonIgnore]
    public string? Group => GroupOf(Path);

    [JsonIgnore]
    public bool IsCore => Group is null;

    /// <summary>The group of one store skin: the whole assets/skins/&lt;asset&gt;/ tree.</summary>
    public static string SkinGroup(string asset) => "skin:" + asset;

    /// <summary>The on-demand group a path falls in, or null for a core file.</summary>
    public static string? GroupOf(string path)
    {
        if (path.StartsWith("assets/skins/", StringComparison.Ordinal))
        {
            var asset = path["assets/skins/".Length..].Split('/')[0];
            return asset.Length > 0 ? SkinGroup(asset) : null;
        }
        if (path.StartsWith("assets/audio/songs/", StringComparison.Ordinal)) return "music";
        if (path.StartsWith("assets/audio/sfx/", StringComparison.Ordinal)) return "sfx";
        if (path.StartsWith("assets/art/portraits/face_", StringComparison.Ordinal)) return "faces";
        if (path.StartsWith("assets/plan/", StringComparison.Ordinal)) return "plan";
        return null;
    }

    public static bool IsMusicGroup(string group) => group == "music";

    /// <summary>A galaxy plan hash: 16 lowercase hex digits.</summary>
    public static bool IsPlanHash(string hash) =>
        hash.Length == 16 && hash.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');

    public static string PlanPath(string hash) => "assets/plan/" + hash + ".bin";
}
