using System;

namespace So.UI;

/// <summary>
/// Status-panel pager: a previous button, the page text and a next button. Width measures the same
/// pieces Draw lays out, so it can be computed before any geometry (measure-then-size).
/// </summary>
public static class Pager
{
    public static float Width(UiContext ui, UiFont font, string previous, string next, string pageText)
    {
        return ButtonWidth(ui, font, previous)
             + ButtonWidth(ui, font, next)
             + font.Measure(pageText.AsSpan()) + 24 * ui.Scale;
    }

    private static float ButtonWidth(UiContext ui, UiFont font, string label)
        => MathF.Max(80 * ui.Scale, font.Measure(label.AsSpan()) + 20 * ui.Scale);

    public static bool Draw(UiContext ui, string id, float x, float y, UiFont font,
        string previous, string next, string pageText, ref int page, int pages)
    {
        float s = ui.Scale;
        float h = 26 * s;
        // A zero or negative count still shows one page, so the clamp range below is never empty.
        pages = Math.Max(1, pages);
        page = Math.Clamp(page, 0, pages - 1);
        int last = page;

        float bw = ButtonWidth(ui, font, previous);
        if (ui.Button(id + ".prev", new UiRect(x, y, bw, h), previous, font, 4 * s, page > 0))
        {
            page -= 1;
        }
        x += bw + 12 * s;

        ui.Label(font, x, y + (h - font.LineHeight) / 2, pageText, Theme.TextDim);
        x += font.Measure(pageText.AsSpan()) + 12 * s;

        bw = ButtonWidth(ui, font, next);
        if (ui.Button(id + ".next", new UiRect(x, y, bw, h), next, font, 4 * s, page < pages - 1))
        {
            page += 1;
        }

        // Only a click reports a change. The clamp above may rewrite page, but it happens before
        // last is taken.
        return page != last;
    }
}
