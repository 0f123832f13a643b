using System.Numerics;
using System.Runtime.InteropServices;

namespace So.UI;

/// <summary>
/// CPU vertex/index buffer + ordered draw commands, platform-agnostic: Vulkan and Metal then each only need to upload the buffers and walk the
/// commands. Reference: ui_drawlist.py.
/// Vectors (`DrawList`.Line/Polyline/ConvexFill/DashedLine/Arc/Ring/DashedRing/Circle -- the canvas primitives): analytically anti-aliased via a
/// `Feather` ramp to A..a. `RadialGradient` = the uniform-alpha centre-to-rim fill of the node's glow halo.
/// </summary>
public sealed class DrawList
{
    public const int WhiteTexture = 0;

    private readonly List<UiVertex> _vertices = [];
    private readonly List<uint> _indices = [];
    private readonly List<DrawCommand> _commands = [];
    /// <summary>
    /// Each entry is already intersected with the ones below it by PushClip, so the top alone is
    /// the effective clip.
    /// </summary>
    private readonly Stack<UiRect> _clips = new();

    // Overlay LAYER (`BeginLayer`/`EndLayer`): a tree parked off the base pass — the base `_commands` keep at least a break between the NEXT
    // base draw and the layer draws, so a later merge can never follow a layer one. Layers are ordered/merged in the `Commands` view (an ungrouped
    // draw list keeps emission order; layered ones are stable-sorted by `z`).
    private readonly List<(int Z, int Start, int End)> _layers = [];
    /// <summary>
    /// Scratch list that Ordered rebuilds whenever the layers need reordering. Its contents are
    /// valid only until the next call.
    /// </summary>
    private readonly List<DrawCommand> _ordered = [];
    /// <summary>
    /// _layerStart is the _commands index where the open layer began. The (Start, End) pairs in
    /// _layers are half-open ranges of _commands.
    /// </summary>
    private int _layerDepth, _layerStart, _layerZ;
    /// <summary>
    /// Set at layer boundaries so the next committed draw opens a fresh command instead of merging.
    /// Commit clears it.
    /// </summary>
    private bool _breakNext;

    public ReadOnlySpan<UiVertex> Vertices => CollectionsMarshal.AsSpan(_vertices);
    public ReadOnlySpan<uint> Indices => CollectionsMarshal.AsSpan(_indices);

    /// <summary>Draw commands in draw order — layered ones merged (stable by z). Don't hold across drawing.</summary>
    public IReadOnlyList<DrawCommand> Commands => Ordered();

    /// <summary>
    /// When non-null, `Text` appends every visible label's rect + clip here — stamped from `Text`'s own pen (`Text`.measure is the same
    /// `Advance` sum the pen advances by); `NsUiNode.Text` derives the glyph-side inks from the rect height the same way
    /// `UiLabelMetrics.FromRect` does (point sizes round-trip the h = 0.75*pt render cap). Matching by TEXT (Content) only, the rect degrades to a
    /// WxH slot, and the clip to the container's inner area. Reference: ui_drawlist.py.
    /// </summary>
    public List<DrawnText>? TextLog { get; set; }

    /// <summary>
    /// _layerStart and _layerZ keep their old values here; BeginLayer sets both before they are
    /// read again. TextLog is emptied but stays attached.
    /// </summary>
    public void Clear()
    {
        TextLog?.Clear();
        _vertices.Clear();
        _indices.Clear();
        _commands.Clear();
        _clips.Clear();
        _layers.Clear();
        _layerDepth = 0;
        _breakNext = false;
    }

    /// <summary>Open an overlay layer at the effective z; `EndLayer` closes it.</summary>
    public void BeginLayer(int z)
    {
        // Only the outermost z counts. An inner BeginLayer just raises the depth, so its draws
        // stay in the outer layer.
        if (_layerDepth++ > 0) return; // nested layers stay inside the outermost one
        _layerZ = z;
        _layerStart = _commands.Count;
        // Without this break, the first layer draw could merge into the base command before it,
        // and the layer range would start mid-command.
        _breakNext = true;
    }

    /// <summary>Close the overlay layer; whatever `BeginLayer` group is emitted between the two joins the z-ordered commands view.</summary>
    public void EndLayer()
    {
        // An EndLayer without a matching BeginLayer is ignored. Inner ends only lower the depth.
        if (_layerDepth == 0 || --_layerDepth > 0) return;
        // A layer that committed no commands is not recorded.
        if (_commands.Count > _layerStart) _layers.Add((_layerZ, _layerStart, _commands.Count));
        _breakNext = true; // the commands after the layer stay their own group in the ordered view
    }

    // Draw order: base commands before the layers, then the layers stable-sorted by effective z, then the base commands after the last layer.
    private IReadOnlyList<DrawCommand> Ordered()
    {
        var sorted = true;
        // Fast path: when the layers' z strictly increases and each layer starts where the
        // previous one ended, emission order already is draw order. This also covers zero or one
        // layer. Equal z fails the strict test and takes the sorting path.
        for (var k = 1; k < _layers.Count && sorted; k++) sorted = _layers[k].Z > _layers[k - 1].Z && _layers[k].Start == _layers[k - 1].End;
        // The live list is returned, not a copy.
        if (sorted) return _commands;
        _ordered.Clear();
        // Base commands that fall between layers are moved ahead of all layers. Example: A, layer
        // z=5 L1, B, layer z=2 L2, C draws as A, B, L2, L1, C.
        int basicEnd = _layers.Count > 0 ? _layers[^1].End : 0, bi = 0;
        foreach (var (_, start, end) in _layers)
        {
            for (; bi < start; bi++) _ordered.Add(_commands[bi]);
            bi = end;
        }
        // OrderBy is stable, so layers with equal z keep their emission order.
        foreach (var (_, start, end) in _layers.OrderBy(l => l.Z))
            for (var j = start; j < end; j++) _ordered.Add(_commands[j]);
        for (int i = basicEnd; i < _commands.Count; i++) _ordered.Add(_commands[i]);
        return _ordered;
    }

    public void PushClip(UiRect r)
    {
        // Example: r (0,0,100,100) inside top (50,50,100,100) becomes (50,50,50,50).
        if (_clips.TryPeek(out var top))
        {
            // nested clips intersect
            var x0 = MathF.Max(r.X, top.X);
            var y0 = MathF.Max(r.Y, top.Y);
            // Max(0, …) makes a clip disjoint from its parent zero-sized instead of negative.
            r = new UiRect(x0, y0, MathF.Max(0, MathF.Min(r.Right, top.Right) - x0), MathF.Max(0, MathF.Min(r.Bottom, top.Bottom) - y0));
        }
        _clips.Push(r);
    }

    /// <summary>
    /// Popping an empty stack throws InvalidOperationException.
    /// </summary>
    public void PopClip() => _clips.Pop();

    /// <summary>Clip-stack depth — an interactive render captures it with the tree and restores it (`PopClipsTo`) so a mid-tree exception can't strand the clips.</summary>
    public int ClipDepth => _clips.Count;

    /// <summary>
    /// A negative depth is treated as zero.
    /// </summary>
    public void PopClipsTo(int depth)
    {
        while (_clips.Count > Math.Max(0, depth)) _clips.Pop();
    }

    public UiRect? CurrentClip => _clips.TryPeek(out var r) ? r : null;

    public void Rect(UiRect r, uint color) => Quad(WhiteTexture, r.X, r.Y, r.Right, r.Bottom, 0, 0, 1, 1, color);

    public void Image(int texture, UiRect r, uint color = 0xFFFFFFFF) => Quad(texture, r.X, r.Y, r.Right, r.Bottom, 0, 0, 1, 1, color);

    public void Image(int texture, UiRect r, float u0, float v0, float u1, float v1, uint color = 0xFFFFFFFF) =>
        Quad(texture, r.X, r.Y, r.Right, r.Bottom, u0, v0, u1, v1, color);

    public void Border(UiRect r, float thickness, uint color)
    {
        // The side strips start below the top strip and stop above the bottom one, so a
        // translucent colour is not blended twice in the corners.
        Rect(new UiRect(r.X, r.Y, r.W, thickness), color);
        Rect(new UiRect(r.X, r.Bottom - thickness, r.W, thickness), color);
        Rect(new UiRect(r.X, r.Y + thickness, thickness, r.H - 2 * thickness), color);
        Rect(new UiRect(r.Right - thickness, r.Y + thickness, thickness, r.H - 2 * thickness), color);
    }

    /// <summary>
    /// Draw one line of text at top-left (x, y); returns the advance width. Pen coords are rounded to whole pixels so the 1:1 atlas glyphs land on
    /// the pixel grid; the baseline too, so a text's top edge is independent of the pen y (font.Ascent is itself round()ed).
    /// </summary>
    public float Text(UiFont font, float x, float y, string text, uint color)
    {
        var pen = MathF.Round(x);
        float baseline = MathF.Round(y + font.Ascent);
        for (int i = 0; i < text.Length; i++)
        {
            // Kerning for the previous/current pair moves the pen before the current glyph is
            // placed.
            if (i > 0) pen += font.Kerning(text[i - 1], text[i]);
            var glyph = font.GetGlyph(text[i]);
            // A zero-sized glyph draws nothing but still advances the pen.
            if (glyph.Width > 0 && glyph.Height > 0)
            {
                // x is rounded after the glyph offset is added. y builds on the already rounded
                // baseline.
                float gx = MathF.Round(pen + glyph.OffsetX), gy = baseline + glyph.OffsetY;
                Quad(font.TextureId, gx, gy, gx + glyph.Width, gy + glyph.Height, glyph.U0, glyph.V0, glyph.U1, glyph.V1, color);
            }
            pen += glyph.Advance;
        }
        // Empty strings are not logged. The logged width equals the value returned.
        if (TextLog is not null && text.Length > 0)
            TextLog.Add(new DrawnText(text, new UiRect(MathF.Round(x), MathF.Round(y), pen - MathF.Round(x), font.LineHeight),
                _clips.TryPeek(out var c) ? c : null));
        return pen - MathF.Round(x);
    }

    private void Quad(int texture, float x0, float y0, float x1, float y1, float u0, float v0, float u1, float v1, uint color)
    {
        // Corners go top-left, top-right, bottom-right, bottom-left. The two triangles share the
        // first..first+2 diagonal.
        var first = (uint)_vertices.Count;
        _vertices.Add(new UiVertex(x0, y0, u0, v0, color));
        _vertices.Add(new UiVertex(x1, y0, u1, v0, color));
        _vertices.Add(new UiVertex(x1, y1, u1, v1, color));
        _vertices.Add(new UiVertex(x0, y1, u0, v1, color));
        var start = _indices.Count;
        _indices.Add(first); _indices.Add(first + 1); _indices.Add(first + 2);
        _indices.Add(first); _indices.Add(first + 2); _indices.Add(first + 3);
        Commit(texture, start);
    }

    // A batched index range (also the entry point for the GPU-drawn canvas primitives below).
    private void Commit(int texture, int indexStart)
    {
        var count = _indices.Count - indexStart;
        // An empty range adds no command and leaves _breakNext set, so the break still applies to
        // the next real draw.
        if (count == 0) return;
        UiRect? clip = _clips.TryPeek(out var c) ? c : null;
        // merge into the previous command when same texture + clip and contiguous in the buffer; a layer or z-ordered primitive draw
        // (`_breakNext`) starts its own command — merging one across the previous command would defeat the successor frame's layer/overlay split
        if (!_breakNext && _commands.Count > 0)
        {
            // Every draw appends its indices right before committing. The previous command
            // therefore always ends at indexStart, and only texture and clip must match to merge.
            var last = _commands[^1];
            if (last.TextureId == texture && last.Clip == clip)
            {
                _commands[^1] = new DrawCommand(last.TextureId, last.IndexStart, last.IndexCount + count, clip);
                _breakNext = false;
                return;
            }
        }
        _commands.Add(new DrawCommand(texture, indexStart, count, clip));
        _breakNext = false;
    }

    // =======================================================================
    // Analytic antialiasing + the standard primitive set (ports of ui/drawlist.py).
    //
    // Every edge fades over a `Feather`-pixel screen band. Per vertex the outward unit normal + ONE extrusion factor go through the GPU:
    // `position + normal*factor` filled on the A..a centre..rim ramp (the fragment shader's multiply-through gives the interpolated alpha).
    // Lines extrude the normal (butt cap); rings are closed polylines; convex fills fade along the spoke rows. Metal gets the same vertex layout.
    // Reference: ui/drawlist.py.
    // =======================================================================

    public const float Feather = 1.0f;

    public void Line(Vector2 a, Vector2 b, float thickness, uint color) => Polyline([a, b], false, thickness, color);

    public void Polyline(ReadOnlySpan<Vector2> points, bool closed, float thickness, uint color)
    {
        var n = points.Length;
        // The top byte is alpha. A fully transparent colour, or fewer than two points, draws
        // nothing.
        if (n < 2 || color >> 24 == 0) return;
        // Example: thickness 0.5 with alpha 200 draws a 1px stroke at alpha 100.
        if (thickness < 1)
        {
            // sub-pixel stroke: extruding its `Feather`-wide ring to draw itself makes it blurry -> a butt bar at reduced opacity instead
            color = WithAlpha(color, MathF.Max(thickness, 0f));
            thickness = 1f;
        }
        int index0 = _indices.Count;
        // stroke is the half-width of the solid core; half is the distance to the clear rim.
        // Thickness 3 with Feather 1 gives a core at ±1 and rims at ±2, a 1px fade each side.
        var stroke = MathF.Max(0f, thickness - Feather) / 2;
        var half = (thickness + Feather) / 2;
        // Feature-based edges: each point gets four vertices across its join normal (outer rim, two stroke edges, inner rim). A same-direction
        // segment change extrudes their common normal (a straight band: no bead); a direction CHANGE joins the inner/outer rail intersections,
        // rails having constant `half` distance to their statement lines. Each segment is a 3-quad strip, so the transparency is interpolated
        // along the whole trace (any bend).
        var clear = Clear(color);
        // Each point gets four vertices starting at baseV, outer to inner. The segment indexing
        // below relies on this layout.
        var baseV = (uint)_vertices.Count;
        var prevDir = new Vector2(1, 0);
        for (int i = 0; i < n; i++)
        {
            var p = points[i];
            bool hasPrev = closed || i > 0, hasNext = closed || i < n - 1;
            // Coincident neighbours reuse the last good direction. The open ends copy the single
            // direction they have.
            var prev = hasPrev ? Direction(points[(i - 1 + n) % n], p, prevDir) : Vector2.Zero;
            var next = hasNext ? Direction(p, points[(i + 1) % n], prev == Vector2.Zero ? prevDir : prev) : Vector2.Zero;
            if (prev == Vector2.Zero) prev = next;
            if (next == Vector2.Zero) next = prev;
            prevDir = next;
            var n1 = new Vector2(-prev.Y, prev.X); // outward normals of the previous / next statement line
            var n2 = new Vector2(-next.Y, next.X);
            var nj = n1 + n2;
            nj = nj.LengthSquared() < 1e-6f ? n2 : Vector2.Normalize(nj);
            // The 0.35 floor caps extrusion at about 2.86 times. A right-angle bend gives cos 45°
            // ≈ 0.707, so scale ≈ 1.41.
            var scale = 1f / MathF.Max(Vector2.Dot(nj, n2), 0.35f); // bisect-to-rail join factor (the 1/cos half-angle of the bend)
            Vertex(p + nj * (half * scale), clear); // outer rim
            Vertex(p + nj * (stroke * scale), color);
            Vertex(p - nj * (stroke * scale), color); // stroke boundary: the inner half is the alpha=a centre of the ring
            Vertex(p - nj * (half * scale), clear); // inner fade rim
        }
        // A closed line adds the wrap segment from the last point to the first.
        int segs = closed ? n : n - 1;
        for (int j = 0; j < segs; j++)
        {
            var r0 = baseV + (uint)(4 * j);
            var r1 = baseV + (uint)(4 * ((j + 1) % n));
            // Each segment gets three quads: the outer fade, the solid core, and the inner fade.
            for (uint c = 0; c < 3; c++)
                QuadIndices(r0 + c, r0 + c + 1, r1 + c + 1, r1 + c);
        }
        Commit(WhiteTexture, index0);
    }

    public void Polyline(ReadOnlySpan<Vector2> points, float thickness, uint color, bool closed = false) =>
        Polyline(points, closed, thickness, color);

    /// <summary>Direction step from one polyline node to the next (the feature placed on each end); a coincident pair falls back to `fallback`.</summary>
    private static Vector2 Direction(Vector2 from, Vector2 to, Vector2 fallback)
    {
        var d = to - from;
        var len = d.Length();
        return len < 1e-4f ? fallback : d / len;
    }

    /// <summary>
    /// Dashed line (marching ants / dashed guides): `dash` on, `gap` off starting AT `a`; `phase` animates the pattern along the line (a moving
    /// selection box). Reference: ui/drawlist.py. Returns the segment count.
    /// </summary>
    public int DashedLine(Vector2 a, Vector2 b, float thickness, float dash, float gap, uint color, float phase = 0f)
    {
        var length = Vector2.Distance(a, b);
        // A negative gap counts as 0, so period ≥ dash > 0 and the loop always ends.
        if (length < 1e-3f || dash <= 0) return 0;
        var dir = (b - a) / length;
        var period = dash + MathF.Max(gap, 0);
        // The double modulo maps any phase, negative included, into [0, period), so t starts in
        // (-period, 0]. Example: dash 4, gap 2, phase 1 gives t = -1 and dashes [0,3], [5,9], and
        // so on.
        var t = -((phase % period + period) % period);
        int n = 0;
        while (t < length)
        {
            var s = MathF.Max(t, 0f);
            var e = MathF.Min(t + dash, length);
            // Slivers under 0.5px at either end are skipped and not counted.
            if (e - s >= 0.5f) { Line(a + dir * s, a + dir * e, thickness, color); n++; }
            t += period;
        }
        return n;
    }

    /// <summary>
    /// Circular arc `centre`/`radius` from `startAngle` sweeping by `sweep` radians (+y is DOWN: +angle turns clockwise on screen); only the native
    /// anchor node (pivot/formula glyph) and the delete cross use this shape now. Angular steps follow `CircleSegments` (a chord &lt;= 5px).
    /// Reference: ui/drawlist.py.
    /// </summary>
    public void Arc(Vector2 centre, float radius, float thickness, float startAngle, float sweep, uint color)
    {
        // Example: radius 20 gives 26 chords per circle, so a quarter sweep gets ceil(6.5) = 7
        // segments, 8 points. Never fewer than 2 segments.
        int n = Math.Max(2, (int)MathF.Ceiling(CircleSegments(radius) * MathF.Abs(sweep) / (2 * MathF.PI)));
        // Up to 512 points go on the stack; longer arcs use the heap.
        Span<Vector2> pts = n + 1 <= 512 ? stackalloc Vector2[n + 1] : new Vector2[n + 1];
        for (int k = 0; k <= n; k++)
        {
            float a = startAngle + sweep * k / n;
            pts[k] = centre + new Vector2(MathF.Cos(a), MathF.Sin(a)) * radius;
        }
        Polyline(pts, false, thickness, color);
    }

    /// <summary>Closed ring centred <paramref name="centre"/>/<paramref name="radius"/> (radius = outside of the stroke; the candidate/selection halo). Reference: ui/drawlist.py.</summary>
    public void Ring(Vector2 centre, float radius, float thickness, uint color)
    {
        int n = CircleSegments(radius);
        // CircleSegments caps n at 360, so this stack buffer stays under 3 KB.
        Span<Vector2> pts = stackalloc Vector2[n];
        for (int k = 0; k < n; k++)
        {
            float a = 2 * MathF.PI * k / n;
            pts[k] = centre + new Vector2(MathF.Cos(a), MathF.Sin(a)) * radius;
        }
        Polyline(pts, true, thickness, color);
    }

    /// <summary>
    /// Ring of dashes around <paramref name="centre"/> (marching-ants circle): <paramref name="dash"/> arc on, <paramref name="gap"/> off on the
    /// BASE CIRCLE; <paramref name="phase"/> rotates (a turning selection ring). Faces: `≈ radius*TWO_PI/(dash+gap)`, clamped >= 2; each ON
    /// sub-span goes through `Arc`. Reference: ui/drawlist.py. Returns the face count drawn.
    /// </summary>
    public int DashedRing(Vector2 centre, float radius, float thickness, float dash, float gap, uint color, float phase = 0f)
    {
        if (radius <= 0 || dash <= 0) return 0;
        var circumference = 2 * MathF.PI * radius;
        // The count is rounded so dashes divide the circle evenly, stretching dash and gap
        // together. Example: radius 10, dash 4, gap 2 gives 62.8/6 ≈ 10.5, so 10 arcs: step 36°,
        // on-arc 24°.
        var n = Math.Max(2, (int)MathF.Round(circumference / (dash + MathF.Max(gap, 0))));
        var step = 2 * MathF.PI / n;
        var sweep = step * dash / (dash + MathF.Max(gap, 0)); // THE ON arc
        // Arc length divided by radius gives the angle.
        var offset = phase / radius; // phase points -> radians of rotation
        for (int k = 0; k < n; k++) Arc(centre, radius, thickness, offset + k * step, sweep, color);
        return n;
    }

    /// <summary>
    /// Convex polygon fill with an antialiased edge: each point gets an inner (full colour) and an outer (clear) vertex along its join normal; the
    /// winding is normalized first so the fade always points outward. Reference: ui/drawlist.py.
    /// </summary>
    public void ConvexFill(ReadOnlySpan<Vector2> points, uint color)
    {
        int n = points.Length;
        if (n < 3 || color >> 24 == 0) return;
        // normalize the winding first, so a clockwise contour fades outward too (the square fade-in / close glyph are clockwise)
        float cross = 0f;
        for (int k = 0; k < n; k++)
        {
            var p = points[k];
            var q = points[(k + 1) % n];
            cross += p.X * q.Y - q.X * p.Y;
        }
        // Zero-area input, such as collinear or repeated points, draws nothing.
        if (MathF.Abs(cross) < 1e-4f) return;
        // Flips the (-y, x) normals so they point outward for either winding.
        float sign = cross > 0 ? -1f : 1f;
        int index0 = _indices.Count;
        var baseV = (uint)_vertices.Count;
        // Two spoke rows (inner / outer), both vertices per point flattened through one scale.
        var clear = Clear(color);
        // Inner vertex at -0.5, outer at +0.5: a 1px fade straddling the given outline.
        const float halfFeather = 0.5f;
        for (int k = 0; k < n; k++)
        {
            var p = points[k];
            var prev = Direction(points[(k - 1 + n) % n], p, new Vector2(1, 0));
            var next = Direction(p, points[(k + 1) % n], prev);
            var np = new Vector2(-prev.Y, prev.X) * sign;
            var nn = new Vector2(-next.Y, next.X) * sign;
            var nj = np + nn;
            nj = nj.LengthSquared() < 1e-6f ? nn : Vector2.Normalize(nj);
            var scale = 1f / MathF.Max(Vector2.Dot(nj, nn), 0.35f); // the ring's join flattening
            Vertex(p - nj * (halfFeather * scale), color);
            Vertex(p + nj * (halfFeather * scale), clear);
        }
        // Fan from the first inner vertex, which is valid only for convex input. Inner vertices
        // sit at even indices.
        for (int k = 1; k < n - 1; k++)
            Triangle(baseV, baseV + (uint)(2 * k), baseV + (uint)(2 * (k + 1)));
        // One rim quad per edge joins the inner and outer rows, wrapping at the end.
        for (int k = 0; k < n; k++)
        {
            var v0 = baseV + (uint)(2 * k);
            var v1 = baseV + (uint)(2 * ((k + 1) % n));
            QuadIndices(v0, v0 + 1, v1 + 1, v1);
        }
        Commit(WhiteTexture, index0);
    }

    /// <summary>
    /// Collinear points give zero area, so nothing is drawn.
    /// </summary>
    public void Triangle(Vector2 a, Vector2 b, Vector2 c, uint color) => ConvexFill([a, b, c], color);

    /// <summary>Filled anti-aliased dot (the `oo` outward dot). Radius can be fractional -> non-uniform y. Reference: ui/drawlist.py.</summary>
    public void Circle(Vector2 centre, float radius, uint color)
    {
        if (radius <= 0) return; // no radius -> no dot
        int n = CircleSegments(radius);
        Span<Vector2> pts = stackalloc Vector2[n];
        for (int k = 0; k < n; k++)
        {
            var a = 2 * MathF.PI * k / n;
            pts[k] = centre + new Vector2(MathF.Cos(a), MathF.Sin(a)) * radius;
        }
        ConvexFill(pts, color);
    }

    /// <summary>
    /// Solid-center fan: colour <paramref name="inner"/> at the centre and <paramref name="outer"/> at the rim — the node glow's
    /// line-colour→transparent falloff. Plain filled fans (no feathers): the node circle stacks above the glow layer, so damping the centre
    /// would pierce the node's translucent fill. Reference: ui/drawlist.py.
    /// </summary>
    public void RadialGradient(Vector2 centre, float radius, uint inner, uint outer)
    {
        if (radius <= 0) return;
        int n = CircleSegments(radius);
        int index0 = _indices.Count;
        // The centre vertex is added first; the rim vertices start at v0.
        var c = Vertex(centre, inner);
        var v0 = (uint)_vertices.Count;
        for (int k = 0; k < n; k++)
        {
            float a = 2 * MathF.PI * k / n;
            Vertex(centre + new Vector2(MathF.Cos(a), MathF.Sin(a)) * radius, outer);
        }
        for (int k = 0; k < n; k++)
            Triangle(c, v0 + (uint)k, v0 + (uint)((k + 1) % n));
        Commit(WhiteTexture, index0);
    }

    /// <summary>Points of the arc `centre`/`radius` from angle `from` to `to` (both ends included); step count grows with the sweep and radius.</summary>
    public static Vector2[] ArcPoints(Vector2 centre, float radius, float from, float to)
    {
        var sweep = to - from;
        // Example: a quarter circle of radius 16 gives π/2·4·1.2 ≈ 7.5, so 8 steps and 9 points.
        // The count is held between 2 and 256.
        int n = Math.Clamp((int)MathF.Ceiling(MathF.Abs(sweep) * MathF.Sqrt(MathF.Max(radius, 1f)) * 1.2f), 2, 256);
        var pts = new Vector2[n + 1];
        for (int k = 0; k <= n; k++)
        {
            float a = from + sweep * k / n;
            pts[k] = centre + new Vector2(MathF.Cos(a), MathF.Sin(a)) * radius;
        }
        return pts;
    }

    public void ArcBetween(Vector2 centre, float radius, float from, float to, float thickness, uint color) =>
        Arc(centre, radius, thickness, from, to - from, color);

    /// <summary>Outline of a rounded rect, clockwise on screen; the radius is clamped to half the shorter side, below 0.5 the plain corners are used.</summary>
    public static Vector2[] RoundRectPoints(UiRect r, float radius)
    {
        // Example: a 40×20 rect asked for radius 15 gets radius 10.
        radius = MathF.Max(0f, MathF.Min(radius, MathF.Min(r.W, r.H) * 0.5f));
        if (radius < 0.5f)
            return [new Vector2(r.X, r.Y), new Vector2(r.Right, r.Y), new Vector2(r.Right, r.Bottom), new Vector2(r.X, r.Bottom)];
        var pts = new List<Vector2>();
        // With y down, π is left and 1.5π is up, so the corners run top-left, top-right,
        // bottom-right, bottom-left: clockwise. When radius equals half a side, neighbouring
        // corners share an end point, and that zero-length step takes Direction's fallback.
        pts.AddRange(ArcPoints(new Vector2(r.X + radius, r.Y + radius), radius, MathF.PI, 1.5f * MathF.PI));
        pts.AddRange(ArcPoints(new Vector2(r.Right - radius, r.Y + radius), radius, -0.5f * MathF.PI, 0f));
        pts.AddRange(ArcPoints(new Vector2(r.Right - radius, r.Bottom - radius), radius, 0f, 0.5f * MathF.PI));
        pts.AddRange(ArcPoints(new Vector2(r.X + radius, r.Bottom - radius), radius, 0.5f * MathF.PI, MathF.PI));
        return pts.ToArray();
    }

    public void RoundRect(UiRect r, float radius, uint color) => ConvexFill(RoundRectPoints(r, radius), color);

    /// <summary>Rounded-rect outline whose stroke lies inside <paramref name="r"/>.</summary>
    public void RoundBorder(UiRect r, float radius, float thickness, uint color)
    {
        var inset = thickness * 0.5f;
        // Insetting by half the thickness puts the centred stroke's outer edge on r. Reducing the
        // radius by the same inset keeps the outer corner at radius. Example: thickness 2, radius
        // 8 gives the path inset 1, radius 7.
        Polyline(RoundRectPoints(new UiRect(r.X + inset, r.Y + inset, r.W - thickness, r.H - thickness), MathF.Max(0f, radius - inset)),
            true, thickness, color);
    }

    /// <summary>Chords per full circle for a feathered ring: >= 12, a chord <= 5px.</summary>
    public static int CircleSegments(float radius) => Math.Clamp((int)MathF.Ceiling(2 * MathF.PI * MathF.Abs(radius) / 5f), 12, 360);

    /// <summary>
    /// Only the alpha byte changes, rounded and clamped to 0..255. Example: alpha 0x80 with factor
    /// 0.5 gives 0x40; a factor above 1 saturates at 255.
    /// </summary>
    public static uint WithAlpha(uint color, float factor) =>
        (color & 0x00FFFFFF) | (uint)Math.Clamp(MathF.Round((color >> 24) * factor), 0, 255) << 24;

    /// <summary>Same hue, alpha 0 (0xAABBGGRR) — the ramps' feather vertex colour, so no bright stroke mix leaks into the fade.</summary>
    private static uint Clear(uint color) => color & 0x00FFFFFF;

    private uint Vertex(Vector2 p, uint color)
    {
        var i = (uint)_vertices.Count;
        // Every vector vertex samples the same fixed centre UV, so across a shape only the vertex
        // colour varies.
        _vertices.Add(new UiVertex(p.X, p.Y, 0.5f, 0.5f, color));
        return i;
    }

    private void Triangle(uint a, uint b, uint c) { _indices.Add(a); _indices.Add(b); _indices.Add(c); }
    /// <summary>
    /// a, b, c, d become the triangles abc and acd.
    /// </summary>
    private void QuadIndices(uint a, uint b, uint c, uint d) { Triangle(a, b, c); Triangle(a, c, d); }
}
