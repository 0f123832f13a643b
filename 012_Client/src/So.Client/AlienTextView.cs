using System.Numerics;
using System.Runtime.InteropServices;
using So.ClientCore;
using So.Contracts;
using So.Sim.Languages;
using So.UI;

namespace So.Client;

/// <summary>
/// Draws alien writing and its translation.
///
/// <para>The glyphs are drawn as stroked lines. Stroke shape and weight come from the script, so one alien's writing reads apart from the next's, and headline
/// scripts draw a bar along the top of a run.</para>
/// </summary>
internal static class AlienTextView
{
    /// <summary>Script ink.</summary>
    public static readonly uint Glyph = Theme.Rgba(150, 214, 200);

    /// <summary>Script ink beside a translation: dimmer and slightly transparent.</summary>
    public static readonly uint GlyphDim = Theme.Rgba(96, 140, 140, 220);

    /// <summary>Freshly translated.</summary>
    public static readonly uint Fresh = Theme.Rgba(140, 240, 150);

    /// <summary>
    /// One list reused for every stroke, so drawing allocates nothing once it has grown. The span
    /// handed to Polyline is only read before the next Clear.
    /// </summary>
    static readonly List<Vector2> Points = new();

    /// <summary>One glyph, in unit space scaled by <paramref name="h"/>.</summary>
    public static float DrawGlyph(UiContext ui, AlienScript script, int index, float x, float y, float h, uint colour)
    {
        // Glyph width is 0.72 of the height and the advance adds a 0.14 gap, so each glyph steps
        // 0.86h; at h = 10 that is 7.2 wide and 8.6 of advance.
        float size = h * 0.72f;
        // The stroke weight never drops below one unit, so a light script at a small height still
        // draws.
        float weight = MathF.Max(1f, h * script.Weight);
        foreach (var stroke in script.Glyph(index))
        {
            Points.Clear();
            foreach (var (gx, gy) in stroke)
                Points.Add(new Vector2(x + gx * size, y + gy * h));
            ui.Draw.Polyline(CollectionsMarshal.AsSpan(Points), weight, colour);
        }
        // This advance must match RunWidth, which the wrapping and centring measure with.
        return size + h * 0.14f;
    }

    /// <summary>A run of glyphs, in reading order (a right-to-left script is mirrored here).</summary>
    public static float DrawRun(UiContext ui, AlienScript script, byte[] glyphs, float x, float y, float h, uint colour)
    {
        float start = x;
        for (int i = 0; i < glyphs.Length; i++)
        {
            // Right-to-left script: the stored order is reversed on screen.
            byte g = script.RightToLeft ? glyphs[glyphs.Length - 1 - i] : glyphs[i];
            x += DrawGlyph(ui, script, g, x, y, h, colour);
        }
        if (script.Headline && glyphs.Length > 1)
            ui.Draw.Rect(new UiRect(start, y + h * 0.06f, x - start - h * 0.14f, MathF.Max(1f, h * script.Weight)), colour);
        return x - start;
    }

    /// <summary>The width a run of glyphs draws at.</summary>
    public static float RunWidth(AlienScript script, int glyphs, float h)
    {
        // This is the same 0.86h per glyph as DrawGlyph, trailing gap included; three glyphs at h
        // = 10 measure 25.8.
        return glyphs * (h * 0.72f + h * 0.14f);
    }

    /// <summary>Alien-rendered text, wrapped to a width and drawn from the top.
    ///
    /// Returns the height it used.</summary>
    public static float DrawScript(UiContext ui, AlienScript script, AlienText text, float x, float y, float width, float h, uint colour)
    {
        float space = h * 0.55f;
        float cx = x;
        int lines = 1;
        // Runs in the script's own order (reversed for a right-to-left script).
        foreach (var run in Ordered(script, text.Runs))
        {
            float need = RunWidth(script, run.Glyphs.Length, h);
            // A run only wraps when something already sits on the line, so a run wider than the
            // whole width still draws instead of leaving an empty line.
            if (cx > x && cx + need > x + width)
            {
                cx = x;
                y += h * 1.5f;
                lines++;
            }
            // An unknown run is followed by half a space, every other run by a full one.
            float w = DrawRun(ui, script, run.Glyphs, cx, y, h, colour) + (run.Kind == AlienRunKind.Unknown ? space * 0.5f : space);
            cx += w;
        }
        // Every line counts, the last included, at a pitch of 1.5h.
        return lines * h * 1.5f;
    }

    /// <summary>The same alien text set beside its translation, the way the name stands in the transmission and in the journal.</summary>
    /// <remarks>
    /// A run with words draws them; a run without draws its glyphs, dimmed. Fresh words show in <see cref="Fresh"/>, heard ones in the accent colour,
    /// the rest in <paramref name="wordColour"/>.
    /// </remarks>
    public static float DrawReading(UiContext ui, UiFont font, AlienScript script, AlienText text,
        float x, float y, float width, uint wordColour)
    {
        float glyphHeight = font.LineHeight * 0.72f;
        float space = font.Measure(" ");
        float cx = x, line0 = y;
        foreach (var run in text.Runs)
        {
            bool named = run.Text.Length > 0;
            float w = named ? font.Measure(run.Text) : RunWidth(script, run.Glyphs.Length, glyphHeight);
            // An unknown run sits tight against the run before it.
            if (run.Kind == AlienRunKind.Unknown) cx -= space;
            // The same wrap rule as DrawScript, with lines stepping by the font's line height plus
            // 2.
            if (cx > x && cx + w > x + width)
            {
                cx = x;
                y += font.LineHeight + 2f;
            }
            if (named)
                ui.Label(font, cx, y, run.Text, run.Fresh ? Fresh
                    : run.Kind == AlienRunKind.Heard ? Theme.Accent : wordColour);
            else
                DrawRun(ui, script, run.Glyphs, cx, y + (font.LineHeight - glyphHeight) / 2f, glyphHeight, GlyphDim);
            cx += w + space;
        }
        // Height from the first line's top to the bottom of the last.
        return y - line0 + font.LineHeight;
    }

    /// <summary>The words a text carries as a plain line, a run without words shown as "?".
    /// Empty when no run has words.</summary>
    public static string Translation(AlienText text)
    {
        bool any = text.Runs.Any(r => r.Text.Length > 0);
        // A "?" keeps each wordless run's place in the line. An all-empty text gives "" so callers
        // can test Length.
        return any ? string.Join(' ', text.Runs.Select(r => r.Text.Length > 0 ? r.Text : "?")) : "";
    }

    /// <summary>A run array in reading order for this script (right-to-left scripts read from the other end, so the stored order is mirrored).</summary>
    static IEnumerable<AlienRun> Ordered(AlienScript script, AlienRun[] runs) => script.RightToLeft ? Enumerable.Reverse(runs) : runs;

    /// <summary>The other names of <paramref name="system"/>, up to four, each with its translation where there are words, else its language only;
    /// historic layers are set off, and the rest are counted.</summary>
    public static IEnumerable<(string line, uint colour)> LayerLines(GameClient online, uint system)
    {
        var layers = online.NameLayersOf(system);
        int shown = 0;
        foreach (var layer in layers)
        {
            var alien = layer.Native;
            // Layers without native text are skipped and do not use up any of the four places.
            if (alien is null) continue;
            if (shown >= 4) break;
            shown++;
            var lang = online.LanguageOf(layer.Language)?.Name ?? "";
            string words = Translation(alien);
            string kind = layer.Historic ? Loc.T("An older name") : Loc.T("Also named");
            // A line with words gives them; one without only names its language.
            yield return (words.Length > 0
                    ? ClientText.F("{0}: \"{1}\" ({2})", kind, words, lang)
                    : ClientText.F("{0}: a name in {1}, not yet readable", kind, lang),
                layer.Historic ? Theme.TextDim : Theme.Text);
        }
        // The count covers every layer not shown, including the ones skipped for having no native
        // text.
        if (layers.Count > shown)
            yield return (ClientText.F("...and {0} more names", layers.Count - shown), Theme.TextDim);
    }

    /// <summary>A craft's comprehension of the language it speaks, the way <see cref="YouPanel.LanguageReadout"/> words the ship's own: the band and effective
    /// score, whether a fitted translator carries it or the translator is offline, the permanent score split into learned and researched, and the lexicon
    /// support where it is above 1. Without a known language it is the bare spoken name.</summary>
    public static string SpeaksRow(GameClient online, NpcShipEntry npc)
    {
        // With no spoken name, language 0, or a language the client does not know, the row is just
        // the spoken name.
        if (npc.Speaks.Length == 0 || npc.Language == 0 || online.LanguageOf(npc.Language) is not { } l) return npc.Speaks;
        double permanent = l.Learned + l.Researched;
        // "Fitted" shows only while the gear score at least matches the permanent score and the
        // translator is online.
        string row = $"{npc.Speaks} · {YouPanel.BandWord(l.Band, Loc.Translator)} {l.Effective:0}"
            + (l.Gear > 0 && l.Gear >= permanent && !l.TranslatorOffline ? " " + Loc.T("(translator, fitted)") : "")
            + (l.TranslatorOffline ? " " + Loc.T("(translator offline)") : "")
            + " · " + ClientText.F("Permanent: {0} {1:0} = learned {2:0} + researched {3:0}", YouPanel.BandWord(BandOf(permanent), Loc.Translator), permanent, l.Learned, l.Researched);
        // Support up to 1.005 counts as none, so a value only a hair above 1 adds nothing.
        if (l.LexiconSupport > 1.005)
            row += " · " + ClientText.F("Lexicon support ×{0:0.#}", l.LexiconSupport);
        return row;
    }

    /// <summary>The comprehension band of a score.</summary>
    static ComprehensionBand BandOf(double p) => p switch
    {
        >= 90 => ComprehensionBand.Technical,
        >= 75 => ComprehensionBand.Conversant,
        >= 55 => ComprehensionBand.Working,
        >= 30 => ComprehensionBand.Partial,
        >= 10 => ComprehensionBand.Fragments,
        _ => ComprehensionBand.Unintelligible,
    };

    /// <summary>Where the player is, the place's name, centred, with its translation and a count of its other names.</summary>
    public static void DrawPlaceName(UiContext ui, UiFont font, GameClient online, float y)
    {
        // The layer the client ranks best.
        var best = GameClient.BestLayer(online.NameLayersHere);
        AlienText? text = best?.Native;
        // A layer with no script, or one with no words while the coordinator (place 0) has a name, gives way to the coordinator's name.
        if (text is null || online.ScriptOf(text.Language) is null
            || (!text.Runs.Any(r => r.Text.Length > 0) && online.PlaceNames.TryGetValue(0, out var named) && named.Native is not null))
            text = online.PlaceNames.TryGetValue(0, out var coordinator) ? coordinator.Native : null;
        if (text is null || online.ScriptOf(text.Language) is not { } script) return;
        // Layers are matched by reference, so a different layer carrying an equal name still
        // counts. If the coordinator's name stands in, every layer with native text counts.
        int extra = online.NameLayersHere.Count(l => l.Native is not null && !ReferenceEquals(l.Native, text));
        float h = 11f * ui.Scale;
        // Runs at 0.86h per glyph plus a 0.55h gap between runs but not after the last. With two
        // three-glyph runs at h = 11 this is 56.76 + 6.05 = 62.81.
        float alienWidth = text.Runs.Sum(r => RunWidth(script, r.Glyphs.Length, h)) + (text.Runs.Length - 1) * h * 0.55f;
        string tail = Translation(text);
        string suffix = (tail.Length > 0 ? "  \"" + tail + "\"" : "")
            + (extra > 0 ? "  " + ClientText.F("+{0} names", extra) : "");
        float totalWidth = alienWidth + font.Measure(suffix);
        // The script and the suffix are centred together as one line.
        float x = (ui.Width - totalWidth) / 2;
        foreach (var run in Ordered(script, text.Runs))
            x += DrawRun(ui, script, run.Glyphs, x, y + (font.LineHeight - h) / 2, h, Glyph) + h * 0.55f;
        if (suffix.Length > 0)
            ui.Label(font, x - h * 0.55f, y, suffix, text.Runs.Any(r => r.Fresh) ? Fresh : Theme.TextDim);
    }
}
