/*
 * Shows a scrollable list of the skins the player owns for one hull type and applies the one they
 * pick through the game client. Show stores the hull and ship name and resets the list. Draw runs
 * each frame while Open: it draws the header buttons, then the default rows, then one row per
 * owned skin, and it returns whether Store was pressed. The default rows pass an empty item id to
 * ApplySkin.
 */
using System;
using System.Linq;
using So.ClientCore;
using So.UI;

namespace So.Client;

/// <summary>
/// Dressing your ship. A cosmetic changes how a ship looks and does nothing else.
/// This panel picks ONE look for every ship of that type; the Store button
/// is reported to the caller.
/// </summary>
internal sealed class SkinPicker
{
    public bool Open { get; private set; }

    public void Show(string hullType, string shipName)
    {
        Open = true;
        _hull = hullType;
        _ship = shipName;
        _list.Reset();
    }

    public void Close() => Open = false;

    public bool Draw(UiContext ui, UiFont body, UiFont small, GameClient online, UiRect area)
    {
        if (!Open)
        {
            // A closed panel draws nothing and reports no Store press.
            return false;
        }

        var s = ui.Scale;
        float pad = 18f * s;
        var owned = online.SkinsFor(_hull).ToList();
        // The Original model row appears only when at least one owned skin uses the model slot.
        bool hasModel = owned.Any(k => k.Slot == "model");

        float rowH = MathF.Round(body.LineHeight + 14f * s);
        float x = area.X + pad, w = area.W - pad * 2f;
        float y = area.Y + 10f * s;

        // Measure the two buttons first — the title must stop clear of them.
        float backW = MathF.Max(120f * s, body.Measure(Loc.T("All looks")) + 28f * s);
        float storeW = MathF.Max(110f * s, body.Measure(Loc.T("Store")) + 28f * s);
        // The Store result is not acted on here; it is returned at the end of Draw.
        bool store = ui.Named(Loc.T("More skins in the store")).Button("skin.store",
            new UiRect(area.Right - pad - storeW, y, storeW, rowH), Loc.T("Store"), body, 6f * s);
        if (ui.Named(Loc.T("Back to all looks")).Button("skin.back",
            new UiRect(area.Right - pad - storeW - 10f * s - backW, y, backW, rowH), Loc.T("All looks"), body, 6f * s))
        {
            // Back only hides the panel, and a Store press from this same frame is still returned.
            Open = false;
        }

        // The title width leaves room for both buttons and 30 scaled units of gaps. For example,
        // with w=600, storeW=110, backW=120 and s=1, the title gets 340.
        float titleW = w - storeW - backW - 30f * s;
        ui.Label(body, x, y, Hud.Fit(body, Loc.F("Skin: {0}", _ship), titleW), Theme.Text);
        ui.Label(small, x, y + body.LineHeight, Hud.Fit(small, Loc.F("{0} · every ship of this type wears the choice", _hull), titleW), Theme.TextDim);
        y += MathF.Max(rowH, body.LineHeight + small.LineHeight) + 12f * s;

        // An empty id means nothing is worn in that slot, so the default row shows as wearing.
        string wornPaint = online.WornOn(_hull, "paint")?.ItemId ?? "";
        string wornModel = online.WornOn(_hull, "model")?.ItemId ?? "";

        var list = new UiRect(area.X, y, area.W, MathF.Max(rowH, area.Bottom - pad - y));
        // One default paint row, plus an optional model row, plus one row per skin. Three skins
        // and a model row give 5 rows.
        int rows = 1 + (hasModel ? 1 : 0) + owned.Count;
        float ry = _list.Begin(ui, list, rows * (rowH + 6f * s) + (owned.Count == 0 ? small.LineHeight + 12f * s : 0f));

        // Local helper: a row that fits draws its button; off screen draws nothing.
        bool Row(string id, string label, uint? edge = null)
        {
            var r = new UiRect(x, ry, w, rowH);
            ry += rowH + 6f * s;
            // A row partly outside the viewport is skipped, but ry has already advanced, so the
            // rows below it keep their positions.
            return r.Y >= list.Y && r.Bottom <= list.Bottom
                && ui.Button(id, r, label, body, 6f * s, enabled: true, edge: edge);
        }

        if (Row("skin.default", wornPaint.Length == 0 ? Loc.T("Default paint (wearing)") : Loc.T("Default paint")))
        {
            online.ApplySkin(_hull, "", "paint");
        }
        if (hasModel && Row("skin.original", wornModel.Length == 0 ? Loc.T("Original model (wearing)") : Loc.T("Original model")))
        {
            online.ApplySkin(_hull, "", "model");
        }
        foreach (var o in owned)
        {
            // Each skin is checked against the worn item in its own slot, so a paint and a model
            // can both show as wearing.
            bool worn = o.ItemId == (o.Slot == "model" ? wornModel : wornPaint);
            if (Row("skin." + o.ItemId, worn ? Loc.F("{0} (wearing)", o.Name) : o.Name,
                    edge: worn ? Theme.Accent : null))
            {
                online.ApplySkin(_hull, o.ItemId, o.Slot);
            }
        }
        // The empty-hull message is drawn only when it fits inside the visible list.
        if (owned.Count == 0 && ry + 6f * s >= list.Y && ry + small.LineHeight <= list.Bottom)
        {
            ui.Label(small, x, ry + 6f * s, Loc.T("You own no skins for this hull type."), Theme.TextDim);
        }

        // This closes the scroll region opened by Begin above.
        _list.End(ui);
        return store;
    }

    private readonly ScrollList _list = new();
    private string _hull = "";
    private string _ship = "";
}
