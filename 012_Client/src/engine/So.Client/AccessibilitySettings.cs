using System.Text.Json.Nodes;
using So.ClientCore;
using So.UI;

namespace So.Client;

/// <summary>
/// The player's accessibility and controls choices: key bindings, interface size, text
/// size, colour-blind palette, reduced flashing and how solid windows are. <see cref="Apply"/>
/// makes them live (the theme, the flash limiter, the bindings every key check reads);
/// <see cref="Save"/> writes them to the profile folder.
/// </summary>
internal sealed class AccessibilitySettings
{
    /// <summary>accessibility.json in the current profile's folder.</summary>
    public static string DefaultPath => Path.Combine(UserFolder.Current, "accessibility.json");

    public KeyBindings Keys { get; } = new();

    /// <summary>The interface size as a factor of the screen's own, 0.75..2.</summary>
    public float UiScale { get; set; } = 1f;

    public TextSize Text { get; set; } = TextSize.Normal;

    public bool ColourBlind { get; set; }

    public bool ReduceFlashing { get; set; }

    /// <summary>How solid window backs are, 0 (see-through) to 1 (solid).</summary>
    public float WindowBacking { get; set; } = 1f;

    public void Apply()
    {
        Theme.ColourBlind = ColourBlind;
        Access.ReduceFlashing = ReduceFlashing;
        Theme.WindowBacking = (byte)Math.Clamp(MathF.Round(WindowBacking * 255f), 0, 255);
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
        if (Path.GetDirectoryName(Path.GetFullPath(path)) is { } dir) Directory.CreateDirectory(dir);
        File.WriteAllText(path, o.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }
}
