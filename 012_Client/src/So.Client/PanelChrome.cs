using So.UI;

namespace So.Client;

// Every full panel's furniture: the moveable window, the head (title and
// close), the close hint beside it, and the filter box a list wears with the
// rule its rows are matched by. The station's heads (StationChrome.BackBar)
// add back and crumbs to the same PanelHead.
internal static class PanelChrome
{
    // Opens the panel's window; the title row is the part it is dragged by.
    public static PanelWindow Window(UiContext ui, string id, ref UiRect rect, UiFont title, float pad)
        => ui.Window(id, ref rect, pad + title.LineHeight);

    /// <summary>
    /// For a head whose title row height is not taken from a font.
    /// </summary>
    public static PanelWindow Window(UiContext ui, string id, ref UiRect rect, float titleHeight)
        => ui.Window(id, ref rect, titleHeight);

    // The same window for a caller that closes it itself (ui.EndWindow).
    public static bool BeginWindow(UiContext ui, string id, ref UiRect rect, UiFont title, float pad)
        => ui.BeginWindow(id, ref rect, pad + title.LineHeight);

    // The panel, its title on the left and Close on the right of the head row.
    public static PanelHead Begin(UiContext ui, UiRect r, UiFont title, UiFont button, string caption, string id,
                                  float pad, float radius = 10f, uint? edge = null)
    {
        float s = ui.Scale;
        ui.WindowPanel(r, radius * s, edge);
        float top = r.Y + pad;
        // The row is at least 28 scaled pixels, taller when the title font needs it.
        float rowH = MathF.Max(28f * s, title.LineHeight);
        float closeW = Em.ButtonW(ui, button, Loc.T("Close"), 90f, 20f);
        // Close is 28 scaled pixels high, centred in the row against the right padding.
        var b = new UiRect(r.Right - pad - closeW, top + (rowH - 28f * s) / 2f, closeW, 28f * s);

        float x = r.X + pad;
        // Leaves a 16 scaled pixel gap between the title and Close.
        float room = b.X - 16f * s - x;
        // The title is shortened only when it does not fit in full.
        string shown = title.Measure(caption) <= room ? caption : Hud.Fit(title, caption, room);
        ui.Label(title, x, top + (rowH - title.LineHeight) / 2f, shown, Theme.Text);
        bool closed = ui.Button(id + ".close", b, Loc.T("Close"), button, 4f * s);

        return new PanelHead
        {
            Panel = r, Pad = pad, Top = top,
            TitleRight = x + title.Measure(shown),
            ToolsRight = b.X - 12f * s,
            Below = top + rowH,
            Closed = closed,
        };
    }

    // "K or Esc to close" for a panel its key toggles, else "Esc to close".
    public static string CloseHint(GameAction? key)
        => key is { } k ? Loc.F("{0} or Esc to close", KeyBindings.Key(k)) : Loc.T("Esc to close");

    // The close hint in the head row: at x when given, else right-aligned
    // against the head's tools, which then end left of it. Dropped when it
    // would run into the title.
    public static void Hint(UiContext ui, ref PanelHead head, UiFont small, GameAction? key = null,
                            float x = float.NaN, string? text = null)
    {
        float s = ui.Scale;
        string hint = text ?? CloseHint(key);
        float w = small.Measure(hint);
        bool right = float.IsNaN(x);
        float left = right ? head.ToolsRight - w : x;
        // The hint must stay 12 scaled pixels clear of the title and inside the right padding, or
        // it is not drawn.
        if (left < head.TitleRight + 12f * s || left + w > head.Panel.Right - head.Pad) return;
        float rowH = head.Below - head.Top;
        ui.Label(small, left, head.Top + (rowH - small.LineHeight) / 2f, hint, Theme.TextDim);
        // Only a right-aligned hint moves ToolsRight, so later tools end 12 scaled pixels left of
        // it.
        if (right) head.ToolsRight = left - 12f * s;
    }

    // Height of a filter box in this font.
    public static float FilterHeight(UiContext ui, UiFont small) => small.LineHeight + 8f * ui.Scale;

    // A one-line filter box with a dim placeholder while empty. True the
    // frame its text changes (the caller resets its list).
    public static bool Filter(UiContext ui, string id, UiRect r, UiFont small, ref string filter,
                              string? placeholder = null, Action? onChanged = null)
    {
        // Kept so a change made by the text box this frame can be detected.
        string before = filter;
        ui.Named(placeholder ?? Loc.T("Filter")).TextBox(id, r, ref filter, small, 64);
        if (filter.Length == 0)
            ui.Label(small, r.X + 6f * ui.Scale, r.Y + (r.H - small.LineHeight) / 2f,
                     placeholder ?? Loc.T("Filter..."), Theme.TextDim);
        // onChanged runs before true is returned, and only on the frame the text changed.
        if (filter == before) return false;
        onChanged?.Invoke();
        return true;
    }

    // A row matches when every word of the filter is found, case aside, in
    // one of its fields; an empty filter matches every row.
    public static bool Matches(string filter, params string?[] fields)
    {
        // Words split on spaces only, and each may be found in a different field. "ion drive"
        // matches fields "Ion cannon" and "Drive".
        foreach (var word in filter.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            bool found = false;
            foreach (var f in fields)
                if (f != null && f.Contains(word, StringComparison.OrdinalIgnoreCase)) { found = true; break; }
            if (!found) return false;
        }
        return true;
    }
}
