using System.Numerics;
using So.Sim;
using So.UI;

namespace So.Client;

/// <summary>
/// A drop-down list with a type-to-filter box. The box starts empty, so every choice shows,
/// in the order the caller gives. Typing narrows the list; Back closes it, changing nothing.
/// One list is open at a time, keyed by the id of the choice button that opened it.
/// </summary>
internal sealed class ListPicker
{
    private readonly ScrollList _list = new();
    private string _filter = "";

    public string? OpenId { get; private set; }
    public bool IsOpen(string id) => OpenId == id;

    /// <summary>
    /// Toggling the open id closes it, and any other id opens that one. Either way the filter and
    /// the scroll start fresh.
    /// </summary>
    public void Toggle(string id)
    {
        OpenId = OpenId == id ? null : id;
        _filter = "";
        _list.Reset();
    }

    /// <summary>
    /// Leaves the filter as it is; the next Toggle clears it.
    /// </summary>
    public void Close() => OpenId = null;

    /// <summary>The choice button: a Button showing the label with a drop marker, filled with
    /// the accent while its list is open, with an optional icon for rows that are items.
    /// `name` gives the button a readable test name; null uses the label.</summary>
    public void Choice(UiContext ui, string id, UiRect r, string label, UiFont font, string? icon = null, string? name = null)
    {
        float s = ui.Scale;
        // The text keeps 12 px (scaled) of padding, or whatever width the icon leaves.
        float w = icon == null ? r.W - 12 * s : ItemIcons.ButtonTextWidth(r.W, r.H, s);
        if (ui.Named(name ?? label).Button(id, r, Hud.Fit(font, label + "  v", w), font,
            4 * s, true, edge: IsOpen(id) ? Theme.Accent : null))
        { Toggle(id); }
        if (icon != null) ItemIcons.OnButton(ui.Draw, r, icon, s);
    }

    /// <summary>Draws the list when it is open: a back button, the filter box, and the filtered
    /// choices as a scrolling list. Returns the index of a chosen one this frame, or -1.</summary>
    public int Draw(UiContext ui, UiRect area, UiFont body, UiFont small, string title,
        IReadOnlyList<(string Id, string? Key, string? Icon)> rows, int current)
    {
        // When closed, it draws nothing and reports no choice.
        if (OpenId == null) return -1;
        float s = ui.Scale;
        ui.Label(small, area.X, area.Y + 4 * s, Hud.Fit(small, title, area.W - 100 * s), Theme.Accent);
        // Back closes the list and changes nothing.
        if (ui.Named(Loc.T("Back, nothing changed")).Button(OpenId + ".back", new UiRect(area.Right - 90 * s, area.Y, 90 * s, 24 * s), Loc.T("Back"), small, 4 * s, true))
        { Close(); return -1; }
        float y = area.Y + 30 * s;

        // A changed filter scrolls back to the top of the narrowed list.
        if (PanelChrome.Filter(ui, OpenId + ".filter", new UiRect(area.X, y, area.W, small.LineHeight + 10 * s), small, ref _filter, onChanged: null)) _list.Reset();
        y += PanelChrome.FilterHeight(ui, small) + 6 * s;

        var matching = new List<int>();
        // Holds indices into rows, so both the returned index and current refer to the caller's
        // list, not the filtered one.
        for (int i = 0; i < rows.Count; i++)
            if (PanelChrome.Matches(_filter, rows[i].Id, rows[i].Key)) matching.Add(i);
        const int rowH = 28;
        float fixedH = rowH * s;
        // Never shorter than one row, even when the area ends above y.
        var view = new UiRect(area.X - 4 * s, y, area.W + 8 * s, MathF.Max(fixedH, area.Bottom - y));
        // Returns before Begin, so there is no End to pair.
        if (matching.Count == 0) { ui.Label(small, area.X, y + 4 * s, Loc.T("Nothing matches."), Theme.TextDim); return -1; }

        float contentY = _list.Begin(ui, view, matching.Count * fixedH);
        int picked = -1;
        foreach (int idx in matching)
        {
            var r = new UiRect(area.X, contentY, area.W - 10 * s, fixedH - 2 * s);
            contentY += fixedH;
            // Rows out of view are skipped but still advance contentY, which keeps later rows in
            // place.
            if (r.Bottom < view.Y || r.Y > view.Bottom) continue;
            (string id, string? key, string? icon) = rows[idx];
            // current is compared with the caller's index, so it stays marked under any filter.
            if (idx == current) ui.Draw.RoundRect(r, 3 * s, Theme.ButtonHover);
            else if (ui.Hovered(r)) ui.Draw.RoundRect(r, 3 * s, Theme.Button);
            // The key sits at the row's right edge, beside each name.
            float tag = key == null ? 0 : MathF.Min(small.Measure(key), r.W * 0.45f);
            float textW = r.W - 12 * s - (tag > 0 ? tag + 12 * s : 0);
            if (icon != null)
                ItemIcons.Label(ui, body, r.X + 6 * s, r.Y + (r.H - body.LineHeight) / 2, icon,
                    Hud.Fit(body, id, textW - ItemIcons.Indent(ui, body)), idx == current ? Theme.Accent : Theme.Text);
            else ui.Label(body, r.X + 6 * s, r.Y + (r.H - body.LineHeight) / 2f, Hud.Fit(body, id, textW), idx == current ? Theme.Accent : Theme.Text);
            if (key != null) ui.Label(small, r.Right - 6 * s - tag, r.Y + (r.H - small.LineHeight) / 2f, Hud.Fit(small, key, tag), Theme.TextDim);
            // A row answers to the name it shows, so a test can pick it by that name.
            if (picked < 0) { if (ui.Named(id).ClickArea($"{OpenId}.row.{idx}", r)) picked = idx; }
        }
        _list.End(ui);
        // A pick closes the list, so the caller sees the choice once.
        if (picked >= 0) Close();
        return picked;
    }
}
