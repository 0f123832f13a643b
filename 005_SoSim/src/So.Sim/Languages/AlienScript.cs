/*
 * Builds an invented script deterministically from a seed. The constructor draws style, glyph
 * count, direction, headline and stroke weight from one seeded stream. Glyph builds each glyph's
 * strokes on first request from a stream seeded by the script seed and glyph index, then caches
 * them. Strokes join points on a 4×4 lattice and are shaped per style into straight, bent, curved,
 * ring or kinked polylines.
 */
using So.Sim.Encounters;

namespace So.Sim.Languages;

/// <summary>
/// A script as a lattice: each glyph is a handful of strokes on a grid drawn by its own
/// family's seed (docs/33 D9.2) - every glyph invented, the <em>rules</em> real.
/// </summary>
public sealed class AlienScript
{
    public ulong Seed { get; }
    public ScriptSystem System { get; }
    public StrokeStyle Style { get; }
    public int GlyphCount { get; }
    public bool RightToLeft { get; }
    public bool Headline { get; }
    /// <summary>Stroke width as a factor of the glyph size, family-fixed (D9.2 L46).</summary>
    public float Weight { get; }
    /// <summary>
    /// Keyed by wrapped index; after the first call the same list instance is returned.
    /// </summary>
    readonly Dictionary<int, IReadOnlyList<IReadOnlyList<(float X, float Y)>>> _glyphs = new();

    public AlienScript(ulong seed, ScriptSystem system)
    {
        Seed = seed;
        System = system;
        var rng = new SplitMix(SplitMix.Mix(seed, 0x5C2197UL));
        Style = (StrokeStyle)(rng.Next() % 4UL);
        // Ranges: Alphabet 22–32, Syllabary 40–64, Logographic 96–159, otherwise 12–20, so
        // GlyphCount is never zero for the modulo in Glyph.
        GlyphCount = system switch
        {
            ScriptSystem.Alphabet => 22 + (int)(rng.Next() % 11),
            ScriptSystem.Syllabary => 40 + (int)(rng.Next() % 25),
            ScriptSystem.Logographic => 96 + (int)(rng.Next() % 64),
            _ => 12 + (int)(rng.Next() % 9),
        };
        RightToLeft = rng.Next() % 3UL == 0UL;
        // looped glyphs have no baseline to carry a headline (docs/33 D10.1 L71)
        Headline = Style != StrokeStyle.Looped && rng.Next() % 3UL == 0UL;
        // Range 0.07 to 0.12.
        Weight = 0.07f + (float)rng.NextDouble() * 0.05f;
    }

    /// <summary>Hangul's evidence generalised: one system per family (docs/33 D9.2 L40).</summary>
    public static ScriptSystem SystemFor(ulong seed) =>
        (ScriptSystem)(SplitMix.Mix(seed, 0x5C5UL) % 3UL);

    /// <summary>The glyph's strokes, in glyph coordinates: each stroke an ordered polyline,
    /// so the writer draws with a real pen (docs/33 D9.2 L50).</summary>
    public IReadOnlyList<IReadOnlyList<(float X, float Y)>> Glyph(int index)
    {
        // Wraps any index, negatives included: with 22 glyphs, -1 gives ((-1 % 22) + 22) % 22 =
        // 21.
        index = ((index % GlyphCount) + GlyphCount) % GlyphCount;
        if (_glyphs.TryGetValue(index, out var cached)) return cached;
        // A per-glyph seed keeps each glyph the same whatever order glyphs are requested in.
        var rng = new SplitMix(SplitMix.Mix(Seed, (ulong)index + 1UL, 0x61FUL));
        var strokes = new List<IReadOnlyList<(float X, float Y)>>();
        var count = System switch
        {
            ScriptSystem.Logographic => 3 + (int)(rng.Next() % 3),
            ScriptSystem.Signal => 1 + (int)(rng.Next() % 2),
            _ => 2 + (int)(rng.Next() % 2),
        };
        for (var s = 0; s < count; s++) strokes.Add(Stroke(ref rng));
        if (System == ScriptSystem.Signal && rng.Next() % 2UL == 0UL)
            strokes.Add(Dot(0.5f, 0.85f, 0.06f));
        _glyphs[index] = strokes;
        return strokes;
    }

    (float X, float Y) LatticePoint(ref SplitMix rng)
    {
        const float W = 0.76f;
        // x lands near 0.12, 0.373, 0.627 or 0.88; y near 0.10, 0.367, 0.633 or 0.90.
        var x = 0.12f + W * (rng.Next() % 4UL) / 3f;
        var y = 0.10f + 0.80f * (rng.Next() % 4UL) / 3f;
        // Non-angular styles jitter each coordinate by up to ±0.025.
        var wobble = Style == StrokeStyle.Angular ? 0f : 0.05f;
        return (x + wobble * ((float)rng.NextDouble() - 0.5f), y + wobble * ((float)rng.NextDouble() - 0.5f));
    }

    IReadOnlyList<(float X, float Y)> Stroke(ref SplitMix rng)
    {
        var a = LatticePoint(ref rng);
        var b = LatticePoint(ref rng);
        // Coincident endpoints would give a zero-length stroke, so b is mirrored through the
        // centre.
        if (a.X == b.X && a.Y == b.Y) b = (1f - a.X, 1f - a.Y);
        switch (Style)
        {
            case StrokeStyle.Angular:
            {
                var c = LatticePoint(ref rng);
                // Half of angular strokes bend through a third lattice point.
                return rng.Next() % 2UL != 0UL ? [a, c, b] : [a, b];
            }
            case StrokeStyle.Curved:
            {
                var c = LatticePoint(ref rng);
                return Bezier(a, c, b, 10);
            }
            case StrokeStyle.Looped:
            {
                if (rng.Next() % 3UL == 0UL)
                {
                    // Centre is pulled toward the middle (a.X 0.12 maps to 0.272); radius
                    // 0.12–0.24.
                    return Ring(a.X * 0.6f + 0.2f, a.Y * 0.6f + 0.2f, 0.12f + (float)rng.NextDouble() * 0.12f,
                        rng.Next() % 2UL == 0UL);
                }
                var c = LatticePoint(ref rng);
                return Bezier(a, c, b, 10);
            }
            default:
            {
                // Kinked stroke: out from the midpoint, perpendicular by 30% of the stroke length,
                // then back.
                var mid = ((a.X + b.X) / 2f, (a.Y + b.Y) / 2f);
                var outward = (-(b.Y - a.Y) * 0.3f, (b.X - a.X) * 0.3f);
                return [a, mid, (mid.Item1 + outward.Item1, mid.Item2 + outward.Item2), mid, b];
            }
        }
    }

    static IReadOnlyList<(float X, float Y)> Bezier((float X, float Y) a, (float X, float Y) control,
        (float X, float Y) b, int steps)
    {
        // Quadratic curve sampled at steps+1 points, both endpoints included; 10 steps gives 11
        // points.
        var pts = new (float X, float Y)[steps + 1];
        for (var i = 0; i <= steps; i++)
        {
            var t = (float)i / steps;
            var u = 1f - t;
            pts[i] = (u * u * a.X + 2f * u * t * control.X + t * t * b.X,
                u * u * a.Y + 2f * u * t * control.Y + t * t * b.Y);
        }
        return pts;
    }

    static IReadOnlyList<(float X, float Y)> Ring(float cx, float cy, float r, bool open)
    {
        // Closed: 13 points at i/12 of a turn, so point 12 repeats point 0. Open: 10 points
        // reaching 9/12 × 0.8 = 0.6 of a turn.
        var n = open ? 10 : 13;
        var pts = new (float X, float Y)[n];
        for (var i = 0; i < n; i++)
        {
            var angle = i / 12f * MathF.PI * 2f * (open ? 0.8f : 1f);
            pts[i] = (cx + r * MathF.Cos(angle), cy + r * MathF.Sin(angle));
        }
        return pts;
    }

    /// <summary>
    /// A dot is a small closed ring.
    /// </summary>
    static IReadOnlyList<(float X, float Y)> Dot(float cx, float cy, float r) => Ring(cx, cy, r, false);
}
