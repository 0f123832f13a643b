/*
 * Draws the galaxy map's chrome each frame: a system search box with a bookmarks and
 * recent-systems dropdown, a mini-map, a row of overlay toggle chips, a depth legend and the gate
 * legs between systems. The layout methods return the y of their lowest or highest drawn edge so
 * the caller can stack the next element. Picking a system from a search hit or a list entry goes
 * through Pick, which clears the search text and the dropdown and records the id in _jumpTo.
 * Overlay state lives in Prefs and the view centre in _cx and _cy, which the mini-map writes when
 * clicked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>The universe map: a whole-galaxy view you pan and pick systems from.</summary>
public sealed partial class GalaxyMap : IFullPanel
{
    /// <summary>
    /// Returns the bottom edge of what it drew: the box alone, the result rows, or the dropdown
    /// rows. When a system is picked it returns early with the box's bottom and draws no rows that
    /// frame.
    /// </summary>
    private float DrawSearch(UiContext ui, UiFont body, UiFont small, Galaxy galaxy, GalaxyMapIndex index, GameClient online, float x, float y)
    {
        DrawList draw = ui.Draw;
        float s = ui.Scale;
        float boxH = body.LineHeight + 12 * s;
        var box = new UiRect(x, y, 250 * s, boxH);
        // Kept so that, after drawing, an edit to the text can close the dropdown.
        string before = _search;
        // The text is capped at 40 characters; the returned flag, stored as entered, makes the top
        // hit get picked below.
        bool entered = ui.Named(Loc.T("Search systems")).TextBox("galaxy-search", box, ref _search, body, 40);
        // The placeholder shows only while the box is both empty and unfocused, so it never
        // overlaps typed text or the caret.
        if (_search.Length == 0 && !ui.HasFocus("galaxy-search"))
            draw.Text(body, box.X + 8 * s, box.Y + 6 * s, Loc.T("Search a system"), Theme.TextDim);

        var marks = new UiRect(box.Right + 6 * s, y, boxH, boxH);
        // Toggles the dropdown and stays tinted with the accent colour while the dropdown is open.
        if (ui.Named(Loc.T("Bookmarks and recent systems")).Button("galaxy-bookmarks", marks, "", body, 4 * s, true, _listOpen ? Theme.Accent : (uint?)null))
            _listOpen = !_listOpen;
        bool anyMarks = Prefs.Bookmarks.Count > 0;
        // The star is filled in the fuel colour once any bookmark exists, and is an outline
        // otherwise.
        DrawStar(draw, new(marks.X + marks.W / 2, marks.Y + marks.H / 2), 7 * s, anyMarks ? Theme.Fuel : Theme.TextDim, anyMarks);

        float bottom = box.Bottom;
        float rowH = small.LineHeight + 10 * s;
        // Whitespace-only text counts as no search, so the dropdown branch can still show.
        if (_search.Trim().Length > 0)
        {
            // Offline, the only name matched is the galaxy's own from Locate. Online, the
            // candidates are the place name, its AlsoCalled aliases, then the galaxy name, and
            // HeldNamesHash is passed as well. The results are at most 8 positions into index.Ids,
            // not system ids.
            List<int> hits = online is null
                ? index.Search(_search, 8, (uint id) => galaxy.Locate(id)?.Item1 ?? "")
                : index.Search(_search, 8, (uint id) => online.PlaceLabelOf(id).AlsoCalled.Prepend(online.PlaceName(id)).Append(galaxy.Locate(id)?.Item1 ?? ""), online.HeldNamesHash);
            if (entered && hits.Count > 0)
            {
                Pick(index.Ids[hits[0]], online);
                return bottom;
            }
            float top = bottom + 2 * s;
            // An empty result still gets one panel row with a message, so the box never looks
            // unresponsive.
            if (hits.Count == 0)
            {
                ui.Panel(new UiRect(x, top, box.W, rowH));
                draw.Text(small, x + 8 * s, top + 5 * s, Loc.T("No known system by that name"), Theme.TextDim);
                bottom = top + rowH;
            }
            for (int i = 0; i < hits.Count; i++)
            {
                uint id = index.Ids[hits[i]];
                var row = new UiRect(x, top + i * rowH, box.W, rowH);
                // The button has an empty caption and serves as the clickable row; its name gives
                // the row an accessible label, and the text is drawn over it afterwards.
                if (ui.Named(Shown(galaxy, online, id)).Button("galaxy-hit-" + i, row, "", small, 0, true, null))
                {
                    Pick(id, online);
                    return bottom;
                }
                // The name is fitted to the row width minus 70*s, which leaves room for the
                // right-aligned id number.
                draw.Text(small, row.X + 8 * s, row.Y + 5 * s, Hud.Fit(small, Shown(galaxy, online, id), row.W - 70 * s), Theme.Text);
                string number = id.ToString(CultureInfo.InvariantCulture);
                draw.Text(small, row.Right - 8 * s - small.Measure(number), row.Y + 5 * s, number, Theme.TextDim);
                bottom = row.Bottom;
            }
        }
        else if (_listOpen)
        {
            float top = bottom + 2 * s;
            // Bookmarks come first and are marked; recent systems follow, minus any already
            // listed. Ids that the index cannot find are dropped from both.
            var entries = new List<(uint Id, bool Marked)>();
            foreach (uint id in Prefs.Bookmarks)
                if (index.IndexOf(id) >= 0) entries.Add((id, true));
            foreach (uint id in Prefs.Recent)
                if (index.IndexOf(id) >= 0 && !entries.Any(e => e.Id == id)) entries.Add((id, false));
            string head = entries.Count == 0 ? Loc.T("No bookmarks yet: star a system on its card") : Loc.T("BOOKMARKS, THEN RECENT");
            // The dropdown spans the search box, the 6*s gap and the bookmark button.
            float width = box.W + marks.W + 6 * s;
            ui.Panel(new UiRect(x, top, width, rowH));
            draw.Text(small, x + 8 * s, top + 5 * s, head, Theme.TextDim);
            top += rowH;
            // At most 14 rows are drawn even if more entries exist, and the header row sits above
            // them.
            for (int i = 0; i < entries.Count && i < 14; i++)
            {
                var (id, marked) = entries[i];
                var row = new UiRect(x, top, width, rowH);
                if (ui.Named(Shown(galaxy, online, id)).Button("galaxy-mark-" + i, row, "", small, 0, true, null))
                {
                    Pick(id, online);
                    _listOpen = false;
                    // Returns the box's bottom, because the dropdown rows are not drawn after a
                    // pick.
                    return bottom;
                }
                if (marked)
                    DrawStar(draw, new(row.X + 12 * s, row.Y + row.H / 2), 5 * s, Theme.Fuel, true);
                else
                    draw.Text(small, row.X + 6 * s, row.Y + 5 * s, "·", Theme.TextDim);
                draw.Text(small, row.X + 24 * s, row.Y + 5 * s, Hud.Fit(small, Shown(galaxy, online, id), row.W - 32 * s), marked ? Theme.Text : Theme.TextDim);
                top += rowH;
            }
            bottom = top;
        }
        // This runs after drawing, so the frame in which typing starts still draws from the old
        // state; the dropdown is then closed for the next frame.
        if (before != _search) _listOpen = false;
        return bottom;
    }

    /// <summary>
    /// Selects the system, clears the search text and the dropdown, and stores the id in _jumpTo.
    /// </summary>
    private void Pick(uint id, GameClient online)
    {
        Select(id, online);
        _search = "";
        _listOpen = false;
        _jumpTo = id;
    }

    /// <summary>
    /// Builds ten points, alternating between the outer radius r and the inner radius 0.45r. They
    /// start at the top (-π/2) and step 36° clockwise on screen, so the even indices are the five
    /// tips.
    /// </summary>
    internal static void DrawStar(DrawList d, Vector2 c, float r, uint colour, bool filled)
    {
        var points = new Vector2[10];
        for (int i = 0; i < 10; i++)
        {
            float angle = -MathF.PI / 2 + i * MathF.PI / 5;
            float radius = i % 2 == 0 ? r : r * 0.45f;
            points[i] = c + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
        }
        if (filled)
        {
            // ConvexFill takes convex shapes and a star is not convex, so the fill is split into
            // the inner pentagon from the odd points plus five tip triangles, each made of a tip
            // and its two neighbouring inner points.
            d.ConvexFill([points[1], points[3], points[5], points[7], points[9]], colour);
            for (int i = 0; i < 10; i += 2)
                d.ConvexFill([points[i], points[(i + 1) % 10], points[(i + 9) % 10]], colour);
            return;
        }
        // The outline draws ten edges whose width scales with r but never drops below 1.
        for (int i = 0; i < 10; i++)
            d.Line(points[i], points[(i + 1) % 10], MathF.Max(1, r * 0.18f), colour);
    }

    /// <summary>
    /// Fits the whole index extent into the inner frame with one uniform scale k and centres it.
    /// For example, spans of 1000 by 500 in a 174 by 112 inner rect give k = min(0.174, 0.224) =
    /// 0.174, so the map is 87 tall and offset (112 - 87) / 2 = 12.5 from the top.
    /// </summary>
    private void DrawMiniMap(UiContext ui, UiFont small, GalaxyMapIndex index, uint here, Galaxy galaxy, double x0, double y0, double x1, double y1)
    {
        // With fewer than two systems there is no meaningful extent, so nothing is drawn.
        if (index.Count < 2) return;
        DrawList draw = ui.Draw;
        float s = ui.Scale;
        float w = 186 * s, h = 124 * s;
        var frame = new UiRect(ui.Width - w - 16 * s, ui.Height - h - 16 * s, w, h);
        ui.Panel(frame);
        draw.Rect(frame, DrawList.WithAlpha(MapPalette.CardBack, 0.75f));
        var inner = new UiRect(frame.X + 6 * s, frame.Y + 6 * s, frame.W - 12 * s, frame.H - 12 * s);
        // The 1e-6 floor keeps k finite when every system shares one x or one y.
        double spanX = Math.Max(index.MaxX - index.MinX, 1e-6);
        double spanY = Math.Max(index.MaxY - index.MinY, 1e-6);
        double k = Math.Min(inner.W / spanX, inner.H / spanY);
        double ox = inner.X + (inner.W - spanX * k) / 2;
        double oy = inner.Y + (inner.H - spanY * k) / 2;
        // Maps world coordinates to screen coordinates, with y flipped so that larger world y is
        // drawn higher.
        Vector2 M(double wx, double wy) => new((float)(ox + (wx - index.MinX) * k), (float)(oy + (index.MaxY - wy) * k));

        // The density grid is read row by row: cell i is at column i % ThumbCols and row i /
        // ThumbCols.
        ushort[] thumb = index.Thumb(ThumbCols, ThumbRows);
        float cellW = (float)(spanX * k / ThumbCols);
        float cellH = (float)(spanY * k / ThumbRows);
        // Starting at 1 keeps the division below safe when every cell is empty.
        int peak = 1;
        foreach (ushort n in thumb) peak = Math.Max(peak, n);
        for (int i = 0; i < thumb.Length; i++)
        {
            if (thumb[i] == 0) continue;
            // Square-root scaling lifts sparse cells. A cell holding 25 when the peak is 100 gets
            // 0.25 + 0.7 × 0.5 = 0.6, and alpha stays between 0.25 and 0.95.
            float alpha = 0.25f + 0.7f * MathF.Sqrt((float)thumb[i] / peak);
            draw.Rect(new UiRect((float)ox + i % ThumbCols * cellW, (float)oy + i / ThumbCols * cellH, MathF.Max(1, cellW - 0.4f * s), MathF.Max(1, cellH - 0.4f * s)),
                DrawList.WithAlpha(Theme.Rgba(150, 180, 220, 255), alpha));
        }

        // The view's top-left uses y1 because of the y flip. The view is clamped to the inner rect
        // and kept at least 2*s on each side, so it stays visible even when panned off the map.
        Vector2 topLeft = M(x0, y1), bottomRight = M(x1, y0);
        float vx = Math.Clamp(topLeft.X, inner.X, inner.Right);
        float vy = Math.Clamp(topLeft.Y, inner.Y, inner.Bottom);
        var view = new UiRect(vx, vy, Math.Max(2 * s, Math.Clamp(bottomRight.X, inner.X, inner.Right) - vx), Math.Max(2 * s, Math.Clamp(bottomRight.Y, inner.Y, inner.Bottom) - vy));
        draw.Border(view, MathF.Max(1, MathF.Round(s)), Theme.Accent);

        if (galaxy.Locate(here) is { } found)
            draw.Circle(M(found.Item2.X, found.Item2.Y), 2.5f * s, HereColour);
        // Inverts M at the mouse position to set the view centre.
        if (ui.Named(Loc.T("Mini-map: click to move the view")).Hotspot("galaxy-minimap", inner))
        {
            Vector2 mouse = ui.Mouse;
            _cx = index.MinX + (mouse.X - ox) / k;
            _cy = index.MaxY - (mouse.Y - oy) / k;
        }
    }

    /// <summary>
    /// Chip lays each chip out to the right of the previous one by advancing the captured x.
    /// Politics and Missions appear only when online, so the remaining chips shift left when
    /// offline.
    /// </summary>
    private void DrawFilterRow(UiContext ui, UiFont small, GameClient online, float y)
    {
        float s = ui.Scale;
        float x = 16 * s;
        float h = 30 * s;

        bool Chip(string id, string label, bool on, Action<DrawList, Vector2, float, uint> icon, string tip)
        {
            // The width is a square icon slot of size h, plus the label, plus padding.
            float w = h + small.Measure(label) + 12 * s;
            var rect = new UiRect(x, y, w, h);
            bool clicked = ui.Named(tip).Button(id, rect, "", small, 0, true, on ? Theme.Accent : (uint?)null);
            uint colour = on ? Theme.Text : Theme.TextDim;
            icon(ui.Draw, new(rect.X + h / 2, rect.Y + h / 2), 7 * s, colour);
            ui.Draw.Text(small, rect.X + h, rect.Y + (h - small.LineHeight) / 2, label, colour);
            x += w + 6 * s;
            return clicked;
        }

        if (online is not null && Chip("galaxy-politics", Loc.T("Politics"), Politics, IconFlag, Loc.T("The living galaxy: holders, fronts and unrest (P)")))
            Politics = !Politics;
        if (online is not null && Chip("galaxy-missions", Loc.T("Missions"), MissionMarks.Enabled, IconDiamond, Loc.T("Where your active missions point")))
            MissionMarks.SetEnabled(!MissionMarks.Enabled);
        if (Chip("galaxy-gates", Loc.T("Gates"), Prefs.Has(MapOverlay.Gates), IconRing, Loc.T("Known jumpgates, their legs and tolls")))
            Prefs.Toggle(MapOverlay.Gates);
        if (Chip("galaxy-void", Loc.T("Void"), Prefs.Has(MapOverlay.Void), IconVoid, Loc.T("Gate legs across the void, with the void they cross")))
            Prefs.Toggle(MapOverlay.Void);
        if (Chip("galaxy-hazards", Loc.T("Hazards"), Prefs.Has(MapOverlay.Hazards), IconTriangle, Loc.T("Depth from your core, low security and known hazards")))
            Prefs.Toggle(MapOverlay.Hazards);
        if (Chip("galaxy-charts", Loc.T("Charts"), Prefs.Has(MapOverlay.Charts), IconBrackets, Loc.T("Systems you have charted, and the hazard edges you charted")))
            Prefs.Toggle(MapOverlay.Charts);
        if (Chip("galaxy-territory", Loc.T("Territory"), Prefs.Has(MapOverlay.Territory), IconCloud, Loc.T("Who holds the systems you know, each in its colour")))
            Prefs.Toggle(MapOverlay.Territory);
    }

    /// <summary>
    /// A staff line on the left, with a triangular pennant reaching from its top to the right.
    /// </summary>
    private static void IconFlag(DrawList d, Vector2 c, float r, uint col)
    {
        d.Line(c + new Vector2(-r * 0.6f, r), c + new Vector2(-r * 0.6f, -r), MathF.Max(1, r * 0.25f), col);
        d.ConvexFill([c + new Vector2(-r * 0.6f, -r), c + new Vector2(r, -r * 0.5f), c + new Vector2(-r * 0.6f, 0)], col);
    }

    private static void IconDiamond(DrawList d, Vector2 c, float r, uint col) =>
        d.ConvexFill([c + new Vector2(0, -r), c + new Vector2(r, 0), c + new Vector2(0, r), c + new Vector2(-r, 0)], col);

    private static void IconRing(DrawList d, Vector2 c, float r, uint col)
    {
        d.Ring(c, r * 0.85f, MathF.Max(1, r * 0.3f), col);
        d.Circle(c, r * 0.25f, col);
    }

    private static void IconVoid(DrawList d, Vector2 c, float r, uint col) =>
        d.DashedLine(c + new Vector2(-r, r * 0.6f), c + new Vector2(r, -r * 0.6f), MathF.Max(1, r * 0.3f), r * 0.35f, r * 0.3f, col, 0);

    private static void IconTriangle(DrawList d, Vector2 c, float r, uint col) =>
        d.ConvexFill([c + new Vector2(0, -r), c + new Vector2(r, r * 0.8f), c + new Vector2(-r, r * 0.8f)], col);

    private static void IconBrackets(DrawList d, Vector2 c, float r, uint col) =>
        Icons.Brackets(d, new UiRect(c.X - r, c.Y - r, 2 * r, 2 * r), r * 0.6f, MathF.Max(1, r * 0.25f), col);

    /// <summary>
    /// Compares OpenBand with the DepthBands thresholds in order, and each threshold is inclusive;
    /// a value above all three gives band 3.
    /// </summary>
    public static int DepthBand(Galaxy galaxy, uint id)
    {
        int band = galaxy.OpenBand(id);
        return band <= DepthBands[0] ? 0 : band <= DepthBands[1] ? 1 : band <= DepthBands[2] ? 2 : 3;
    }

    /// <summary>
    /// Band 0 is blue; any band other than 0, 1 or 2 gets the last, red colour.
    /// </summary>
    private static uint DepthColour(int band) => band switch
    {
        0 => Theme.Rgba(70, 150, 255, 255),    // reachable
        1 => Theme.Rgba(90, 200, 170, 255),
        2 => Theme.Rgba(240, 170, 60, 255),
        _ => Theme.Rgba(235, 70, 80, 255),
    };

    /// <summary>
    /// Anchored at its bottom: the panel grows upward from y, and its top edge is returned for
    /// stacking. There are six rows: the heading, four depth bands and the hazard row.
    /// </summary>
    private float DrawHazardLegend(UiContext ui, UiFont small, float x, float y)
    {
        float s = ui.Scale;
        string[] bands = [Loc.F("up to {0} jumps", DepthBands[0]), Loc.F("up to {0}", DepthBands[1]), Loc.F("up to {0}", DepthBands[2]), Loc.T("beyond")];
        string head = Loc.T("DEPTH FROM YOUR CORE");

        float width = small.Measure(head) + 16 * s;
        // Band rows reserve 36*s beside the text for the colour dot, while the heading needs only
        // 16*s of padding.
        foreach (string b in bands) width = System.Math.Max(width, small.Measure(b) + 36 * s);
        float rowH = small.LineHeight + 4 * s;
        // The panel top is y - 6·rowH - 10*s and its height is 6·rowH + 6*s, so its bottom sits
        // 4*s above y.
        var rect = new UiRect(x, y - (bands.Length + 2) * rowH - 10 * s, width, (bands.Length + 2) * rowH + 6 * s);
        ui.Panel(rect);
        ui.Draw.Text(small, rect.X + 8 * s, rect.Y + 4 * s, head, Theme.TextDim);
        for (int i = 0; i < bands.Length; i++)
        {
            float row = rect.Y + 4 * s + (i + 1) * rowH;
            ui.Draw.Circle(new(rect.X + 16 * s, row + small.LineHeight / 2), 5 * s, DepthColour(i));
            ui.Draw.Text(small, rect.X + 28 * s, row, bands[i], Theme.Text);
        }
        float haz = rect.Y + 4 * s + (bands.Length + 1) * rowH;
        IconTriangle(ui.Draw, new(rect.X + 16 * s, haz + small.LineHeight / 2), 5 * s, Theme.Hostile);
        ui.Draw.Text(small, rect.X + 28 * s, haz, Loc.T("low security or a hazard"), Theme.Text);
        return rect.Y;
    }

    /// <summary>
    /// Draws nothing unless the Gates or Void overlay is on. Gates are culled by pairing, by
    /// location, by region and by the view box. Held legs are drawn as curves in the holder's
    /// colour, unheld legs as animated dashes, and void legs get an extra wide, faint dash on top.
    /// </summary>
    private void DrawGateLegs(UiContext ui, UiFont small, Galaxy galaxy, IReadOnlySet<uint> known, OriginRegion web, IReadOnlyList<KnownGateInfo> gates, Func<Vec2, Vector2> at, double x0, double y0, double x1, double y1, int detail, float time)
    {
        bool showGates = Prefs.Has(MapOverlay.Gates);
        bool showVoid = Prefs.Has(MapOverlay.Void);
        if (!showGates && !showVoid || gates.Count == 0) return;
        DrawList draw = ui.Draw;
        float s = ui.Scale;
        foreach (KnownGateInfo g in gates)
        {
            // a linked pair is drawn once, from the gate with the lower id
            if (g.LinkGateId != 0 && g.LinkGateId < g.GateId && gates.Any(o => o.GateId == g.LinkGateId)) continue;
            // With Gates off, only legs that cross the void are kept.
            if (!showGates && g.VoidJumps <= 0) continue;
            if (galaxy.Locate(g.SystemId) is not { } from || galaxy.Locate(g.LinkSystemId) is not { } to) continue;
            // Only gates whose system's region is the very same object as web are drawn.
            if (!ReferenceEquals(galaxy.RegionOf(g.SystemId), web)) continue;
            double ax = from.Item2.X, ay = from.Item2.Y, bx = to.Item2.X, by = to.Item2.Y;
            // This is a bounding-box test against the view, so a leg that crosses the view is kept
            // even when both ends lie outside.
            if (Math.Max(ax, bx) < x0 || Math.Min(ax, bx) > x1 || Math.Max(ay, by) < y0 || Math.Min(ay, by) > y1) continue;

            Vector2 p0 = at(from.Item2), p1 = at(to.Item2);
            bool held = g.Npc.Length > 0;
            uint colour = held ? HolderColour(g.Npc) : GateColour;
            Vector2 mid = (p0 + p1) * 0.5f;
            if (held)
            {
                Vector2 dir = p1 - p0;
                // The bend is perpendicular to the leg at 20% of its length, and it is the control
                // offset of a quadratic Bézier drawn as 16 segments. The curve's point at t = 0.5
                // is mid + bend/2, so the label is moved there.
                Vector2 bend = new Vector2(-dir.Y, dir.X) * 0.2f;
                Vector2 prev = p0;
                for (int i = 1; i <= 16; i++)
                {
                    float t = i / 16f;
                    Vector2 next = (1 - t) * (1 - t) * p0 + 2 * (1 - t) * t * (mid + bend) + t * t * p1;
                    draw.Line(prev, next, 1.8f * s, DrawList.WithAlpha(colour, 0.85f));
                    prev = next;
                }
                mid += bend * 0.5f;
            }
            else
                draw.DashedLine(p0, p1, 1.8f * s, 6 * s, 4 * s, DrawList.WithAlpha(colour, 0.85f), -time * 4 * s);
            draw.Ring(p0, 4.5f * s, 1.4f * s, colour);
            draw.Ring(p1, 4.5f * s, 1.4f * s, colour);
            // The far end's name is drawn only for systems not in the known set, since known
            // systems presumably carry their own label.
            if (!known.Contains(g.LinkSystemId))
                draw.Text(small, p1.X + 8 * s, p1.Y - small.LineHeight / 2, to.Item1, DrawList.WithAlpha(colour, 0.9f));

            bool crossesVoid = showVoid && g.VoidJumps > 0;
            // Labels appear only at detail levels below 2. With Gates off, the label starts empty
            // and may hold only the void jump count.
            if (detail < 2)
            {
                string label = showGates ? g.Toll > 0 ? Loc.F("Gate · {0:N0} cr", g.Toll) : Loc.T("Gate · free") : "";
                if (crossesVoid)
                    label = (label.Length > 0 ? label + "  ·  " : "") + Loc.F("void {0} j", g.VoidJumps);
                if (label.Length > 0)
                {
                    float w = small.Measure(label);
                    draw.Rect(new UiRect(mid.X - w / 2 - 4 * s, mid.Y - small.LineHeight - 6 * s, w + 8 * s, small.LineHeight + 2 * s), DrawList.WithAlpha(MapPalette.CardBack, 0.7f));
                    draw.Text(small, mid.X - w / 2, mid.Y - small.LineHeight - 5 * s, label, crossesVoid ? VoidColour : colour);
                }
            }
            if (crossesVoid)
                draw.DashedLine(p0, p1, 4 * s, 2 * s, 5 * s, DrawList.WithAlpha(VoidColour, 0.35f), time * 3 * s);
        }
    }

    /// <summary>
    /// Three holder keys get their own colours; any other non-empty key falls back to gold.
    /// </summary>
    internal static uint HolderColour(string npc) => npc switch
    {
        "sol" => Theme.Rgba(90, 160, 255, 255),
        "ai" => Theme.Rgba(200, 190, 255, 255),
        "organic" => Theme.Rgba(150, 230, 70, 255),
        _ => Theme.Rgba(230, 200, 120, 255),
    };
}
