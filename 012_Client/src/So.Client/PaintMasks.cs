using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace So.Client;

/// <summary>
/// Paint by mask: a hull's mask set is a skin folder <c>mask_&lt;model&gt;</c> whose masks.json
/// names the model, its channels, default recipes and looks; the textures sit beside it. A
/// mask look is worn as the paint asset <c>mask_&lt;model&gt;:&lt;look&gt;</c>.
/// </summary>
internal static class PaintMasks
{
    public const char LookSeparator = ':';

    /// <summary>A wear that replaces every look's own (the --paint-wear proof switch).</summary>
    public static float? WearOverride { get; set; }

    /// <summary>The paint asset that wears <paramref name="look"/> of <paramref name="model"/>'s mask set.</summary>
    public static string Asset(string model, string look) => $"mask_{model}{LookSeparator}{look}";

    /// <summary>The mask set's skin asset and the look a paint asset names; null for any other paint.</summary>
    public static (string SetAsset, string Look)? Split(string asset)
    {
        int at = asset.IndexOf(LookSeparator);
        // Needs at least one character between "mask_" and the separator, and a look after it.
        // "mask_hull:red" gives ("mask_hull", "red"); "mask_:red" and "mask_hull:" give null.
        return asset.StartsWith("mask_", StringComparison.Ordinal) && at > 5 && at < asset.Length - 1
            ? (asset[..at], asset[(at + 1)..]) : null;
    }

    /// <summary>A look of the set, with <see cref="WearOverride"/> applied; null when the set has no such look.</summary>
    public static PaintLook? LookOf(PaintMaskSet set, string name)
        => set.Looks.TryGetValue(name, out var look) ? look with { Wear = WearOverride ?? look.Wear } : null;

    /// <summary>The mask set in <paramref name="dir"/>, from its masks.json; null when there is none.</summary>
    public static PaintMaskSet? Read(string dir)
    {
        string path = Path.Combine(dir, "masks.json");
        if (!File.Exists(path)) return null;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;
        bool organic = Bool(root, "organic");
        var looks = new Dictionary<string, PaintLook>(StringComparer.Ordinal);
        if (root.TryGetProperty("looks", out var ls))
            foreach (var l in ls.EnumerateObject())
                looks[l.Name] = Look(l.Value, organic);
        var channels = root.TryGetProperty("channels", out var cs)
            ? cs.EnumerateObject().ToDictionary(c => c.Name, c => c.Value.GetInt32(), StringComparer.Ordinal)
            : new Dictionary<string, int>(StringComparer.Ordinal);
        // A null entry in defaults becomes an empty string.
        string[] defaults = root.TryGetProperty("defaults", out var ds) ? [.. ds.EnumerateArray().Select(d => d.GetString() ?? "")] : [];
        string textures = Path.Combine(dir, "textures");
        // Absent model or base become empty strings, and detailSize defaults to 1024.
        return new PaintMaskSet(dir, Str(root, "model"), organic, Str(root, "base"), Bool(root, "accent"),
            root.TryGetProperty("detailSize", out var size) ? size.GetInt32() : 1024, looks, channels, defaults,
            Directory.Exists(textures) && Directory.EnumerateFiles(textures).Any(), Bool(root, "partial"));
    }

    private static PaintLook Look(JsonElement e, bool organic) => new(
        e.TryGetProperty("organic", out var o) ? o.GetBoolean() : organic,
        e.TryGetProperty("zones", out var z) ? [.. z.EnumerateArray().Select(V4)] : [],
        e.TryGetProperty("metal", out var m) ? V4(m) : Vector4.Zero,
        Num(e, "wear"), Num(e, "ormMix"), V3(e, "grime"), V3(e, "bare"), V3(e, "glow"), Num(e, "glowRatio"),
        e.TryGetProperty("light", out _) ? V3(e, "light") : null,
        Bool(e, "secondaryAccentOnly"), Num(e, "chroma", 1f),
        e.TryGetProperty("materials", out var ms)
            ? ms.EnumerateObject().ToDictionary(p => p.Name, p => V3(ms, p.Name), StringComparer.Ordinal)
            : new Dictionary<string, Vector3>(StringComparer.Ordinal))
    {
        Title = e.TryGetProperty("title", out var t) ? t.GetString() : null,
    };

    private static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
    /// <summary>
    /// Absent means false; a value that is not a JSON boolean throws.
    /// </summary>
    private static bool Bool(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.GetBoolean();
    private static float Num(JsonElement e, string name, float none = 0f) => e.TryGetProperty(name, out var v) ? v.GetSingle() : none;

    private static Vector3 V3(JsonElement e, string name)
    {
        // A missing property gives zero; an array shorter than three entries throws.
        if (!e.TryGetProperty(name, out var a)) return Vector3.Zero;
        var f = a.EnumerateArray().Select(x => x.GetSingle()).ToArray();
        return new Vector3(f[0], f[1], f[2]);
    }

    private static Vector4 V4(JsonElement a)
    {
        var f = a.EnumerateArray().Select(x => x.GetSingle()).ToArray();
        // A zone or metal given with three entries gets 1 as its fourth.
        return new Vector4(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1f);
    }
}
