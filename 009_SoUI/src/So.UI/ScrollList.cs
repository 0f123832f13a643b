using System;

namespace So.UI;

/// <summary>
/// A clipped, scrollable body with a thin indicator only if it overflows.
///
/// The wheel scrolls WheelStep per notch, scaled by the UI scale.
///
/// One that is scrolled keeps its place while its window is closed, per §8.4.10, so `Scroll` is state the
/// owner holds - two polling sites means two lists.
/// </summary>
public sealed class ScrollList
{
    public const float WheelStep = 40f;

    private UiRect _view;
    private float _contentH;

    public float Scroll { get; set; }

    public float MaxScroll => MathF.Max(0f, _contentH - _view.H);

    public void Reset() => Scroll = 0f;

    /// <param name="contentH">The whole body this frame, viewport included.</param>
    /// <returns>
    /// The y to lay rows out from. Rows are drawn under the current clip and the wheel is served
    /// for as long as the pointer is over the viewport.
    /// </returns>
    public float Begin(UiContext ui, UiRect view, float contentH)
    {
        _view = view;
        _contentH = contentH;

        // Wheel notches are subtracted, so a positive wheel value scrolls up. Example: one notch
        // at scale 1.5 moves 60.
        if (ui.Hovered(view) && ui.Wheel != 0) { Scroll -= ui.Wheel * WheelStep * ui.Scale; }
        // Clamped every frame, so shrunk content or a ScrollTo past the end settles back into
        // range.
        Scroll = Math.Clamp(Scroll, 0f, MaxScroll);

        // Begin pushes a clip that End pops, so each Begin needs exactly one End.
        ui.Draw.PushClip(view);
        return view.Y - Scroll;
    }

    /// <summary>Keeps a row on screen, for the keyboard.</summary>
    public void ScrollTo(float top, float bottom, float viewH)
    {
        if (top < Scroll) { Scroll = top; }
        else if (bottom > Scroll + viewH) { Scroll = bottom - viewH; }
        // Only the low end is clamped here. Begin clamps the high end on the next frame.
        Scroll = MathF.Max(0f, Scroll);
    }

    public void End(UiContext ui)
    {
        ui.Draw.PopClip();
        Bar(ui, _view, _contentH, Scroll);
    }

    public static void Bar(UiContext ui, UiRect view, float contentH, float scroll)
    {
        // Half a pixel of slack keeps rounding from showing a bar on content that fits.
        if (contentH <= view.H + 0.5f) { return; }

        float s = ui.Scale;
        var track = new UiRect(view.Right - 5 * s, view.Y + 4 * s, 3 * s, view.H - 8 * s);
        ui.Draw.Rect(track, Theme.Track);

        // The thumb is sized to the visible share of the content, but never below 24 units.
        float thumb = MathF.Max(24 * s, track.H * view.H / contentH);
        float travel = contentH - view.H;
        // Travel is floored at 1 so a tiny overflow does not divide by a near-zero value.
        float t = Math.Clamp(scroll / MathF.Max(1f, travel), 0f, 1f);
        ui.Draw.Rect(new UiRect(track.X, track.Y + (track.H - thumb) * t, track.W, thumb), Theme.TextDim);
    }
}
