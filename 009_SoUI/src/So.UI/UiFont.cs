/*
 * Parses a TrueType font with StbTrueTypeSharp and bakes codepoints 32 to 255 at one pixel height
 * into a square 8-bit atlas. The side doubles from 256 up to 4096 until everything fits. A strip
 * of cellH rows at the bottom is kept free, and the Extras characters are baked one per cell into
 * it. GetGlyph turns either table's entry into pixel offsets and normalized atlas coordinates.
 * Measure sums advances plus kerning, and Wrap builds its lines from Measure.
 */
using System.Runtime.CompilerServices;
using StbTrueTypeSharp;
using static StbTrueTypeSharp.StbTrueType;

namespace So.UI;

/// <summary>
/// One size, baked from the real TrueType file into an 8-bit atlas.
/// </summary>
public sealed class UiFont
{
    public const int FirstChar = 32;
    public const int CharCount = 224;

    /// <summary>Characters baked outside the ASCII block.</summary>
    public const string Extras = "…→←−‹›▾▴▸■◆";

    private readonly stbtt_fontinfo _info;
    private readonly float _scale;
    private readonly stbtt_bakedchar[] _chars = new stbtt_bakedchar[CharCount];
    /// <summary>
    /// Parallel to Extras; an entry left default has xadvance 0, which Has and GetGlyph read as not
    /// baked.
    /// </summary>
    private readonly stbtt_bakedchar[] _extras = new stbtt_bakedchar[Extras.Length];

    public float PixelHeight { get; }
    public float Ascent { get; }
    public float LineHeight { get; }

    public byte[] Atlas { get; }
    public int AtlasWidth { get; }
    public int AtlasHeight { get; }

    public int TextureId { get; set; }

    public unsafe UiFont(byte[] ttf, float pixelHeight)
    {
        PixelHeight = pixelHeight;
        _info = CreateFont(ttf, 0) ?? throw new InvalidDataException("Not a TrueType font.");
        _scale = stbtt_ScaleForPixelHeight(_info, pixelHeight);

        int ascent;
        int descent;
        int gap;
        stbtt_GetFontVMetrics(_info, &ascent, &descent, &gap);
        // Both rounded to whole pixels.
        Ascent = MathF.Round(ascent * _scale);
        LineHeight = MathF.Round((ascent - descent + gap) * _scale);

        int size = 256;

        // For 16px, cellW = ceil(25.6) + 2 = 28 and cellH = ceil(22.4) + 2 = 25, so the 11 extras
        // need 308 columns and size 256 is skipped.
        int cellW = (int)MathF.Ceiling(pixelHeight * 1.6f) + 2;
        int cellH = (int)MathF.Ceiling(pixelHeight * 1.4f) + 2;

        byte[]? atlas = null;
        for (; size <= 4096; size *= 2)
        {
            if (cellW * Extras.Length > size) continue;

            var buffer = new byte[size * size];
            // Cleared so entries left by a failed, smaller attempt cannot make the last-character
            // check pass.
            Array.Clear(_chars);

            // Only size - cellH rows go to the main bake, and success also requires the final
            // character to have received an advance.
            if (stbtt_BakeFontBitmap(ttf, 0, pixelHeight, buffer, size, size - cellH,
                                     FirstChar, CharCount, _chars) && _chars[^1].xadvance > 0)
            {
                BakeExtras(ttf, pixelHeight, buffer, size, cellW, cellH);
                atlas = buffer;
                break;
            }
        }

        Atlas = atlas ?? throw new InvalidOperationException($"Font at {pixelHeight}px does not fit a 4096 atlas.");
        // After the break, size still holds the side that worked.
        AtlasWidth = AtlasHeight = size;
    }

    /// <summary>
    /// Bakes the extra characters one cell each into the band left free below the ASCII block.
    /// </summary>
    private void BakeExtras(byte[] ttf, float pixelHeight, Span<byte> atlas, int size, int cellW, int cellH)
    {
        var one = new stbtt_bakedchar[1];
        var cell = new byte[cellW * cellH];
        for (int i = 0; i < Extras.Length; i++)
        {
            _extras[i] = default;
            // Glyph index 0 means the font lacks the character, so it stays unbaked.
            if (stbtt_FindGlyphIndex(_info, Extras[i]) == 0) continue;

            cell.AsSpan().Clear();
            one[0] = default;
            if (!stbtt_BakeFontBitmap(ttf, 0, pixelHeight, cell, cellW, cellH, Extras[i], 1, one) ||
                one[0].xadvance <= 0) continue;

            // Cell i starts at column i * cellW of the bottom strip; with cellW 28, cell 3 starts
            // at x 84.
            int x0 = i * cellW, y0 = size - cellH;
            for (int row = 0; row < cellH; row++)
                cell.AsSpan(row * cellW, cellW).CopyTo(atlas[((y0 + row) * size + x0)..]);

            var b = one[0];
            // Shifts the cell-local rectangle into atlas coordinates; the values fit ushort
            // because size is at most 4096.
            _extras[i] = new stbtt_bakedchar
            {
                x0 = (ushort)(b.x0 + x0), x1 = (ushort)(b.x1 + x0),
                y0 = (ushort)(b.y0 + y0), y1 = (ushort)(b.y1 + y0),
                xoff = b.xoff, yoff = b.yoff, xadvance = b.xadvance,
            };
        }
    }

    public bool Has(char c)
    {
        int i = c - FirstChar;
        // Any char from 32 to 255 counts as present; an extra counts only when its bake succeeded.
        return i is >= 0 and < CharCount ? true : Extras.IndexOf(c) is >= 0 and var e && _extras[e].xadvance > 0;
    }

    public Glyph GetGlyph(char c)
    {
        int i = c - FirstChar;
        stbtt_bakedchar ch;
        if (i is >= 0 and < CharCount) ch = _chars[i];
        else if (Extras.IndexOf(c) is >= 0 and var e && _extras[e].xadvance > 0) ch = _extras[e];
        else ch = _chars['?' - FirstChar];
        // Size comes from the baked rectangle in pixels, and UVs divide by the atlas side, so x0
        // 64 in a 512 atlas gives U0 0.125.
        return new Glyph(
            ch.xoff, ch.yoff, ch.x1 - ch.x0, ch.y1 - ch.y0,
            (float)ch.x0 / AtlasWidth, (float)ch.y0 / AtlasHeight,
            (float)ch.x1 / AtlasWidth, (float)ch.y1 / AtlasHeight,
            ch.xadvance);
    }

    public float Kerning(char previous, char next) =>
        stbtt_GetCodepointKernAdvance(_info, previous, next) * _scale;

    public List<string> Wrap(string text, float maxWidth)
    {
        var lines = new List<string>();
        // Each newline-separated paragraph wraps on its own, adding words greedily while the
        // joined line still fits.
        foreach (string paragraph in text.Split('\n'))
        {
            string current = "";
            foreach (string word in paragraph.Split(' '))
            {
                string candidate = current.Length == 0 ? word : $"{current} {word}";
                if (Measure(candidate) <= maxWidth) current = candidate;
                else
                {
                    if (current.Length > 0) lines.Add(current);
                    current = word;
                    // A word wider than maxWidth is cut at the longest prefix that fits, but never
                    // below one character, so a too-wide glyph still gets its own line.
                    while (Measure(current) > maxWidth && current.Length > 1)
                    {
                        int cut = current.Length - 1;
                        while (cut > 1 && Measure(current.AsSpan(0, cut)) > maxWidth) cut--;
                        lines.Add(current[..cut]);
                        current = current[cut..];
                    }
                }
            }
            // Added even when empty, so empty text yields one empty line.
            lines.Add(current);
        }
        return lines;
    }

    public float Measure(ReadOnlySpan<char> text)
    {
        float width = 0;
        for (int i = 0; i < text.Length; i++)
        {
            // Kerning applies between each adjacent pair, never before the first character.
            if (i > 0) width += Kerning(text[i - 1], text[i]);
            width += GetGlyph(text[i]).Advance;
        }
        return width;
    }
}
