using So.UI;

namespace So.Client;

/// <summary>One screen's plain-language explanations: a quiet Info button per section that opens a short
/// accent tip beneath it. Which sections are open lives here, by key.</summary>
internal sealed class InfoFold
{
    private readonly System.Collections.Generic.HashSet<string> _open = new();

    public bool IsOpen(string key) => _open.Contains(key);

    public void Toggle(string key)
    {
        // Remove reports whether the key was open, so an absent key is added and a present one
        // dropped in one pass.
        if (!_open.Remove(key))
            _open.Add(key);
    }

    public void CloseAll() => _open.Clear();

    /// <summary>The small disclosure marker — ▸ closed, ▾ open — falling back
    /// to >/v where the font lacks the triangle glyphs.</summary>
    public static string Mark(UiFont font, bool open) =>
        open ? (font.Has('▾') ? "▾" : "v") : (font.Has('▸') ? "▸" : ">");

    /// <summary>The tip button. It carries what the tip is ABOUT in its own end, with a ^/v marker
    /// beside it — "Cargo (items to HANDLE) v" — so the opener says its word. The default word stays
    /// "Info". An explicit Name overrides the wire name outright, for tips whose accessible label
    /// would otherwise restate a panel title already one line above.</summary>
    public bool Press(UiContext ui, UiFont small, string id, string key,
        UiRect r, string label = null, string name = null, uint? edge = null)
    {
        // Open state is read before the toggle, so the marker reflects the state this frame
        // started with.
        var word = (label ?? Loc.T("Info")) + (IsOpen(key) ? " ^" : " v");
        if (!ui.Named(name ?? word)
            .Button(id, r, word, small, 4f * ui.Scale, enabled: true,
                edge: IsOpen(key) ? Theme.Accent : edge))
            return false;
        Toggle(key);
        return true;
    }

    public static float Width(UiContext ui, UiFont small, string label = null) =>
        Em.ButtonW(ui, small, (label ?? Loc.T("Info")) + " v", 64f, 20f);

    /// <summary>An explanation as an accent-keyed block: a 2px bar in the accent over a faint tint,
    /// the text wrapped inside it.</summary>
    public static float Text(UiContext ui, UiFont small, float x, float y, float width, string text)
    {
        var s = ui.Scale;
        var lines = small.Wrap(text, width - 16f * s);
        // Four scaled pixels of padding sit above and below the text: three lines of 14px at scale
        // 1 give 50.
        var h = lines.Count * small.LineHeight + 8f * s;
        ui.Draw.Rect(new UiRect(x, y, width, h), DrawList.WithAlpha(Theme.Accent, .07f));
        // The accent bar never goes below 2px and stays on whole pixels at any scale.
        ui.Draw.Rect(new UiRect(x, y, System.MathF.Max(2f, System.MathF.Round(2f * s)), h), Theme.Accent);
        var ty = y + 4f * s;
        foreach (var line in lines)
        {
            ui.Label(small, x + 10f * s, ty, line, Theme.Text);
            ty += small.LineHeight;
        }
        return h;
    }
}
