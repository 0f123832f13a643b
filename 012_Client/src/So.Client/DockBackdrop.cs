using So.UI;

namespace So.Client;

// Pick the backdrop shown behind the ship while docked at a station
//. A click on the empty space around the ship opens it.
// Nothing else changes: the ship stays exactly where it is, and clicks
// on it keep flying.
//
// The backdrop drawing is library's job; this is only the picker, the
// hit test, and the prompt that shows the click is there.
internal sealed class DockBackdrop
{
    public bool Showing { get; private set; }

    // Leaving dock ends it, silently — a backdrop from one station has
    // no business behind the next one.
    public void Docked(bool docked) { if (!docked) Showing = false; }
    public void Show(bool on) => Showing = on;

    // Is a click on the empty space around the ship one to pick it?
    // Only while docked, only with no menu in the way, no gesture
    // already running (a look drag, usually), and clear of the ship's
    // own disc — that distance is the only difference between clicking
    // the ship (fly toward it) and clicking anywhere else (look).
    public static bool OnBackground(bool docked, bool covered, bool overUi,
        bool freeLook, System.Numerics.Vector2 mouse,
        System.Numerics.Vector2 ship, float shipRadiusPx)
        => docked && !covered && !overUi && !freeLook
           && System.Numerics.Vector2.Distance(mouse, ship) > shipRadiusPx;

    // Any backdrop catalogued at all.
    public static bool OpensPicker(System.Collections.Generic.IReadOnlyList<LookRow> rows)
        => System.Linq.Enumerable.Any(rows, r => r.Slot == "backdrop");

    // The affordance: a small framed prompt by the cursor.
    public static void Hint(UiContext ui, UiFont small)
    {
        float s = ui.Scale;
        string t = Loc.T("Change backdrop");
        // The prompt sits 14 by 10 scaled pixels off the cursor, rounded to whole pixels. The text
        // is inset 7 across and 4 down, which is half of the added 14 and 8, so the margins are
        // even on both sides.
        var r = new UiRect(System.MathF.Round(ui.Mouse.X + 14 * s),
            System.MathF.Round(ui.Mouse.Y + 10 * s),
            small.Measure(t) + 14 * s, small.LineHeight + 8 * s);
        ui.Draw.RoundRect(r, 4 * s, Theme.Panel);
        // The border is never thinner than one pixel, even when the scale is below 1.
        ui.Draw.RoundBorder(r, 4 * s, System.MathF.Max(1, System.MathF.Round(s)), Theme.PanelEdge);
        ui.Draw.Text(small, r.X + 7 * s, r.Y + 4 * s, t, Theme.Text);
    }
}
