using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using So.ClientCore;
using So.UI;

namespace So.Client;

// The map palette. The meaning is fixed; the status colours
// follow the theme.
internal static class MapPalette
{
    public static uint Caution => Theme.Swap(Theme.Rgba(246, 178, 52), Theme.Warning); // hostile, Noctis burn, quarantine
    public static uint Safe => Theme.Swap(Theme.Rgba(140, 230, 160), Theme.Good);      // empire, protected, tank alive
    public static readonly uint CardBack = Theme.Rgba(4, 8, 16);              // the plate cuts the route line
    public static readonly uint Own = Theme.Rgba(96, 200, 255);               // here, what's known, what's owned
    public static readonly uint Route = Theme.Rgba(90, 210, 230);             // the autopilot route (glyph: a pennant)
    public static readonly uint Label = Theme.Rgba(214, 224, 236);            // default name colour
    public static readonly uint History = Theme.Rgba(226, 196, 120);          // your kills and casualties
    public static readonly uint Signal = Theme.Rgba(190, 150, 255);           // probe findings
}

// The client's persisted map preferences: bookmarks,
// recents and overlays, kept per client like identity, not like the
// profile.
//
// Deliberately NOT where the issue suggested: it said "a sibling of
// identity.key", but identity.key lives in the server's data folder. The
// client has no place under the server's tree, so prefs live in
// UserFolder, next to settings.json.
//
// Every mutation saves immediately: flips are rare and a crash must not
// lose them. A missing or corrupt file loads as empty — prefs never
// block connection.
//
// The prefs ride in settings.json under a "map" key, and a save rewrites
// only our own section, leaving settings.json's other keys untouched.
internal sealed class MapPrefs
{
    // The caps the issue set: bounded, so the files stay small.
    public const int MaxBookmarks = 40;
    public const int MaxRecent = 10;

    public const MapOverlay DefaultOverlays = MapOverlay.Gates | MapOverlay.Territory;

    public static string DefaultPath => UserFolder.SettingsPath;
    public MapOverlay Overlays { get; private set; } = DefaultOverlays;
    private readonly string _path;
    private readonly System.Collections.Generic.List<uint> _bookmarks = new(), _recent = new();

    /// <summary>
    /// A null path keeps prefs in memory only: Save returns true without writing, and Load returns
    /// defaults.
    /// </summary>
    public MapPrefs(string path = null) { _path = path; }

    // Pinned systems in the order the player pinned them; recents
    // most-recent-first.
    public System.Collections.Generic.IReadOnlyList<uint> Bookmarks => _bookmarks;
    public System.Collections.Generic.IReadOnlyList<uint> Recent => _recent;
    public bool IsBookmarked(uint system) => _bookmarks.Contains(system);

    // Pin/unpin. Pinning past the cap fails visibly (false) — no silent
    // capping. Returns true on success.
    public bool ToggleBookmark(uint system)
    {
        // A successful Remove means the system was pinned, so this unpins. Unpinning always
        // succeeds; the cap is checked only when adding.
        if (!_bookmarks.Remove(system))
        {
            if (_bookmarks.Count >= MaxBookmarks) return false;
            _bookmarks.Add(system);
        }
        Save();
        return true;
    }

    // Note a visited system: it goes to the top of recents (dedup,
    // bounded).
    public void Visit(uint system)
    {
        // Revisiting the top entry returns before Save, so no file write happens.
        if (_recent.Count > 0 && _recent[0] == system) return; // already top — no churn
        // Remove then Insert keeps recents free of duplicates: [3,7,9] after Visit(9) becomes
        // [9,3,7].
        _recent.Remove(system);
        _recent.Insert(0, system);
        // Keeps only the first MaxRecent entries, dropping the oldest.
        if (_recent.Count > MaxRecent) _recent.RemoveRange(MaxRecent, _recent.Count - MaxRecent);
        Save();
    }
    /// <summary>
    /// With several flags, true only when all are set. Has(0) is always true.
    /// </summary>
    public bool Has(MapOverlay o) => (Overlays & o) == o;
    /// <summary>
    /// XOR flips each given bit on its own, so toggling a combination never forces all of it on or
    /// off.
    /// </summary>
    public void Toggle(MapOverlay o) { Overlays ^= o; Save(); }

    // A missing "map" section, or no file at all, loads as empty
    // defaults; a corrupt one resets to them — prefs never block
    // connection. Invalid ids are dropped, so what we read as valid
    // comes back out on the next save.
    public static MapPrefs Load(string path)
    {
        var prefs = new MapPrefs(path);
        if (path == null) return prefs;
        try
        {
            if (!File.Exists(path)) return prefs;
            // A root that is not an object, or a "map" that is absent or not an object, loads as
            // defaults without throwing.
            if (JsonNode.Parse(File.ReadAllText(path))?["map"] is not JsonObject m) return prefs;
            // Distinct runs before Take, so duplicates don't use up the cap. First occurrences
            // keep their order.
            prefs._bookmarks.AddRange(Ids(m["bookmarks"]).Distinct().Take(MaxBookmarks));
            prefs._recent.AddRange(Ids(m["recent"]).Distinct().Take(MaxRecent));
            // Only the low five bits survive: 0x25 loads as 5. A non-integer value leaves the
            // defaults.
            if (m["overlays"] is JsonValue v && v.TryGetValue<int>(out int bits))
                prefs.Overlays = (MapOverlay)(bits & 31);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException)
        {
            // Anything appended before the exception is discarded, so a half-read file never
            // yields partial prefs.
            prefs._bookmarks.Clear();
            prefs._recent.Clear();
            prefs.Overlays = DefaultOverlays;
        }
        return prefs;
    }

    // Rewrites only our "map" section; a file damaged beyond reading is
    // replaced outright. Best-effort: false on a failed write — the flip
    // just applied stays in memory.
    public bool Save()
    {
        if (_path == null) return true;
        try
        {
            JsonObject root;
            // Unparsable JSON, or a root that isn't an object, is replaced by an empty object. The
            // file's other keys are then lost on this write.
            try { root = File.Exists(_path) ? JsonNode.Parse(File.ReadAllText(_path)) as JsonObject ?? new JsonObject() : new JsonObject(); }
            catch (JsonException) { root = new JsonObject(); }
            root["map"] = new JsonObject
            {
                ["bookmarks"] = new JsonArray(_bookmarks.Select(b => (JsonNode)JsonValue.Create(b)).ToArray()),
                ["recent"] = new JsonArray(_recent.Select(b => (JsonNode)JsonValue.Create(b)).ToArray()),
                ["overlays"] = (int)Overlays,
            };
            // GetFullPath gives a bare file name a directory, so GetDirectoryName never returns
            // empty here.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Anything that isn't a uint (negative, fractional, string, nested) is skipped. A node that
    /// isn't an array yields nothing.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<uint> Ids(JsonNode n)
        => n is JsonArray a ? a.OfType<JsonValue>().Select(v => v.TryGetValue<uint>(out uint id) ? (uint?)id : null).OfType<uint>()
           : System.Array.Empty<uint>();
}
