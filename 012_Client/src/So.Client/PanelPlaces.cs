using System.IO;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using So.ClientCore;

namespace So.Client;

/// <summary>Where the pilot wants the movable panels to open: a sparse map of panel
/// key -> normalized top-left in 0..1 of the screen. Absent key = the default place, so
/// a fresh settings file changes nothing, and the values are portable across resolutions.</summary>
internal static class PanelPlaces
{
    /// <summary>Where settings.json lives: the user folder, not beside the exe (an update
    /// replaces the install folder wholesale).</summary>
    public static string DefaultPath => UserFolder.SettingsPath;

    /// <summary>The "panels" section of settings.json at <paramref name="path"/>; clamped to
    /// 0..1 and finite. Missing/blank/unreadable-file/malformed -> empty map (the default
    /// places). Same load contract as GameplaySettings: read "panels" keys only.</summary>
    public static Dictionary<string, Vector2> Load(string path)
    {
        // Ordinal comparison keeps key matching case-sensitive and independent of culture.
        var spots = new Dictionary<string, Vector2>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(path) || JsonNode.Parse(File.ReadAllText(path))?["panels"] is not JsonObject panels)
                return spots;
            foreach (var (key, node) in panels)
            {
                // An entry missing x or y, or holding a non-number, is skipped while the others
                // load. Clamping maps 1.3 to 1 and -0.2 to 0; the finiteness check keeps
                // infinities out of the clamp.
                if (node is JsonObject p && p["x"] is JsonValue xv && xv.TryGetValue<float>(out float x)
                    && p["y"] is JsonValue yv && yv.TryGetValue<float>(out float y) && float.IsFinite(x) && float.IsFinite(y))
                    spots[key] = new Vector2(Math.Clamp(x, 0f, 1f), Math.Clamp(y, 0f, 1f));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException)
        {
            // On any caught failure the whole map is emptied rather than left with the entries
            // read before the fault.
            spots.Clear();
        }
        return spots;
    }

    /// <summary>Write the map into the "panels" section of settings.json at <paramref name="path"/>,
    /// keeping every other section, the same contract as the gameplay and launcher
    /// settings, so however many sections the one file holds, each feature writes only its own.</summary>
    public static bool Save(string path, IReadOnlyDictionary<string, Vector2> spots)
    {
        try
        {
            JsonObject root;
            try
            {
                root = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject() : new JsonObject();
            }
            catch (JsonException) { root = new JsonObject(); }
            var section = new JsonObject();
            // Sorted by key, so saving the same map twice writes identical text whatever the
            // dictionary's order.
            foreach (var (key, spot) in spots.OrderBy(p => p.Key, StringComparer.Ordinal))
                section[key] = new JsonObject
                {
                    ["x"] = MathF.Round(spot.X, 4),
                    ["y"] = MathF.Round(spot.Y, 4),
                };
            // Replaces the section whole, so a panel absent from the map returns to its default
            // place.
            root["panels"] = section;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            return SettingsFile.Write(path,
                root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
