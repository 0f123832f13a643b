using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using So.ClientCore;

namespace So.Client;

/// <summary>The launcher's own settings, distinct from GameplaySettings (the gameplay half
/// of settings.json: <c>lensQuality</c>/<c>depthLayers</c>/<c>fullscreen</c>/<c>autoCrashReports</c>/<c>guidance</c>).</summary>
internal sealed record LauncherSettings(bool AutoUpdate = true)
{
    /// <summary>Where settings.json lives: the user folder, not beside the exe, because the
    /// installed build's install folder is replaced wholesale by updates.</summary>
    public static string DefaultPath => UserFolder.SettingsPath;

    /// <summary>Parse the "launcher" section of the settings file at <paramref name="path"/>.
    /// Missing/blank/unreadable-file/section-not-an-object/unparseable -> the default
    /// (auto-update on).</summary>
    public static LauncherSettings Load(string path)
    {
        try
        {
            if (!File.Exists(path) || JsonNode.Parse(File.ReadAllText(path))?["launcher"] is not JsonObject section)
                return new LauncherSettings();
            // Auto-update stays on unless the key holds a JSON false; a string or a number counts
            // as on.
            bool auto = section["autoUpdate"] is not JsonValue autoNode
                        || !autoNode.TryGetValue<bool>(out bool on) || on;
            return new LauncherSettings(auto);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return new LauncherSettings();
        }
    }

    /// <summary>Merge these settings into the file at <paramref name="path"/>, replacing only
    /// the "launcher" section and keeping every other top-level section, the same contract
    /// as the gameplay and panel settings, so however many sections the one file holds,
    /// each feature writes only its own.</summary>
    public bool Save(string path)
    {
        try
        {
            JsonObject root;
            try
            {
                // Unparseable text or a non-object root is dropped here, taking the other sections
                // with it on this write.
                root = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject() : new JsonObject();
            }
            catch (JsonException) { root = new JsonObject(); }
            // Replaces the whole "launcher" section, so any key not listed here is removed from
            // it.
            root["launcher"] = new JsonObject
            {
                ["autoUpdate"] = AutoUpdate,
            };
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
