using So.UI;

namespace So.Client;

// The small measures every rail and list was repeating, now in one place.
// They take the row's *minimum* height and pixel-size floor rather than
// assuming a scale, so a caller passes its own numbers and the screens
// keep their feel.
internal static class Em
{
    /// <summary>A list row tall enough for its content: N lines of text plus padding, and no shorter than min.</summary>
    public static float Row(UiContext ui, UiFont font, float minPx = 0f, int lines = 1, float padPx = 10f)
        => MathF.Round(MathF.Max(minPx * ui.Scale, lines * font.LineHeight + padPx * ui.Scale));

    /// <summary>Width for a labelled button of this text, with padding; the longer-label / English-grows rule.</summary>
    public static float ButtonW(UiContext ui, UiFont font, string label, float minPx = 0f, float padPx = 24f)
        => MathF.Round(MathF.Max(minPx * ui.Scale, font.Measure(label) + padPx * ui.Scale));

    /// <summary>A column of form rows: wide enough for the longest label, plus a gutter, and never narrower than the floor.</summary>
    public static float Col(UiContext ui, UiFont font, float minPx, IEnumerable<string> texts, float gapPx = 12f)
    {
        // With no texts the width stays 0, so the column comes out as the gap or the floor,
        // whichever is wider.
        float w = 0f;
        foreach (string s in texts) w = MathF.Max(w, font.Measure(s));
        // Only the floor and the gap are scaled; the measured widths are used as they stand. At
        // Scale 2, floor 100 and a 150 px label: max(200, 150 + 24) = 200.
        return MathF.Round(MathF.Max(minPx * ui.Scale, w + gapPx * ui.Scale));
    }

    /// <summary>
    /// The <c>TextF</c> factor that draws this font at its real pixel height: what we will draw it at over
    /// the one it was sized for. It never falls below 1 -- shrinking text below its spec is never the move.
    /// </summary>
    public static float TextFactor(UiContext ui, UiFont font, float basePx)
        => MathF.Max(1f, font.PixelHeight / MathF.Max(1f, basePx * ui.Scale));
}
