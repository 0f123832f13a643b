using System.Numerics;
using So.Sim;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>
/// The nebula families' own marks, drawn as one glyph per family in ordinary UI
/// units. The glyph itself is hue-free: gas reads as a plain disc, avalanche as
/// a closed front, crystal as a jagged shard, plasma as a flame with its core,
/// asteroids as a boulder cluster, entropy as drifting waves, pulsar as a lone
/// arc, scan as the ringed probe, and weather as rays round a core. One canon
/// for every place the mark is drawn, so they can never drift apart.
/// </summary>
internal static class NebulaGlyphs
{
    // Unit circle scaled to the requested radius. Outlines and open strokes share
    // one polyline shape each, so the rasteriser draws every glyph.
    private static readonly Dictionary<NebulaFamily, Shape> Shapes = new()
    {
        [NebulaFamily.Ink] = new(
            [],
            [],
            [(Vector2.Zero, 0.78f)],
            []),
        // A closed front, pointed at both ends.
        [NebulaFamily.Fog] = new(
            [P([0f, -1f, .55f, -.1f, .4f, .75f, 0f, 1f, -.4f, .75f, -.55f, -.1f])],
            [],
            [],
            []),
        // A shard: one jagged stroke.
        [NebulaFamily.Static] = new(
            [],
            [P([.35f, -1f, -.45f, .1f, .1f, .1f, -.35f, 1f])],
            [],
            []),
        // A rounded flame with a stroke for its core.
        [NebulaFamily.Ember] = new(
            [P([0f, -1f, .62f, .3f, .42f, .85f, 0f, 1f, -.42f, .85f, -.62f, .3f])],
            [P([0f, .2f, 0f, .62f])],
            [],
            []),
        // The barren family's own field: a cluster of rounded blobs drawn together,
        // not a ringed disc and not a taller mountain range.
        [NebulaFamily.Caustic] = new(
            [],
            [],
            [
                (new(-.45f, .3f), .38f),
                (new(.5f, .15f), .3f),
                (new(0f, -.55f), .34f),
                (new(.15f, .7f), .14f),
            ],
            []),
        // Parallel waves drifting apart, no shared source.
        [NebulaFamily.Pyre] = new(
            [],
            [
                P([-1f, -.6f, -.5f, -.8f, 0f, -.6f, .5f, -.4f, 1f, -.6f]),
                P([-1f, 0f, -.5f, -.2f, 0f, 0f, .5f, .2f, 1f, 0f]),
                P([-1f, .6f, -.5f, .4f, 0f, .6f, .5f, .8f, 1f, .6f]),
            ],
            [],
            []),
        // A lone arc: the pulse's sweep.
        [NebulaFamily.Veil] = new(
            [],
            [],
            [],
            [(.8f, .45f, 5f)]),
        // Rays round a core.
        [NebulaFamily.Spore] = new(
            [],
            [
                P([0f, -1f, 0f, -.55f]),
                P([.71f, -.71f, .39f, -.39f]),
                P([1f, 0f, .55f, 0f]),
                P([.71f, .71f, .39f, .39f]),
                P([0f, 1f, 0f, .55f]),
                P([-.71f, .71f, -.39f, .39f]),
                P([-1f, 0f, -.55f, 0f]),
                P([-.71f, -.71f, -.39f, -.39f]),
            ],
            [(Vector2.Zero, .34f)],
            []),
        // A survey's result is a ring round a probe.
        [NebulaFamily.Lanes] = new(
            [],
            [],
            [(Vector2.Zero, .16f)],
            [(.42f, .3f, 5.5f), (.8f, 3.3f, 8.6f)]),
    };

    /// <summary>
    /// Every coordinate is in unit space, about -1..1 round the glyph centre, and Draw scales it by
    /// the radius. Arcs are always centred on the glyph centre, so an arc carries only its radius
    /// and its two end values.
    /// </summary>
    internal readonly record struct Shape(
        Vector2[][] Closed,
        Vector2[][] Open,
        (Vector2 At, float R)[] Discs,
        (float R, float A, float B)[] Arcs);

    /// <summary>
    /// The dictionary indexer throws for a family with no entry, so every family that can be drawn
    /// must be listed in Shapes.
    /// </summary>
    internal static Shape ShapeOf(NebulaFamily f) => Shapes[f];

    /// <summary>The glyph at the given centre and radius, scaled from unit space.</summary>
    internal static void Draw(DrawList d, NebulaFamily family,
        Vector2 c, float r, uint colour, float thickness = 1.6f)
    {
        var s = Shapes[family];
        // Each point maps as c + p * r: with r = 10 the Fog tip (0, -1) lands 10 units above the
        // centre. Closed rings pass true so the last point joins the first, which is why the lists
        // here do not repeat their first point.
        foreach (var ring in s.Closed)
            d.Polyline(ring.Select(p => c + p * r).ToArray(), true, thickness, colour);
        foreach (var path in s.Open)
            d.Polyline(path.Select(p => c + p * r).ToArray(), false, thickness, colour);
        // Discs take the colour only; thickness does not apply to them.
        foreach (var (at, rr) in s.Discs)
            d.Circle(c + at * r, rr * r, colour);
        foreach (var (rr, a, b) in s.Arcs)
            d.ArcBetween(c, rr * r, a, b, thickness, colour);
    }

    /// <summary>
    /// A family's colour for a given variant hue, lifted so a tinted glyph reads
    /// over the map's dark cards rather than being swallowed by the tint's own
    /// darkness. <paramref name="notice"/> is the colour a family keeps whose
    /// variant carries no meaningful hue.
    /// </summary>
    internal static uint Colour(NebulaVariant v, uint notice)
    {
        // Ink and Veil never take the variant hue; they always show the caller's notice colour.
        if (v.Family is NebulaFamily.Ink or NebulaFamily.Veil) return notice;
        var (rr, g, b, _) = NebulaFamilies.Colour(v.Family, v.Hue);
        // Every channel is lifted on its own, so a dim channel cannot drag the
        // glyph into the card's darkness.
        static byte Lift(float c) => (byte)Math.Clamp((c * .7f + .3f) * 255f, 0f, 255f);
        // Lift maps 0..1 onto 0.3..1 before the byte cast: a channel of 0 becomes 76, 0.5 becomes
        // 165, 1 becomes 255. The clamp keeps values outside 0..1 from wrapping in the cast.
        return Theme.Rgba(Lift(rr), Lift(g), Lift(b), 255);
    }

    // One point list from normalised (x, y) pairs.
    private static Vector2[] P(params float[] xy)
    {
        // An odd count drops the last value. P([0, .2, 0, .62]) gives two points, (0, .2) and (0,
        // .62).
        var pts = new Vector2[xy.Length / 2];
        for (int i = 0; i < pts.Length; i++) pts[i] = new Vector2(xy[2 * i], xy[2 * i + 1]);
        return pts;
    }
}
