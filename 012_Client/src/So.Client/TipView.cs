using System.Text.Json.Nodes;
using So.ClientCore;
using So.Sim.Fitting;
using So.UI;

namespace So.Client;

/// <summary>The tutorial card drawn above the hold zone. Tips, waypoint guidance and warnings
/// share one box. The <see cref="T"/> seam is the localisation boundary.</summary>
sealed class TipView
{
    bool _hold, _fuel, _dockRange, _docked, _rock, _ship, _xp, _notice, _bays, _orbit;
    internal const double OrbitAfterSeconds = 60;
    double _flown;
    double _lastStep = double.NaN;

    public Func<string, string> T { get; init; } = Loc.Translator;

    /// <summary>The hold zone's top edge. The card sits above it. When null, the HUD's own
    /// layout gives the edge.</summary>
    public float? BarTop { get; set; }

    /// <summary>Draws the active tip, if any. It offers one dismiss.</summary>
    public void Draw(UiContext ui, UiFont body, UiFont small, TipBook book, double now)
    {
        var tip = book.Showing(now);
        if (tip is null)
        {
            return;
        }

        // Full strength until age 10.5, then fading to a floor of 0.3 at age 12 and after. At age
        // 11.25 the value is (12 - 11.25) / 1.5 = 0.5.
        var fade = (float)Math.Clamp((12 - book.Age(now)) / 1.5, 0.3, 1);
        if (Box(ui, body, small, T("TIP"), KeyBindings.Expand(T(tip.Text)),
                "tip.dismiss", T("Dismiss the tip"), Theme.Accent, fade))
        {
            book.Dismiss();
        }
    }

    /// <summary>A waypoint hint. It shares the tip's geometry and body stack, so
    /// the guide cannot be a second narrow card that must be learned separately.</summary>
    public bool DrawGuide(UiContext ui, UiFont body, UiFont small, string text) =>
        DrawGuide(ui, body, small, text, null) == GuideClick.Dismiss;

    internal enum GuideClick
    {
        None,
        Dismiss,
        Show,
    }

    internal GuideClick DrawGuide(UiContext ui, UiFont body, UiFont small, string text,
        string? show)
    {
        // The chip flag holds only for this one Box call, so the tip card drawn through Draw never
        // gets the chip.
        _showChip = show is not null;
        var dismissed = Box(ui, body, small, T("GUIDE"), KeyBindings.Expand(text),
            "guide.dismiss", T("Dismiss the guidance hint"), Hud.WaypointColour, 1);
        _showChip = false;
        // A dismiss outranks a chip click if both land in the same frame.
        return dismissed ? GuideClick.Dismiss : _showClicked ? GuideClick.Show : GuideClick.None;
    }

    internal GuideClick DrawWarning(UiContext ui, UiFont body, UiFont small, string text)
    {
        _showChip = true;
        // These overrides replace the chip's default text, id and tooltip, and are cleared after
        // the call so the guide's "Show me" chip is unaffected.
        _chip = (T("Don't remind me again"), "bh.never",
            T("Do not show the black-hole insurance warning again"));
        var dismissed = Box(ui, body, small, T("WARNING"), text,
            "bh.gotit", T("Dismiss the black-hole insurance warning"), Theme.Warning, 1);
        _showChip = false; _chip = null;
        return dismissed ? GuideClick.Dismiss : _showClicked ? GuideClick.Show : GuideClick.None;
    }

    bool _showChip, _showClicked;
    (string Text, string Id, string? Tip)? _chip;

    bool Box(UiContext ui, UiFont body, UiFont small, string label, string text,
        string id, string name, uint edge, float fade)
    {
        // Cleared on every call so a click from an earlier box is not reported again.
        _showClicked = false;
        var s = ui.Scale;
        // The width is what remains between two side columns, each min(380s, 32% of the width)
        // plus 32s, clamped to 240s..560s. At s = 1 and a width of 1920: 1920 - 2 * 412 = 1096, so
        // the width is 560.
        var width = Math.Max(240 * s, Math.Min(560 * s, ui.Width - 2 * (Math.Min(380 * s, ui.Width * 0.32f) + 32 * s)));
        var pad = 10 * s;
        // The type, and the button that retires it, right-aligned.
        var labelWidth = small.Measure(label) + 12 * s;
        var dismiss = T("Got it");
        var dismissWidth = small.Measure(dismiss) + 20 * s;
        var chip = _chip?.Text ?? T("Show me");
        // The chip's width includes a 6s gap before the dismiss button. The button itself is drawn
        // 6s narrower.
        var chipW = _showChip ? small.Measure(chip) + 20 * s + 6 * s : 0;
        var lines = body.Wrap(text, width - 2 * pad - labelWidth - dismissWidth - chipW - 10 * s);
        // The box is never shorter than one button, even for a single short line.
        var height = Math.Max(lines.Count * body.LineHeight, small.LineHeight + 10 * s) + 2 * pad;
        var top = (BarTop ?? Hud.BarTopFor(ui.Height, s, small.LineHeight, body.LineHeight)) - body.LineHeight - 16 * s;
        var box = new UiRect(MathF.Round((ui.Width - width) / 2), MathF.Round(top - height),
            width, height);
        ui.Panel(box, 6 * s, DrawList.WithAlpha(edge, 0.6f * fade));
        ui.Block(box);
        ui.Label(small, box.X + pad, box.Y + pad + 2 * s, label, DrawList.WithAlpha(edge, fade));
        var y = box.Y + pad;
        foreach (var line in lines)
        {
            ui.Label(body, box.X + pad + labelWidth, y, line, DrawList.WithAlpha(Theme.Text, fade));
            y += body.LineHeight;
        }
        var buttonY = box.Y + (height - small.LineHeight - 10 * s) / 2;
        if (_showChip)
        {
            if (ui.Named(_chip?.Tip ?? T("Show me where")).Button(_chip?.Id ?? "guide.show",
                new UiRect(box.Right - pad - dismissWidth - chipW, buttonY, chipW - 6 * s,
                    small.LineHeight + 10 * s), chip, small, 4 * s, true))
            {
                _showClicked = true;
            }
        }
        return ui.Named(name).Button(id, new UiRect(box.Right - pad - dismissWidth, buttonY,
            dismissWidth, small.LineHeight + 10 * s), dismiss, small, 4 * s, true);
    }

    /// <summary>The tip-progress file: a JSON object of counters under "tips". A missing,
    /// unreadable or corrupt file is an empty book.</summary>
    public static Dictionary<string, int> Load(string path)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(path))
            {
                return counts;
            }

            // Entries whose value is not an int, such as a string or 1.5, are skipped rather than
            // failing the whole file.
            if (JsonNode.Parse(File.ReadAllText(path))?["tips"] is JsonObject tips)
            {
                foreach (var (Id, Value) in tips)
                {
                    if (Value is JsonValue v && v.TryGetValue<int>(out var seen))
                    {
                        counts[Id] = seen;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or System.Text.Json.JsonException or InvalidOperationException)
        {
            // Unreadable or corrupt: the tips count again.
        }

        return counts;
    }

    public static bool Save(string path, IReadOnlyDictionary<string, int> counts)
    {
        try
        {
            JsonObject root;
            try
            {
                // Read the whole file first: any other key is another's to keep.
                root = File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject existing
                    ? existing : [];
            }
            catch (System.Text.Json.JsonException)
            {
                root = []; // garbage is rewritten, as Load reads it as empty
            }

            // The counters are rebuilt from counts alone, so an id missing from counts is dropped
            // from the file.
            var tips = new JsonObject();
            foreach (var (id, seen) in counts)
            {
                tips[id] = seen;
            }

            root["tips"] = tips;
            // A scratch file then a move: a crash leaves either the whole old file or the
            // whole new one, never half of one.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not fatal: the tips show again, nothing else is lost.
            return false;
        }
    }
}
