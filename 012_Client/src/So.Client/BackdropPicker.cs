using So.UI;

namespace So.Client;

// The backdrop picker: a modal list of catalogued backdrops, opened by
// a click on the empty space around a docked ship, so it draws as a
// modal overlay that never swaps the scene.
internal sealed class BackdropPicker : IFullPanel
{
    public bool Open { get; private set; }
    public void Show() => Open = true;
    public void Close() => Open = false;
    void IFullPanel.Close(UiContext ui) => Close(); // modal: nothing to release

    // Draws a frame when open and returns the look action it produced,
    // or null. Only `backdrop` rows are listed: this picker is about the
    // room behind the ship, not hulls, skins, effects or decals.
    public LooksAction Draw(UiContext ui, UiFont title, UiFont body, UiFont small,
        System.Collections.Generic.IReadOnlyList<LookRow> rows, out bool store)
    {
        // The out flag is cleared before the early return, so a closed picker never reports a
        // store click.
        store = false;
        if (!Open) return null;
        var backdrops = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(rows, r => r.Slot == "backdrop"));
        float k = ui.Scale, pad = 14 * k, rowH = System.MathF.Round(body.LineHeight + 14 * k);
        float width = System.MathF.Min(420 * k, ui.Width - 32 * k);
        // Height is the title, the subtitle, one row plus a gap per backdrop, and one more row for
        // the Store and Close buttons pinned to the bottom. With no backdrops, only that button
        // row remains.
        float height = pad * 2 + title.LineHeight + small.LineHeight + 10 * k
            + backdrops.Count * (rowH + 6 * k) + rowH;
        var r = new UiRect(System.MathF.Round((ui.Width - width) / 2),
            System.MathF.Round((ui.Height - height) / 2), width, height);
        // The window chrome takes the rect by reference, so everything below lays out from r as it
        // stands after this call.
        using var win = PanelChrome.Window(ui, "backdrop", ref r, title, pad);
        ui.Panel(r, 8 * k, Theme.Accent);
        float x = r.X + pad, y = r.Y + pad;
        ui.Label(title, x, y, Loc.T("Backdrop"), Theme.Text);
        y += title.LineHeight;
        ui.Label(small, x, y, Loc.T("Shown behind your ship while docked here."), Theme.TextDim);
        y += small.LineHeight + 10 * k;
        LooksAction action = null;
        // Every row's button gets one width, sized to the wider of the two labels, so the buttons
        // line up.
        float btnW = System.MathF.Max(110 * k,
            System.MathF.Max(body.Measure(Loc.T("Wear it")), body.Measure(Loc.T("Take off"))) + 28 * k);
        foreach (var row in backdrops)
        {
            ui.Label(body, x, y + (rowH - body.LineHeight) / 2,
                Hud.Fit(body, row.Name, width - pad * 3 - btnW), row.Worn ? Theme.Accent : Theme.Text);
            var b = new UiRect(r.Right - pad - btnW, y, btnW, rowH);
            if (row.Worn)
            {
                if (ui.Named(Loc.F("Take off {0}", row.Name)).Button(
                    "backdrop.off." + row.ItemId, b, Loc.T("Take off"), body, 6 * k, true, Theme.Accent))
                    action = new LooksAction.Wear(row.Target, "", row.Slot);
            }
            else if (ui.Named(Loc.F("Wear {0}", row.Name)).Button(
                    "backdrop." + "wear." + row.ItemId, b, Loc.T("Wear it"), body, 6 * k, true))
                action = new LooksAction.Wear(row.Target, row.ItemId, row.Slot);
            y += rowH + 6 * k;
        }
        // Store and Close split the width left after three pads. A width of 420 and a pad of 14
        // give two 189-wide buttons.
        float halfW = (width - pad * 3) / 2;
        var storeRect = new UiRect(x, r.Bottom - pad - rowH, halfW, rowH);
        if (ui.Named(Loc.T("More backdrops in the store")).Button(
            "backdrop.store", storeRect, Loc.T("Store"), body, 6 * k, true)) store = true;
        var close = new UiRect(x + halfW + pad, r.Bottom - pad - rowH, halfW, rowH);
        if (ui.Named(Loc.T("Close the backdrop picker")).Button(
            "backdrop.close", close, Loc.T("Close"), body, 6 * k, true)) Open = false;
        return action;
    }
}
