using System.Text.Json.Nodes;
using So.ClientCore;
using So.UI;

namespace So.Client;

/// <summary>
/// The player's accessibility and controls choices: key bindings, interface size, text
/// size, colour-blind palette, reduced flashing and how solid windows are. <see cref="Apply"/>
/// makes them live (the theme, the flash limiter, the bindings every key check reads);
/// <see cref="Save"/> writes them to the profile folder and <see cref="Load"/> reads them back.
/// </summary>
internal sealed class AccessibilitySettings
{
    /// <summary>accessibility.json in the current profile's folder.</summary>
    public static string DefaultPath => Path.Combine(UserFolder.Current, "accessibility.json");

    /// <summary>
    /// Bindings are read and written as one JSON object under "keys".
    /// </summary>
    public KeyBindings Keys { get; init; } = new();

    /// <summary>The interface size as a factor of the screen's own, 0.75..2.</summary>
    public float UiScale { get; set; } = 1f;

    /// <summary>
    /// Small makes fonts at 0.875 and Large at 1.25; anything else uses 1.
    /// </summary>
    public TextSize Text { get; set; } = TextSize.Normal;

    /// <summary>The text size as the factor the fonts are made at (the fonts' text scale).</summary>
    public float TextScale => Text switch { TextSize.Small => 0.875f, TextSize.Large => 1.25f, _ => 1f };

    public bool ColourBlind { get; set; }

    public bool ReduceFlashing { get; set; }

    /// <summary>How solid window backs are, 0 (see-through) to 1 (solid).</summary>
    public float WindowBacking { get; set; } = 1f;

    public void Apply()
    {
        Theme.ColourBlind = ColourBlind;
        Access.ReduceFlashing = ReduceFlashing;
        // Maps 0..1 to a byte. For example, 0.5 gives 127.5, which rounds to 128. Values outside
        // 0..1 are clamped to 0 or 255.
        Theme.WindowBacking = (byte)Math.Clamp(MathF.Round(WindowBacking * 255f), 0, 255);
        // This makes these bindings the ones every key check reads from now on.
        KeyBindings.Current = Keys;
    }

    public void Save(string path)
    {
        var o = new JsonObject
        {
            ["keys"] = Keys.ToJson(),
            ["uiScale"] = UiScale,
            ["text"] = Text.ToString(),
            ["colourBlind"] = ColourBlind,
            ["reduceFlashing"] = ReduceFlashing,
            ["windowBacking"] = WindowBacking,
        };
        // GetFullPath gives a bare file name a directory, and the profile folder is created if it
        // is missing.
        if (Path.GetDirectoryName(Path.GetFullPath(path)) is { } dir) Directory.CreateDirectory(dir);
        File.WriteAllText(path, o.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>What <see cref="Save"/> wrote, the keys through <see cref="KeyBindings.FromJson"/>; the
    /// defaults for what a missing or unreadable file does not hold.</summary>
    public static AccessibilitySettings Load(string path)
    {
        try
        {
            // A missing file, or JSON that is not an object (an array or a number), gives all
            // defaults.
            if (!File.Exists(path) || JsonNode.Parse(File.ReadAllText(path)) is not JsonObject o)
                return new AccessibilitySettings();
            // Each field falls back on its own. A wrong-typed "uiScale" gives 1 while the other
            // fields still load.
            return new AccessibilitySettings
            {
                Keys = KeyBindings.FromJson(o["keys"] as JsonObject),
                UiScale = o["uiScale"] is JsonValue scale && scale.TryGetValue(out float s) ? s : 1f,
                Text = o["text"] is JsonValue text && text.TryGetValue(out string? name) && Enum.TryParse(name, out TextSize t) ? t : TextSize.Normal,
                ColourBlind = o["colourBlind"] is JsonValue cb && cb.TryGetValue(out bool c) && c,
                ReduceFlashing = o["reduceFlashing"] is JsonValue rf && rf.TryGetValue(out bool r) && r,
                WindowBacking = o["windowBacking"] is JsonValue wb && wb.TryGetValue(out float w) ? w : 1f,
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Only I/O, access and JSON errors give defaults; any other exception propagates.
            return new AccessibilitySettings();
        }
    }
}
