using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using So.Client.Gfx;
using So.UI;

namespace So.Client;

/// <summary>A ship turning, fitted with what it carries. It must work where nothing is flown
/// yet: an actual preview matters most when everything is dim.</summary>
internal sealed class ShipStage
{
    public const double PixelsPerMetre = 40.0;
    // The level that reads as the client's own: nose low and forward, from above, about the
    // level drawn scenery lives at on every other screen.
    public const float DefaultPitch = 58f, DefaultYaw = -32f;
    public const float MinPitch = 20f, MaxPitch = 90f, MinZoom = 0.6f, MaxZoom = 3f;
    public float Pitch { get; private set; } = DefaultPitch;
    public float Yaw { get; private set; } = DefaultYaw;
    public float Zoom { get; private set; } = 1;
    /// <summary>
    /// Half of MinValue, so now minus it cannot overflow and the first press never counts as a
    /// double.
    /// </summary>
    long _lastPressMs = long.MinValue / 2;
    Vector2 _lastPress;
    bool _dragging;
    Vector2 _last;

    public static IStageArt? Art { get; set; }

    /// <summary>The fitted ship from stern: descriptors only, no cockpit between you and the
    /// hardware being judged.</summary>
    public bool Plan { get; set; }

    /// <summary>Whether a model has anything to draw: a ship whose chassis will not import
    /// has proxy meshes standing in for the sockets, dozens of boxes where the outfit
    /// belongs. Shown that way it must not replace the schematic, which is what the catalogue
    /// still looks like when no ship has been imported.</summary>
    internal static bool Drawable(ShipModel model) =>
        model.Meshes.Any(m => m.MaterialName != "proxy");

    public void Reset()
    {
        Pitch = DefaultPitch;
        Yaw = DefaultYaw;
        Zoom = 1;
    }

    internal void Orbit(float dx, float dy, float wheel = 0)
    {
        // Yaw is unbounded at 0.45° per pixel. Dragging down lowers pitch at 0.35° per pixel, kept
        // within 20–90°.
        Yaw += dx * 0.45f;
        Pitch = Math.Clamp(Pitch - dy * 0.35f, MinPitch, MaxPitch);
        // Each wheel notch scales zoom by 1.12, kept within 0.6–3.
        if (wheel != 0) Zoom = Math.Clamp(Zoom * MathF.Pow(1.12f, wheel), MinZoom, MaxZoom);
    }

    /// <summary>Geometry only, never advertised surfaces: the sockets are the live ones, and
    /// the ground is always the ship's.</summary>
    internal static (Vector3 centre, float size) Bounds(ShipModel model)
    {
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var m in model.Meshes)
            if (m.MaterialName != "proxy" && !m.Field && m.BoundsMax.X >= m.BoundsMin.X)
            {
                min = Vector3.Min(min, m.BoundsMin);
                max = Vector3.Max(max, m.BoundsMax);
            }
        // With nothing counted, min still exceeds max. Size is the larger of the X and Z spans;
        // height is ignored.
        return min.X > max.X
            ? (Vector3.Zero, MathF.Max(1, model.Length))
            : ((min + max) * 0.5f, MathF.Max(1, MathF.Max(max.X - min.X, max.Z - min.Z)));
    }

    /// <summary>the model-space hull descriptor draws on for its sockets before the ship
    /// itself has been imported (proxy sockets carry no hard points).</summary>
    internal static (Vector3 centre, float size) Bounds(So.Sim.Fitting.HullDef hull)
    {
        var points = hull.Sockets.Where(k => !k.IsOutfit && !k.IsLight).Select(MountPoint).ToArray();
        // A hull with no hard-point sockets gets a 12 m box at the origin.
        if (points.Length == 0) return (Vector3.Zero, 12);
        var min = points.Aggregate(Vector3.Min);
        var max = points.Aggregate(Vector3.Max);
        // A ship is bounded by its parts, which have length: sockets alone are points at keel
        // height.
        return ((min + max) * 0.5f, MathF.Max(12, MathF.Max(max.X - min.X, max.Z - min.Z) * 1.5f));
    }

    /// <summary>
    /// Starboard maps to X and ahead to -Z, at height 0.
    /// </summary>
    internal static Vector3 MountPoint(So.Sim.Fitting.SocketDef socket) =>
        new((float)socket.Mount.Starboard, 0, (float)-socket.Mount.Ahead);

    /// <summary>The point the socket was imported at when the model has one, otherwise the
    /// mount from the descriptor at keel height.</summary>
    internal static Vector3 SocketPoint(ShipModel? model, So.Sim.Fitting.SocketDef socket)
    {
        var at = model?.Sockets.FirstOrDefault(k => k.Name == socket.Name);
        // The first imported socket with the same name wins.
        return at == null ? MountPoint(socket) : at.Position;
    }

    /// <summary>The camera and world matrix with which <paramref name="bounds"/> fills the
    /// canvas. Shared with tests so the layout properties they demand — marks land nearer the
    /// ship than the list, socket points project onto the ship, the axis-aligned bottom view
    /// shows the hull and not the sky — are the renderer's actual arithmetic.
    /// <para/>
    /// <paramref name="fill"/> and <paramref name="tall"/> shape the fit box. Fit keeps the
    /// defaults: a ship their <i>length</i> fits across. The flown preview passes a larger
    /// value and a smaller <paramref name="tall"/>, because there its <i>beam</i> is what
    /// must fit. Tall wants headroom for the extremes a splayed mount swings to.</summary>
    internal static (SpaceCamera camera, Matrix4x4 world) View(
        (Vector3 centre, float size) bounds, float yawDeg, float pitchDeg, float zoom,
        int w, int h, float fill = 0.8f, float tall = 1.15f)
    {
        // Example: size 10 at the defaults. On 1600 × 900 the span is max(12.5, 10·1.15·1.78 ≈
        // 20.4); on a square it is max(12.5, 11.5) = 12.5.
        var aspect = (float)Math.Max(1, w) / Math.Max(1, h);
        // Wide panels are limited by their height and narrow ones by their width; a square
        // canvas reduces to the length fit it always was. Shared by plan and perspective so
        // flipping between them never moves the ship to a different size.
        var span = MathF.Max(bounds.size / MathF.Max(0.2f, fill), bounds.size * tall * aspect)
                 / MathF.Max(0.1f, zoom);
        // Centres the bounds on the origin first, so the yaw turns the ship about its own middle.
        var world = Matrix4x4.CreateTranslation(-bounds.centre)
                  * Matrix4x4.CreateRotationY(-yawDeg * MathF.PI / 180f);
        return (new SpaceCamera(Vector3.Zero, span, Math.Max(1, w), Math.Max(1, h),
            pitchDeg, false, 0), world);
    }

    /// <summary>so much of the row for names and numbers, never more than a third of it, and
    /// never enough to leave the ship with no width at all.</summary>
    static float ColumnWidth(UiContext ui, UiFont small, UiRect r,
        IReadOnlyList<StageMark> marks) =>
        MathF.Min(r.W * 0.3f, marks
            .Select(m => MathF.Max(small.Measure(m.Label), small.Measure(m.Detail)))
            .DefaultIfEmpty(0).Max() + 26 * ui.Scale);

    /// <summary>Ship in the middle, what it wants rowed down both sides, each candidate's
    /// point on the ship joined to its label. Sockets left of the centre are listed on the
    /// left, the rest on the right.</summary>
    public string? Draw(UiContext ui, UiFont small, UiRect r, So.Sim.Fitting.Fit fit,
        IReadOnlyList<StageMark> marks)
    {
        var scale = ui.Scale;
        var art = Art;
        var flat = art is { Low: true };
        var model = Plan ? art?.PlanModel(fit) : art?.Flown;
        ui.Draw.RoundRect(r, 6 * scale, Theme.Backing(235));
        var colWide = ColumnWidth(ui, small, r, marks);
        var pw = (int)MathF.Round(r.W);
        var ph = (int)MathF.Round(r.H);
        // The share of the width left between the two columns, at least 0.3, times 0.92: 1000 px
        // wide with 250 px columns gives 0.46.
        var shipFill = MathF.Max(0.3f, (r.W - 2 * colWide) / MathF.Max(1, r.W)) * 0.92f;
        Func<Vector3, (Vector2 at, bool back)?> project;
        if (flat && model != null
                 && art?.Silhouette(model) is (var sil, var cell))
        {
            // The cell is square by construction, and orthographic, so fitting the picture's
            // metres to the frame's shorter side lands marks exactly where SocketPoint is.
            var side = MathF.Min(r.W * shipFill, r.H * 0.9f);
            var sq = new UiRect(
                r.X + (r.W - side) / 2, r.Y + (r.H - side) / 2, side, side);
            ui.Draw.Image(sil, sq, Theme.Rgba(150, 165, 185));
            // Height is dropped and back is always false, so the silhouette never dims a mark.
            project = p => (new Vector2(
                sq.X + (p.X - cell.Centre.X) / cell.Half * side / 2 + side / 2,
                sq.Y + (p.Z - cell.Centre.Z) / cell.Half * side / 2 + side / 2), false);
        }
        else
        {
            var (center, size) = model != null ? Bounds(model) : Bounds(fit.Hull);
            var (camera, world) = View(
                (center, size), Yaw, Pitch, Zoom, pw, ph, shipFill);
            // Nothing is drawn where the picture is absent: the catalogue gets its schematic
            // instead.
            var pic = model != null && art != null ? art.Picture("fit", model, in world, camera, pw, ph) : 0;
            if (pic != 0) ui.Draw.Image(pic, r, uint.MaxValue);
            else Schematic(ui, r, camera, world, (center, size), fit);
            var eye = Vector3.Transform(camera.Eye, Matrix4x4.Identity);
            project = p =>
            {
                var wp = Vector3.Transform(p, world);
                var pr = camera.Project(wp);
                if (pr is not Vector2 s) return null;
                // Behind: further than 12% of the size past the origin, away from the eye, and
                // below the keel plane. Those marks draw at 45% unless chosen.
                var back = Vector3.Dot(wp, Vector3.Normalize(-eye)) > size * 0.12f && wp.Y < 0;
                return (new Vector2(r.X + s.X, r.Y + s.Y), back);
            };
        }
        string? picked = null;
        var rowH = 2 * small.LineHeight + 8 * scale;
        // Where each candidate's socket actually is on the ship.
        var at = new List<(StageMark m, Vector2 p, bool back)>();
        var chips = new List<UiRect>();
        foreach (var m in marks)
        {
            var socket = fit.Hull.Sockets.FirstOrDefault(k => k.Name == m.Socket);
            if (socket == null) continue;
            // Marks whose socket is not on the hull, or that cannot be projected, are not shown.
            if (project(SocketPoint(model, socket)) is not var (s, back)) continue;
            // Held inside the ship's column: the gate label must never draw over the ship.
            at.Add((m, Vector2.Clamp(s, new Vector2(r.X + colWide + 6 * scale, r.Y + 8 * scale),
                new Vector2(r.Right - colWide - 6 * scale, r.Bottom - 8 * scale)), back));
        }
        var centre = r.X + r.W / 2;
        var left = new List<(StageMark m, Vector2 p, bool back)>();
        var right = new List<(StageMark m, Vector2 p, bool back)>();
        // A socket exactly at the centreline (the plan view's, for everything mounted there)
        // goes to the side its name ends with.
        foreach (var p in at.Where(p => p.p.X < centre
            || p.p.X == centre && p.m.Socket.EndsWith('L'))
            .OrderBy(p => p.p.Y)) left.Add(p);
        foreach (var p in at.Except(left).OrderBy(p => p.p.Y)) right.Add(p);
        var hint = flat ? "" : Loc.T("drag to turn · scroll to zoom · double-click resets");
        if (hint.Length > 0 && small.Measure(hint) > r.W - 2 * colWide - 16 * scale)
            hint = Loc.T("drag · scroll · double-click");
        var footer = hint.Length > 0 ? small.LineHeight + 6 * scale : 0;
        // Sides are rebalanced inside the same column width, so a crowded socket list loses
        // its labels gracefully instead of forcing the ship off its ground.
        int fits = Math.Max(1, (int)((r.H - 12 * scale - footer) / (rowH + 4 * scale)));
        // Moves the bottom-most row across and re-sorts, until the overfull side fits or the other
        // side is full. Rows still past fits are not drawn.
        while (left.Count > fits && right.Count < fits)
        {
            right.Add(left[^1]);
            left.RemoveAt(left.Count - 1);
            right = right.OrderBy(p => p.p.Y).ToList();
        }
        while (right.Count > fits && left.Count < fits)
        {
            left.Add(right[^1]);
            right.RemoveAt(right.Count - 1);
            left = left.OrderBy(p => p.p.Y).ToList();
        }
        var pitch = 8 * scale;
        // Pulses between 0 and 1 at 5 rad/s, about every 1.26 s.
        var pulse = .5f + .5f * MathF.Sin(Environment.TickCount64 / 1000f * 5);
        foreach (var (rows, side) in new[] { (left, true), (right, false) })
        {
            var wanted = rows.Select(p => p.p.Y - rowH / 2).ToList();
            var ys = Spread([.. wanted], rowH + 4 * scale, r.Y + 6 * scale,
                r.Bottom - 6 * scale - footer - rowH);
            // Rows past fits are dropped.
            for (int ix = 0; ix < rows.Count && ix < fits; ix++)
            {
                var (mark, p, back) = rows[ix];
                var labelW = MathF.Min(colWide - 8 * scale,
                    MathF.Max(small.Measure(mark.Label), small.Measure(mark.Detail)) + 16 * scale);
                var list = new UiRect(side ? r.X + 6 * scale : r.Right - 6 * scale - labelW,
                    ys[ix], labelW, rowH);
                chips.Add(list);
                var col = mark.Chosen ? Theme.Accent : mark.Compatible ? Theme.Good
                    : mark.Module == null ? Theme.TextDim : Theme.Text;
                var vis = back && !mark.Chosen ? 0.45f : 1f;
                ui.Draw.Line(
                    new Vector2(side ? list.Right : list.X, list.Y + list.H / 2), p,
                    MathF.Max(1, scale),
                    DrawList.WithAlpha(col, .55f * vis));
                if (mark.Compatible)
                    ui.Draw.Ring(p, pitch + 4 * scale + pulse * 3 * scale, 2 * scale,
                        DrawList.WithAlpha(Theme.Good, (.4f + .6f * pulse) * vis));
                if (mark.Module != null)
                    ui.Draw.Circle(p, pitch, DrawList.WithAlpha(
                        Theme.Rgba(20, 28, 40), .9f * vis));
                ui.Draw.Ring(p, pitch, (mark.Chosen ? 3 : 2) * scale,
                    DrawList.WithAlpha(col, vis));
                if (mark.Module != null) ItemIcons.Draw(ui.Draw, mark.Module,
                    p.X - pitch * 0.7f, p.Y - pitch * 0.7f, pitch * 1.4f);
                if (ui.Named(Loc.F("Socket {0}", mark.Socket)).Button(
                    "fit.socket." + mark.Socket, list, "", small, 4 * scale,
                    edge: mark.Chosen ? Theme.Accent : mark.Compatible ? Theme.Good : null))
                    picked = mark.Socket;
                ui.Label(small, list.X + 8 * scale, list.Y + 4 * scale,
                    Hud.Fit(small, mark.Label, labelW - 16 * scale),
                    DrawList.WithAlpha(mark.Chosen ? Theme.Accent : Theme.TextDim,
                        MathF.Max(.7f, vis)));
                ui.Label(small, list.X + 8 * scale, list.Y + 4 * scale + small.LineHeight,
                    Hud.Fit(small, mark.Detail, labelW - 16 * scale),
                    DrawList.WithAlpha(col, MathF.Max(.7f, vis)));
                // The chip, the gate and the name are one target.
                if (ui.MousePressed
                    && Vector2.Distance(ui.Mouse, p) <= pitch + 4 * scale
                    && r.Contains(ui.Mouse)) picked = mark.Socket;
            }
        }
        if (hint.Length > 0)
            ui.Label(small, r.X + colWide + 8 * scale, r.Bottom - small.LineHeight - 4 * scale,
                Hud.Fit(small, hint, r.W - 2 * colWide - 16 * scale), Theme.TextDim);
        // The silhouette view does not orbit or zoom.
        if (flat) return picked;
        // A press that starts off a chip and off a gate orbits the camera, a wheel over the
        // panel zooms it, and a quick second press sets it back.
        if (ui.MousePressed && ui.Hovered(r) && picked == null
            && !chips.Any(l => l.Contains(ui.Mouse)))
        {
            var now = Environment.TickCount64;
            // A second press within 400 ms and 8 px scaled resets the view. The timestamp is
            // cleared so a third press starts a new pair.
            if (now - _lastPressMs < 400 && Vector2.Distance(ui.Mouse, _lastPress) < 8 * scale)
            {
                Reset();
                _lastPressMs = long.MinValue / 2;
            }
            else
            {
                _lastPressMs = now;
                _lastPress = ui.Mouse;
                _dragging = true;
                _last = ui.Mouse;
            }
        }
        if (_dragging)
        {
            // Releasing ends the drag even outside the panel.
            if (!ui.MouseDown) _dragging = false;
            else
            {
                Orbit(ui.Mouse.X - _last.X, ui.Mouse.Y - _last.Y);
                _last = ui.Mouse;
            }
        }
        if (ui.Hovered(r) && ui.Wheel != 0) Orbit(0, 0, ui.Wheel);
        return picked;
    }

    /// <summary>Positions in ascending order at least <paramref name="pitch"/> apart, each
    /// wanted position kept when it is free, all of them held between <paramref name="top"/>
    /// and <paramref name="bottom"/> where there is room. The list may extend below
    /// <paramref name="bottom"/> when there is no room between labels; it must never go above
    /// <paramref name="top"/>.</summary>
    internal static List<float> Spread(List<float> wanted, float pitch, float top, float bottom)
    {
        var ys = new List<float>(wanted.Count);
        // Forward pass: each position at least top and at least pitch below its predecessor.
        foreach (var w in wanted) ys.Add(MathF.Max(MathF.Max(w, top),
            ys.Count == 0 ? top : ys[^1] + pitch));
        // Backward pass pulls positions up under bottom, keeping the spacing.
        for (int ix = ys.Count - 1; ix >= 0; ix--)
        {
            var limit = ix == ys.Count - 1 ? bottom : ys[ix + 1] - pitch;
            if (ys[ix] > limit) ys[ix] = limit;
        }
        // Final pass restores the spacing from top, which may overrun bottom. Example: wanted [0,
        // 0, 0], pitch 10, top 0, bottom 15 runs [0, 10, 20], then [-5, 5, 15], then [0, 10, 20].
        for (int ix = 0; ix < ys.Count; ix++)
            if (ys[ix] < top + ix * pitch) ys[ix] = top + ix * pitch;
        return ys;
    }

    /// <summary>An outline for a hull that has no picture at all: the schematic is given hard
    /// points and fitting on exactly the same terms as a modelled one, only drawn as a flat
    /// shape rather than paint.</summary>
    static void Schematic(UiContext ui, UiRect r, SpaceCamera camera, Matrix4x4 world,
        (Vector3 centre, float size) bounds, So.Sim.Fitting.Fit fit)
    {
        var half = bounds.size * 0.5f;
        // A five-point dart whose tip is at -Z, the ahead end, spanning 0.45 of the size each side
        // at the back.
        var pts = new[]
        {
            new Vector3(bounds.centre.X, 0, bounds.centre.Z - half),
            new Vector3(bounds.centre.X + half * 0.45f, 0, bounds.centre.Z - half * 0.2f),
            new Vector3(bounds.centre.X + half * 0.5f, 0, bounds.centre.Z + half * 0.8f),
            new Vector3(bounds.centre.X - half * 0.5f, 0, bounds.centre.Z + half * 0.8f),
            new Vector3(bounds.centre.X - half * 0.45f, 0, bounds.centre.Z - half * 0.2f),
        };
        var screen = new List<Vector2>();
        foreach (var p in pts)
            if (camera.Project(Vector3.Transform(p, world)) is Vector2 s)
                screen.Add(new Vector2(r.X + s.X, r.Y + s.Y));
        // With fewer than three corners in front of the camera there is nothing to fill.
        if (screen.Count < 3) return;
        ui.Draw.ConvexFill(screen.ToArray(), Theme.Rgba(40, 52, 68, 200));
        ui.Draw.Polyline(screen.ToArray(), MathF.Max(1, ui.Scale), Theme.Rgba(110, 130, 155, 220), true);
    }
}

/// <summary>How a ship's icon is marked: its faction and its group.</summary>
internal readonly record struct ShipMark(IconFaction Faction = IconFaction.Neutral, uint Group = 0);

/// <summary>Tier-relative pixels per draw for each level of detail. A tier's cost is
/// draws * pixels, so anchors sit where the savings are delivered: coarse below ~100px, one
/// LOD9 draw below ~40, the imposter below ~20, a dot below ~6.</summary>
internal static class LodTiers
{
    public const int Coarse = 3, Impostor = 4, Icon = 5;

    /// <summary>A ship this far below a pixel is not distinguishable from its tier's dot, and
    /// the icon's mark is.</summary>
    public const double IconPixels = 6.0;

    /// <summary>Lower bounds, index zero being the full mesh.</summary>
    public static readonly double[] Below = [300, 100, 40, 20, IconPixels];

    /// <summary>Re-grading against the pixels a ship already had flickers on wobble: a tier is
    /// only left when the ship leaves it by 12%.</summary>
    public const double Hysteresis = 0.12;

    public static int Raw(double pixels)
    {
        int t = 0;
        while (t < Below.Length && pixels < Below[t]) t++;
        return t;
    }

    public static int Pick(double pixels, int previous)
    {
        int raw = Raw(pixels);
        // A negative previous means no history, so no hysteresis.
        if (previous < 0 || raw == previous) return raw;
        // Coarsening needs 12% margin: from tier 1, 95 px tests as 106.4 and stays at 1, while 85
        // px tests as 95.2 and goes to 2.
        if (raw >= previous) return Math.Max(previous, Raw(pixels * (1 + Hysteresis)));
        // Refining needs the same margin: from tier 2, 105 px tests as 93.75 and stays, while 115
        // px tests as 102.7 and goes to 1.
        return Math.Min(previous, Raw(pixels / (1 + Hysteresis)));
    }
}
