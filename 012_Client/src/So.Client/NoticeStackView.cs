using So.ClientCore;
using So.UI;

namespace So.Client;

/// <summary>The notice stack on the HUD: the live lines down the left under the goal line
/// (pinned ones with a dismiss), or, toggled open, the whole history; and the pinned lines
/// over a full panel. The <see cref="T"/> seam is the localisation boundary.</summary>
sealed class NoticeStackView
{
    /// <summary>
    /// Only the open/closed state lives here; the notices themselves are held by NoticeStack.
    /// </summary>
    bool _open;

    public Func<string, string> T { get; init; } = Loc.Translator;

    /// <summary>Where the stack starts when nothing sits above it.</summary>
    public static float Top(UiContext ui, UiFont tiny) => 12f * ui.Scale + tiny.LineHeight;

    /// <summary>Opens the history (everything in it read) or closes it.</summary>
    public void Toggle(NoticeStack notices, double now)
    {
        _open = !_open;
        // Marking read happens only on opening; closing leaves the read state as it is.
        if (_open) notices.MarkRead(now);
    }

    /// <summary>The live lines, or the history while open, from <paramref name="top"/>
    /// down to <paramref name="limit"/>; <paramref name="quiet"/> (in combat) shows only
    /// what is urgent.</summary>
    public void Draw(UiContext ui, UiFont body, UiFont small, NoticeStack notices, double now,
        bool quiet, float top, float limit)
    {
        float s = ui.Scale;
        float width = MathF.Min(420f * s, ui.Width * 0.3f);
        // The history ignores quiet, so in combat an open history still lists every notice.
        var lines = _open ? notices.History : notices.Live(now, quiet);
        float y = top;
        if (_open)
        {
            ui.Label(small, 16f * s, y, T("Notices (N to close)"), Theme.TextDim);
            y += small.LineHeight + 4f * s;
        }
        foreach (var n in lines)
        {
            // History lines are drawn at full strength; only live lines fade as they age.
            float h = Line(ui, body, small, notices, n, 16f * s, y, width, limit, fade: _open ? 1f : Fade(n, now));
            // A line that would pass the limit stops the loop, so a shorter line after it is never
            // drawn below a gap and the order stays intact.
            if (h <= 0) break;
            y += h + 4f * s;
        }
    }

    /// <summary>The pinned lines, centred at the top over an open panel.</summary>
    public void DrawOverPanel(UiContext ui, UiFont body, UiFont small, NoticeStack notices, double now)
    {
        float s = ui.Scale;
        float width = MathF.Min(520f * s, ui.Width * 0.5f);
        float y = 12f * s;
        foreach (var n in notices.PinnedLines())
        {
            // Over a panel the only limit is the bottom of the screen.
            float h = Line(ui, body, small, notices, n, (ui.Width - width) / 2f, y, width, ui.Height, 1f);
            if (h <= 0) break;
            y += h + 4f * s;
        }
    }

    // One boxed line with its level's edge; a pinned one carries a dismiss. The height
    // drawn, 0 when it would pass the limit.
    float Line(UiContext ui, UiFont body, UiFont small, NoticeStack notices, Notice n,
        float x, float y, float width, float limit, float fade)
    {
        float s = ui.Scale, pad = 6f * s;
        bool pinned = notices.Pinned(n);
        string dismiss = T("Dismiss");
        // The button's width comes off the wrap width so the text never runs under the dismiss
        // button.
        float dismissW = pinned ? small.Measure(dismiss) + 16f * s : 0f;
        var wrapped = body.Wrap(n.Text, width - 2 * pad - dismissW);
        float h = wrapped.Count * body.LineHeight + 2 * pad;
        // Nothing is drawn for a line that does not fit; the 0 tells the caller to stop.
        if (y + h > limit) return 0;
        var box = new UiRect(x, y, width, h);
        uint edge = LevelColour(n.Level);
        ui.Panel(box, 4f * s, DrawList.WithAlpha(edge, 0.7f * fade));
        float ty = y + pad;
        foreach (var w in wrapped)
        {
            ui.Label(body, x + pad, ty, w, DrawList.WithAlpha(Theme.Text, fade));
            ty += body.LineHeight;
        }
        if (pinned && ui.Named(T("Dismiss the notice")).Button($"notice.dismiss.{n.Id}",
                new UiRect(box.Right - pad - dismissW, y + pad, dismissW, small.LineHeight + 6f * s), dismiss, small, 4f * s, true))
            notices.Dismiss(n);
        return h;
    }

    // A line fades over its last second on screen.
    static float Fade(Notice n, double now)
        => (float)Math.Clamp(NoticeStack.ShowSeconds(n.Level) - (now - n.LastAt), 0.3, 1.0);

    /// <summary>
    /// Any level not listed here gets the accent colour.
    /// </summary>
    static uint LevelColour(NoticeLevel level) => level switch
    {
        NoticeLevel.Urgent => Theme.Hostile,
        NoticeLevel.Warning => Theme.Warning,
        NoticeLevel.Good => Theme.Good,
        _ => Theme.Accent,
    };
}
