using System.Text.Json.Nodes;

namespace So.Client;

/// <summary>
/// The front end's remembered state, which it uses to pre-fill fields so you
/// do not retype them. It is just data. It is stored under a "frontEnd"
/// object in settings.json. Saving reads the file, changes that object and
/// writes it back, so other keys in the same file are kept.
/// </summary>
internal sealed class FrontEndPrefs
{
    /// <summary>
    /// Whether this machine has already played, so the welcome screen can
    /// step aside for returning pilots.
    /// </summary>
    public bool Seen { get; set; }

    /// <summary>
    /// The last server you connected to. It is pre-filled on the server
    /// screen and stays empty until the first connect.
    /// </summary>
    public string Server { get; set; } = "";

    /// <summary>
    /// The last-used sim account name for each server, so the Pilot screen
    /// opens with who you were and is not blank.
    /// </summary>
    public Dictionary<string, string> Pilots { get; } = new(StringComparer.Ordinal);

    /// <summary>The Pilot-map key for a server. The server part is trimmed
    /// and lowercased, and the two halves are joined with "|".</summary>
    public static string PilotKey(string server, string account) => $"{server.Trim().ToLowerInvariant()}|{account}";

    /// <summary>Loads the saved prefs. Any missing piece keeps its default,
    /// and a missing or broken file gives the defaults.</summary>
    public static FrontEndPrefs Load(string? path)
    {
        var prefs = new FrontEndPrefs();
        try
        {
            if (path is null || !File.Exists(path))
                return prefs;
            // A top level that is not an object, including a JSON null, gives the defaults.
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root
                || root["frontEnd"] is not JsonObject fe)
                return prefs;
            // A missing or non-bool value reads as false.
            prefs.Seen = fe["seen"] is JsonValue seen && seen.TryGetValue<bool>(out var s) && s;
            prefs.Server = fe["server"] is JsonValue sv && sv.TryGetValue<string>(out var server) ? server : "";
            // Entries whose value is not a string are skipped, and the rest keep their stored keys
            // unchanged.
            if (fe["pilots"] is JsonObject pilots)
                foreach (var (key, node) in pilots)
                    if (node is JsonValue v && v.TryGetValue<string>(out var pilot))
                        prefs.Pilots[key] = pilot;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or System.Text.Json.JsonException or InvalidOperationException) { }
        return prefs;
    }

    /// <summary>Reads the file, replaces only the frontEnd object and writes
    /// it back. Other keys in the file are kept.</summary>
    public void Save(string? path)
    {
        if (path is null)
            return;
        try
        {
            JsonObject root;
            // A file that is not valid JSON, or whose top level is not an object, is replaced by a
            // fresh object, so its other keys are lost. Read errors still fall to the outer catch.
            try   { root = File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o ? o : new JsonObject(); }
            catch (System.Text.Json.JsonException) { root = new JsonObject(); } // a mangled file starts over
            var pilots = new JsonObject();
            foreach (var (key, pilot) in Pilots)
                pilots[key] = pilot;
            // The whole frontEnd object is rebuilt, so pilots removed from the map also disappear
            // from the file.
            root["frontEnd"] = new JsonObject { ["seen"] = Seen, ["server"] = Server, ["pilots"] = pilots };
            // GetFullPath gives a bare file name a folder, so GetDirectoryName is not empty.
            // Creating a folder that already exists does nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"Front end: could not save {path}: {ex.Message}");
        }
    }
}
