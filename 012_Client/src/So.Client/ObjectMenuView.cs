using System.Numerics;
using So.ClientCore;
using So.Sim.Net;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>
/// The right-click menu the cockpit opens on a target, and the test
/// that tells a tap from a drag. A small drawn panel, not a widget
/// tree - the list is per-target and the refusals are per-row.
/// </summary>
internal sealed partial class ObjectMenuView
{
    /// <summary>What a tap may stay down for, and how far it may move,
    /// before the touch reads as a drag across the view.</summary>
    public const double TapSeconds = 0.35;
    /// <summary>
    /// Both bounds are inclusive in IsTap.
    /// </summary>
    public const float TapMove = 6;

    /// <summary>The object the menu is open for; null when shut.</summary>
    public FocusTarget? Target { get; private set; }

    /// <summary>Whether the menu is open for an object.</summary>
    public bool Open => Target is not null;
    private Vector2 _at;
    private UiRect _rect;

    /// <summary>
    /// Timestamps where the release comes before the press are never a tap.
    /// </summary>
    public static bool IsTap(Vector2 downPx, double downAt, Vector2 upPx, double upAt) =>
        upAt >= downAt && upAt - downAt <= TapSeconds
        && Vector2.Distance(downPx, upPx) <= TapMove;

    public void OpenFor(FocusTarget t, Vector2 at) { Target = t; _at = at; }

    public void Close() => Target = null;

    /// <summary>Whether a press at <paramref name="p"/> is on the open
    /// menu at all; the menu is the only thing a click may then land
    /// on.</summary>
    public bool Covers(Vector2 p) => Open && _rect.Contains(p);

    /// <summary>The panel's pixel size for these rows, so the cockpit
    /// can build it and draw it off one measurement.</summary>
    public static (float W, float H, float RowH) Size(UiContext ui, UiFont title,
        UiFont small, string heading, IReadOnlyList<ObjectMenuItem> items)
    {
        var s = ui.Scale;
        var pad = 8 * s;
        // The row height is rounded to whole pixels so rows do not drift apart as they stack.
        var rowH = MathF.Round(small.LineHeight + 10 * s);
        var w = title.Measure(heading.AsSpan());
        foreach (var it in items)
            w = MathF.Max(w, small.Measure(Line(it).AsSpan()) + 24 * s);
        // The width is held between 180 and 460 scaled pixels. At scale 1, a 500 px row gives 460,
        // and Draw trims the text to fit.
        w = MathF.Min(MathF.Max(w + 2 * pad, 180 * s), 460 * s);
        // The last row has no gap after it, so one 4*s gap is taken back off.
        var h = pad * 2 + title.LineHeight + 6 * s + items.Count * (rowH + 4 * s) - 4 * s;
        return (w, h, rowH);
    }

    /// <summary>One row's words, the reason riding after a mark.</summary>
    public static string Line(ObjectMenuItem it) => it.Enabled
        ? Loc.T(it.Label)
        : Loc.T(it.Label) + "  ·  " + it.Reason;

    /// <summary>Draws the panel: a press on a row answers with its
    /// verb, one anywhere else closes it.</summary>
    public ObjectVerb? Draw(UiContext ui, UiFont title, UiFont small,
        IReadOnlyList<ObjectMenuItem> items)
    {
        if (Target is not { } t) return null;
        var s = ui.Scale;
        var pad = 8 * s;
        var heading = Loc.Name(t.Name);
        var (w, h, rowH) = Size(ui, title, small, heading, items);
        // The panel sits 6 px right of and below the pointer, kept on screen. The Max keeps the
        // upper bound above the lower one when the panel is wider than the screen; Math.Clamp
        // throws when min exceeds max.
        var x = Math.Clamp(_at.X + 6 * s, 4 * s,
            MathF.Max(4 * s, ui.Width - w - 4 * s));
        // The top edge stays at least 50 scaled pixels down.
        var y = Math.Clamp(_at.Y + 6 * s, 50 * s,
            MathF.Max(50 * s, ui.Height - h - 4 * s));
        _rect = new(x, y, w, h);
        // A press outside the panel closes it before anything is drawn, and that frame yields no
        // verb.
        if (ui.MousePressed && !_rect.Contains(ui.Mouse)) { Close(); return null; }
        ui.Panel(_rect, 6 * s);
        // The heading is cut two characters at a time, with no ellipsis, and never below four
        // characters.
        while (heading.Length > 4 && title.Measure(heading.AsSpan()) > w - 2 * pad)
            heading = heading[..^2];
        ui.Label(title, x + pad, y + pad, heading, Theme.Accent);
        var ry = y + pad + title.LineHeight + 6 * s;
        ObjectVerb? chose = null;
        foreach (var it in items)
        {
            var line = Line(it);
            while (line.Length > 4
                && small.Measure(line.AsSpan()) > w - 2 * pad - 8 * s)
                line = line[..^2];
            // Button ids are keyed by verb; Build adds each verb at most once per target, so ids
            // stay distinct.
            if (ui.Button("objmenu-" + it.Verb, new(x + pad, ry, w - 2 * pad, rowH),
                line, small, 4 * s, it.Enabled))
                chose = it.Verb;
            ry += rowH + 4 * s;
        }
        // Choosing closes the menu, but the verb is still returned this frame.
        if (chose != null) Close();
        return chose;
    }
}
