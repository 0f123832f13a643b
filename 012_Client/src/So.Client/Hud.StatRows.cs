/*
 * Draws HUD rows of a dim label, a meter bar and a right-aligned value, with the layout state
 * passed in a ref struct. Each call advances that struct's y by one row height, so calls made in
 * turn with the same struct stack downward. DrawStatRow takes a fraction and shows it as a
 * percentage unless the caller passes its own text. DrawShareRow takes a byte share out of 255.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using So.UI;

namespace So.Client;

// The in-flight HUD: the numbers the pilot flies by.
internal sealed partial class Hud
{
    // One stat row: the label, the bar, and the amount. A caller with a count passes its own
    // text; otherwise the fraction shows as a percentage.
    private void DrawStatRow(string label, double fraction, uint colour, [Optional, DefaultParameterValue(null)] string text, ref StatRow a)
    {
        // A NaN or infinite fraction counts as 0, and the result is clamped to 0..1. For example,
        // 1.4 fills the bar and shows "100%".
        double c = Math.Clamp(double.IsFinite(fraction) ? fraction : 0d, 0d, 1d);
        a.ui.Label(_tiny, a.x, a.y + (a.rowH - _tiny.LineHeight) / 2f, Loc.T(label), Theme.TextDim);
        // The bar is centred on the row's midline, 6 scaled points thick but never under 4.
        a.ui.Meter(new UiRect(a.x + a.labelW, MathF.Round(a.y + a.rowH / 2f - 3f * a.s), a.barW, MathF.Max(4f, MathF.Round(6f * a.s))), c, colour);
        string shown = text ?? $"{c * 100d:0}%";
        // Right-aligns the value against the panel's right edge, inset by the padding.
        float textX = a.panel.Right - a.pad - _tiny.Measure(shown.AsSpan());
        a.ui.Label(_tiny, textX, a.y + (a.rowH - _tiny.LineHeight) / 2f, shown, Theme.Text);
        // Moves down one row so the next call with this struct draws below.
        a.y = a.y + a.rowH;
    }

    private void DrawShareRow(string label, byte share, uint c, ref ShareRow a)
    {
        a.ui.Label(_tiny, a.x, a.y + (a.rowH - _tiny.LineHeight) / 2f, Loc.T(label), Theme.TextDim);
        // The bar runs from the end of the label column to just before the percent column (pctW).
        a.ui.Meter(new UiRect(a.x + a.labelW, MathF.Round(a.y + a.rowH / 2f - 2.5f * a.s), a.r.Right - a.pad - a.pctW - a.x - a.labelW, MathF.Max(3f, MathF.Round(5f * a.s))), (double)share / 255.0, c);
        // Integer division truncates, so a share of 128 gives 12800/255 = 50, shown as "50%"; 255
        // gives "100%".
        string text = $"{share * 100 / 255}%";
        float textX = a.r.Right - a.pad - _tiny.Measure(text.AsSpan());
        a.ui.Label(_tiny, textX, a.y + (a.rowH - _tiny.LineHeight) / 2f, text, Theme.Text);
        a.y = a.y + a.rowH;
    }

    private enum Slot
    {
        Laser,
        Driver,
        Mining,
        AutoMine,
        Bay,
        Recall,
        Land,
        Target
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ShareRow
    {
        public UiContext ui;

        public Hud hud;

        public float x;

        public float y;

        public float rowH;

        public float labelW;

        public float s;

        public UiRect r;

        public float pad;

        public float pctW;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct RingArgs
    {
        public double inner;

        public float r;

        public double outer;

        public HudFrame f;

        public Vector2 c;

        public float rim;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct StatRow
    {
        public UiContext ui;

        public Hud hud;

        public float x;

        public float y;

        public float rowH;

        public float labelW;

        public float s;

        public float barW;

        public UiRect panel;

        public float pad;
    }
}
