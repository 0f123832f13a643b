using System.Numerics;
using System.Text.Json;
using StbImageSharp;

namespace So.Client;

/// <summary>
/// Hull overlays (the enc.overlay.* looks): each is a skin asset named for its key whose
/// folder holds the pattern (the first .png there) and an optional overlay.json with its
/// tiling and surface (tiles [min, max, per metre of hull], strength, roughness, recess,
/// metal). Loaded once per folder.
/// </summary>
internal static class OverlayLooks
{
    /// <summary>
    /// Holds null results too, so a folder with no pattern is not scanned again. Keyed by folder,
    /// not by key.
    /// </summary>
    private static readonly Dictionary<string, OverlayLook?> Loaded = new(StringComparer.Ordinal);

    /// <summary>The overlay <paramref name="key"/> names, from the folder <paramref name="skinFolder"/>
    /// finds for it; null when there is no key, no folder or no pattern.</summary>
    public static OverlayLook? Find(string? key, Func<string, string?>? skinFolder)
    {
        if (key is null || skinFolder?.Invoke(key) is not { } dir) return null;
        if (Loaded.TryGetValue(dir, out var known)) return known;
        OverlayLook? look = null;
        // Ordinal sort so the same .png is picked whatever order the file system lists them in.
        if (Directory.EnumerateFiles(dir, "*.png").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault() is { } file)
        {
            var image = ImageResult.FromMemory(File.ReadAllBytes(file), ColorComponents.RedGreenBlueAlpha);
            // Defaults: a repeat is a tenth of the hull length, held between 4 and 40 metres. A
            // 120 m hull gets 12 m; a 20 m hull gets 2 m, raised to 4.
            Vector3 tiles = new(4f, 40f, 0.1f);
            float strength = 1f, roughness = 0.6f, recess = 0f, metal = 0f;
            string meta = Path.Combine(dir, "overlay.json");
            if (File.Exists(meta))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(meta));
                var root = doc.RootElement;
                // Tiles are replaced only when the array has exactly three entries; any other
                // length keeps the defaults.
                if (root.TryGetProperty("tiles", out var t) && t.GetArrayLength() == 3)
                    tiles = new(t[0].GetSingle(), t[1].GetSingle(), t[2].GetSingle());
                // Each absent property keeps the default set above.
                float Num(string name, float none) => root.TryGetProperty(name, out var v) ? v.GetSingle() : none;
                strength = Num("strength", strength);
                roughness = Num("roughness", roughness);
                recess = Num("recess", recess);
                metal = Num("metal", metal);
            }
            look = new OverlayLook(key, image.Width, image.Data, file, tiles, strength, roughness, recess, metal);
        }
        Loaded[dir] = look;
        return look;
    }

    /// <summary>Metres one repeat of the pattern covers on a hull this long: a share of the
    /// length, held between the look's smallest and largest tile.</summary>
    public static float TileFor(OverlayLook look, float hullLength)
        => Math.Clamp(hullLength * look.Tiles.Z, look.Tiles.X, look.Tiles.Y);

    /// <summary>The overlay as one hull wears it: a tally shows in full from ten kills, fainter below.</summary>
    public static OverlayLook ForHull(OverlayLook look, int kills)
        => look.Key.EndsWith("_tally", StringComparison.Ordinal)
            ? look with { Strength = look.Strength * Math.Clamp(kills / 10f, 0.1f, 1f) }
            : look;
}
