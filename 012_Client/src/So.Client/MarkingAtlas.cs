using System.Numerics;
using So.Contracts;
using StbTrueTypeSharp;

namespace So.Client;

/// <summary>
/// The marking texture every ship shares: a 16x16 grid of 64-texel cells, two bytes a texel.
/// Red holds a signed distance field per cell: the font's glyphs in the cells of their codepoints
/// (33 to 126), the insignia shapes in the cells of their <see cref="MarkShape"/> values. Green
/// holds, for the shape cells, the backing plate the shape sits on. The shapes are analytic SDFs,
/// also read back through <see cref="Distance"/> and <see cref="Backing"/>.
/// </summary>
internal static class MarkingAtlas
{
    public const int Cells = 16;
    public const int Cell = 64;
    public const int Size = Cells * Cell;
    private const float Spread = 6f;
    private const float Step = 21.333334f;
    private const float Bold = 0.05f;

    /// <summary>
    /// Space maps to cell 32, which the glyph loop never fills, so it stays 0 and draws nothing.
    /// Anything unprintable maps to the '?' cell.
    /// </summary>
    public static byte CellOf(char c) => c is >= (char)32 and <= (char)126 ? (byte)c : (byte)0x3F;

    /// <summary>The RG pixels (each texel's red and green): the glyph cells, then the shape
    /// cells.</summary>
    public static byte[] Build(string? fontFile)
    {
        // 1024 x 1024 texels at 2 bytes gives 2 MiB.
        var rg = new byte[Size * Size * 2];
        // Without a font file the glyph cells stay 0, which reads as far outside, so text draws
        // empty while the shapes still build.
        if (fontFile != null && File.Exists(fontFile)) Glyphs(rg, File.ReadAllBytes(fontFile));
        foreach (MarkShape s in Enum.GetValues<MarkShape>())
            if (s != MarkShape.None) DrawShape(rg, (byte)s, s);
        return rg;
    }

    // Each printable glyph as an SDF in the cell of its codepoint, centred on its advance, with
    // the baseline 50 texels down the cell.
    private static unsafe void Glyphs(byte[] rg, byte[] ttf)
    {
        var font = StbTrueType.CreateFont(ttf, 0);
        if (font == null) return;
        float s = StbTrueType.stbtt_ScaleForPixelHeight(font, 46f);
        for (int c = 33; c <= 126; c++)
        {
            int w, h, ox, oy, adv, lsb;
            // The padding of 6, the on-edge value of 128 and the Step scale must match Encode so
            // glyphs and shapes decode alike.
            byte* sdf = StbTrueType.stbtt_GetCodepointSDF(font, s, c, 6, 128, Step, &w, &h, &ox, &oy);
            if (sdf == null) continue;
            StbTrueType.stbtt_GetCodepointHMetrics(font, c, &adv, &lsb);
            int x = c % Cells * Cell;
            int y = c / Cells * Cell;
            // This centres the advance, not the ink box, so glyphs keep their own side bearings.
            float left = Cell / 2f - adv * s / 2f;
            for (int gy = 0; gy < h; gy++)
            for (int gx = 0; gx < w; gx++)
            {
                int px = (int)MathF.Round(left + ox + gx);
                int py = 50 + oy + gy;
                // Texels past the cell edge are dropped, so a wide glyph loses its margin rather
                // than bleeding into the neighbouring cell.
                if (px < 0 || py < 0 || px >= Cell || py >= Cell) continue;
                int i = ((y + py) * Size + x + px) * 2;
                rg[i] = Math.Max(rg[i], sdf[gy * w + gx]);
            }
            StbTrueType.stbtt_FreeSDF(sdf, null);
        }
    }

    private static void DrawShape(byte[] rg, int cell, MarkShape shape)
    {
        int x = cell % Cells * Cell, y = cell / Cells * Cell;
        for (int gy = 0; gy < Cell; gy++)
        for (int gx = 0; gx < Cell; gx++)
        {
            // Texel centres map to (-0.984 .. 0.984), and y is flipped so +y points up. For
            // example gx = 0 gives -1 + 0.5/32.
            var p = new Vector2((gx + .5f) / (Cell / 2f) - 1f, 1f - (gy + .5f) / (Cell / 2f));
            int i = ((y + gy) * Size + x + gx) * 2;
            // Bold widens every shape by 0.05 half-cells (1.6 texels). The green backing is left
            // at its true size.
            rg[i] = Encode(Distance(shape, p) - Bold);
            rg[i + 1] = Encode(Backing(shape, p));
        }
    }

    /// <summary>
    /// One half-cell is 32 texels, so the factor is texels times Step, the same scale the glyph
    /// SDFs use, with 128 on the edge. A point 1 texel outside gives 128 - 21.3 = 106; 6 texels or
    /// more out clamps to 0.
    /// </summary>
    private static byte Encode(float halfCells) => (byte)Math.Clamp(128f - halfCells * 32f * Step, 0f, 255f);

    /// <summary>Signed distance in cell halves (one unit is a half width of the cell, so the cell
    /// spans [-1, 1] on both axes); inside is negative.</summary>
    internal static float Distance(MarkShape s, Vector2 p)
    {
        // Unlisted shapes get 1 half-cell outside everywhere, which encodes to 0, an empty cell.
        return s switch
        {
            MarkShape.Ring => MathF.Abs(p.Length() - .62f) - .20f,
            MarkShape.Chevron => MathF.Min(
                Seg(p, new(-.70f, -.35f), new(0f, .35f), .17f),
                Seg(p, new(0f, .35f), new(.70f, -.35f), .17f)),
            MarkShape.Bar => Box(p, new(.95f, .30f)),
            MarkShape.Diamond => Poly(p, new Vector2[] { new(0, .85f), new(.55f, .25f), new(0, -.85f), new(-.55f, .25f) }),
            MarkShape.Octagon => MathF.Abs(Oct(p, .72f)) - .09f,
            MarkShape.Arrow => Min(
                Seg(p, new(0f, .15f), new(-.85f, .70f), .11f),
                Seg(p, new(0f, .15f), new(.85f, .70f), .11f),
                Poly(p, new Vector2[] { new(-.16f, .35f), new(.16f, .35f), new(0, -.85f) }),
                Seg(p, new(-.38f, -.20f), new(.38f, -.20f), .08f)),
            MarkShape.Bars => Teeth(p),
            MarkShape.Cross => Min(
                Seg(p, new(-.55f, -.45f), new(.55f, .65f), .13f),
                Seg(p, new(-.55f, .65f), new(.55f, -.45f), .13f),
                Seg(p, new(-.60f, -.80f), new(.60f, -.80f), .08f)),
            MarkShape.Pole => Box(p, new(.13f, .82f)),
            MarkShape.Arrowhead => MathF.Min(Poly(p, new Vector2[] { new(0, .88f), new(.30f, -.55f), new(0, -.35f), new(-.30f, -.55f) }),
                    Box(p - new Vector2(0, -.10f), new(.62f, .09f))),
            MarkShape.Insignia => MathF.Max(
                    MathF.Min(Circle(p - new Vector2(0, .18f), .60f), Box(p - new Vector2(0, -.45f), new(.34f, .28f))),
                    -Min(Circle(p - new Vector2(-.24f, .16f), .17f), Circle(p - new Vector2(.24f, .16f), .17f),
                        Poly(p, new Vector2[] { new(0, -.05f), new(.08f, -.22f), new(-.08f, -.22f) }))),
            MarkShape.Stripes => Min(
                Seg(p, new(-.70f, -.70f), new(.70f, -.35f), .12f),
                Seg(p, new(-.70f, -.15f), new(.70f, .15f), .12f),
                Seg(p, new(-.70f, .35f), new(.70f, .70f), .12f)),
            MarkShape.Spear => Poly(p, new Vector2[] { new(0, .90f), new(.24f, -.85f), new(-.24f, -.85f) }),
            MarkShape.Pillar => Box(p, new(.12f, .85f)),
            MarkShape.Bullseye => Circle(p, .40f),
            MarkShape.Twin => MathF.Min(
                Box(p - new Vector2(-.24f, 0), new(.09f, .72f)), Box(p - new Vector2(.24f, 0), new(.09f, .72f))),
            MarkShape.Ticket => MathF.Abs(p.Length() - .62f) - .10f,
            MarkShape.Ports => MathF.Min(MathF.Abs(p.Length() - .64f) - .11f, Circle(p, .20f)),
            MarkShape.Burst => Min(MathF.Abs(p.Length() - .72f) - .10f,
                Box(p, new(.50f, .10f)), Box(p, new(.10f, .50f))),
            MarkShape.Lance => MathF.Min(Box(p - new Vector2(-.55f, 0), new(.07f, .85f)),
                Poly(p, new Vector2[] { new(-.5f, .8f), new(.78f, .4f), new(-.5f, 0) })),
            MarkShape.Clash => Min(
                Poly(p, new Vector2[] { new(-.12f, .75f), new(-.12f, -.6f), new(-.8f, -.6f) }),
                Poly(p, new Vector2[] { new(.12f, .75f), new(.8f, -.6f), new(.12f, -.6f) }),
                Box(p - new Vector2(0, -.82f), new(.85f, .05f))),
            MarkShape.Tangent => MathF.Min(MathF.Abs(MathF.Max(
                    Circle(p - new Vector2(0, -.55f), .95f), Circle(p - new Vector2(0, .55f), .95f))) - .07f,
                Circle(p, .22f)),
            MarkShape.Wafer => MathF.Min(MathF.Abs(p.Length() - .55f) - .09f,
                Seg(p, new(0, -.9f), new(0, .9f), .09f)),
            MarkShape.Streamer => Streamer(p),
            MarkShape.Check => MathF.Min(
                Seg(p, new(-.55f, .05f), new(-.15f, -.45f), .11f),
                Seg(p, new(-.15f, -.45f), new(.60f, .60f), .11f)),
            MarkShape.Dart => Poly(p, new Vector2[] { new(0, .6f), new(.42f, 0), new(0, -.6f), new(-.42f, 0) }),
            MarkShape.Talons => Min(
                Seg(p, new(0, .85f), new(0, -.45f), .10f),
                Seg(p, new(0, -.45f), new(.45f, -.05f), .10f),
                Seg(p, new(0, .2f), new(-.40f, .55f), .08f)),
            MarkShape.Signal => MathF.Min(Circle(p - new Vector2(0, .45f), .30f),
                Seg(p, new(0, .15f), new(0, -.85f), .06f)),
            MarkShape.Grin => Seg(p, new(-.55f, -.8f), new(.55f, .8f), .13f),
            MarkShape.FactionDisc => Circle(p, .85f),
            _ => 1f,
        };
    }

    /// <summary>The backing plate a shape cell sits on, in the same units as <see cref="Distance"/>:
    /// a disc for the round shapes, an octagon, a bar, else a rounded square.</summary>
    internal static float Backing(MarkShape s, Vector2 p) => s switch
    {
        MarkShape.Ring or MarkShape.Insignia or MarkShape.Ticket or MarkShape.Ports
            or MarkShape.Burst or MarkShape.Wafer
            => Circle(p, .94f),
        MarkShape.Octagon => Oct(p, .90f),
        MarkShape.Bar => Box(p, new(.98f, .44f)),
        MarkShape.Arrow => Box(p - new Vector2(0, .05f), new(.92f, .90f)) is var b ? b - .04f : 0f,
        _ => Box(p, new(.88f, .88f)) is var d ? d - .08f : 0f,
    };

    /// <summary>
    /// Needs at least one value, since LINQ Min throws on an empty sequence.
    /// </summary>
    private static float Min(params float[] d) => d.Min();

    /// <summary>Signed distance from point p to a disc of radius r.</summary>
    private static float Circle(Vector2 p, float r) => p.Length() - r;

    /// <summary>Signed distance from point p to a solid box of half-extents half, by IQ's sdBox.</summary>
    private static float Box(Vector2 p, Vector2 half)
    {
        var d = Vector2.Abs(p) - half;
        return Vector2.Max(d, Vector2.Zero).Length() + MathF.Min(MathF.Max(d.X, d.Y), 0f);
    }

    /// <summary>Distance from point p to the segment a to b read as a capsule of radius r (the
    /// stroke half-width).</summary>
    private static float Seg(Vector2 p, Vector2 a, Vector2 b, float r)
    {
        var pa = p - a;
        var ba = b - a;
        // Clamping t to [0, 1] gives round caps at both ends.
        float t = Math.Clamp(Vector2.Dot(pa, ba) / Vector2.Dot(ba, ba), 0f, 1f);
        return (pa - ba * t).Length() - r;
    }

    /// <summary>Approximate signed distance to an octagon of inradius r.</summary>
    private static float Oct(Vector2 p, float r)
    {
        var a = Vector2.Abs(p);
        // 0.7071 is about 1/√2, and the diagonal term cuts the box corners.
        return MathF.Max(MathF.Max(a.X, a.Y), (a.X + a.Y) * 0.7071f) - r;
    }

    private static float Poly(Vector2 p, Vector2[] v)
    {
        // The sign comes from even-odd edge crossings, so vertices may run either way round.
        float d = Vector2.Dot(p - v[0], p - v[0]);
        float s = 1f;
        for (int i = 0, j = v.Length - 1; i < v.Length; j = i++)
        {
            var e = v[j] - v[i];
            var w = p - v[i];
            var b = w - e * Math.Clamp(Vector2.Dot(w, e) / Vector2.Dot(e, e), 0f, 1f);
            d = MathF.Min(d, Vector2.Dot(b, b));
            bool c1 = p.Y >= v[i].Y, c2 = p.Y < v[j].Y, c3 = e.X * w.Y > e.Y * w.X;
            if ((c1 && c2 && c3) || (!c1 && !c2 && !c3)) s = -s;
        }
        return s * MathF.Sqrt(d);
    }

    /// <summary>Four triangular teeth side by side across the cell, points down.</summary>
    private static float Teeth(Vector2 p)
    {
        float d = 1f;
        for (int k = 0; k < 4; k++)
        {
            // Teeth are 0.45 wide and start at -0.9, so the four span -0.9 to 0.9.
            float cx = -.9f + k * .45f;
            d = MathF.Min(d, Poly(p, new Vector2[] { new(cx, .5f), new(cx + .45f, .5f), new(cx + .225f, -.55f) }));
        }
        return d;
    }

    /// <summary>A sine wave of amplitude 0.3 drawn as ten round-capped strokes, thinning along its
    /// length.</summary>
    private static float Streamer(Vector2 p)
    {
        static Vector2 Wave(float x) => new(x, .3f * MathF.Sin(x * MathF.PI * 1.5f));
        float d = 1f;
        for (int i = 0; i < 10; i++)
            d = MathF.Min(d, Seg(p, Wave(-.85f + i * .17f), Wave(-.85f + (i + 1) * .17f), .08f - i * .005f));
        return d;
    }
}
