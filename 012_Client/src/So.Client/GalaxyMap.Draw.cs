/*
 * Draws the full-screen galaxy map for one region each frame, taking the galaxy, the known systems
 * and the current system from the online client or, offline, from the Offline fields. A cached
 * spatial index of the region is rebuilt only when its inputs change. A camera of centre (_cx,
 * _cy) in galaxy units and scale _ppl in pixels per unit is updated from the wheel, nudges,
 * recentre, jump and focus requests and mouse drags. Systems are then culled to the view, a detail
 * level is picked from how many remain, and layers are drawn bottom to top: territory, lanes,
 * route, labels, stars, markers, controls, card and help. _overUi is stored at the end of the
 * frame and gates input at the start of the next one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Fleet;
using So.Sim.Social;
using So.Sim.World;
using So.UI;

namespace So.Client;

public sealed partial class GalaxyMap : IFullPanel
{
    /// <summary>
    /// Runs once per frame and returns at once when the map is closed. A null online client selects
    /// the offline galaxy, known set and location, and the current system falls back to 0 when none
    /// is given.
    /// </summary>
    public void Draw(UiContext ui, UiFont title, UiFont body, UiFont small, GameClient? online = null)
    {
        if (!Open) return;
        var galaxy = online?.Galaxy ?? OfflineGalaxy ?? Galaxy.Launch;
        var known = online is null ? OfflineKnown ?? KnownFor(online, galaxy) : KnownFor(online, galaxy);
        var here = online?.SystemId ?? OfflineHere ?? 0u;
        var d = ui.Draw;
        float S = ui.Scale;
        float w = ui.Width, H = ui.Height;
        d.Rect(new UiRect(0, 0, w, H), Theme.Rgba(2, 5, 12, 235));

        var region = galaxy.RegionOf(here);
        // The index is reused across frames until Matches reports a different galaxy, region or
        // known set. This keeps the costly rebuild out of ordinary frames.
        if (_index == null || !_index.Matches(galaxy, region, known))
            _index = new GalaxyMapIndex(galaxy, region, known, here);
        var ix = _index;

        float margin = 90f * S;
        // originX is the screen X where the camera centre is drawn, and 380*S is kept free on the
        // right for the card. For example, w=1920 and S=1 give an originX of 770.
        float originX = (w - 380f * S) / 2f;     // Centred in what the panel has left beside the card.
        // This is the current system's position, used as the centre for the ship-centred view, the
        // recentre button and the fallback zoom.
        var axis = galaxy.Locate(here).Value.Item2;
        // The span is floored at 6 units so that a one-system index does not give an extreme fit
        // scale. For example, with w=1920, H=1080, S=1 and span 100, the horizontal fit is
        // (1920-180-380)/100 = 13.6 and the vertical fit is 900/100 = 9, so _fitPpl is 9.
        double span = Math.Max(Math.Max(ix.MaxX - ix.MinX, ix.MaxY - ix.MinY), 6);
        _fitPpl = Math.Min((w - 2 * margin - 380 * S) / span, (H - 2 * margin) / span);

        // The camera is placed only on the first frame and again whenever the region object
        // changes; otherwise the user's pan and zoom persist.
        if (!_viewSet || !ReferenceEquals(_viewWeb, region))
        {
            _viewSet = true;
            _viewWeb = region;
            // When online and PeopleBox yields a box, the view fits that box with the same floor
            // of 6 units. Setting _peopleFitDone keeps this branch from running on later region
            // changes.
            if (!_peopleFitDone && online is not null && PeopleBox(ix, online.Origin) is { } box)
            {
                var (left, top, right, bottom) = box;
                _peopleFitDone = true;
                double boxSpan = Math.Max(Math.Max(right - left, bottom - top), 6);
                _ppl = Math.Min((w - 2 * margin - 380 * S) / boxSpan, (H - 2 * margin) / boxSpan);
                (_cx, _cy) = ((left + right) / 2, (top + bottom) / 2);
            }
            else if (ix.Count <= FitAllLimit)
            {
                // A small index is fitted whole, centred on its bounding box.
                _ppl = _fitPpl;
                (_cx, _cy) = ((ix.MinX + ix.MaxX) / 2.0, (ix.MinY + ix.MaxY) / 2.0);
            }
            else
            {
                // A large index is zoomed around the current system, over 2.3 times the radius
                // RadiusFor returns for ThumbCols, with a floor of 6 units.
                double reach = Math.Max(ix.RadiusFor(axis.X, axis.Y, ThumbCols) * 2.3, 6);
                _ppl = Math.Min((w - 2 * margin - 380 * S) / reach, (H - 2 * margin) / reach);
                (_cx, _cy) = (axis.X, axis.Y);
            }
        }
        // Zoom limits: the view can zoom out to 40% of the fit-all scale, and in until 3 galaxy
        // units fill the usable height. For example, H=1080 with a margin of 90 gives a maximum of
        // 900/3 = 300 pixels per unit.
        double minPpl = _fitPpl * 0.4;
        double maxPpl = (H - 2 * margin) / 3.0;

        var mouse = ui.Mouse;
        // The wheel is ignored when the previous frame ended with the mouse over UI, so scrolling
        // a panel does not zoom the map.
        if (ui.Wheel != 0 && !_overUi) Zoom(ui.Wheel, mouse.X, mouse.Y);

        if (_nudgeDt > 0)
        {
            // w/_ppl is the screen width in galaxy units, so a full nudge pans 0.7 screen widths
            // per unit of _nudgeDt.
            _cx += _nudgeX * 0.7 * (w / _ppl) * _nudgeDt;
            _cy += _nudgeY * 0.7 * (w / _ppl) * _nudgeDt;
            if (_nudgeZoom != 0)
                Zoom(_nudgeZoom * 5 * _nudgeDt, originX, H / 2);
            // The nudge is consumed here so that it is applied only once.
            _nudgeDt = 0;
        }

        if (_recentre)
        {
            (_cx, _cy) = (axis.X, axis.Y);
            // Set by the Ship button, so the recentre takes effect on the following frame.
            _recentre = false;
        }
        if (_jumpTo is { } jumpSys)
        {
            // A jump also drops any pending focus and centres on the system unconditionally.
            // Systems that are not in the index are ignored.
            _jumpTo = null;
            _focus = null;
            int iJump = ix.IndexOf(jumpSys);
            if (iJump >= 0) (_cx, _cy) = (ix.X[iJump], ix.Y[iJump]);
        }
        if (_focus is { } focusSys)
        {
            _focus = null;
            int i = ix.IndexOf(focusSys);
            if (i >= 0)
            {
                // vL and vR are the galaxy X values at the left screen edge and at the card edge
                // (w-380*S). The camera moves only when the focused system lies outside that area
                // or more than half the screen height away vertically.
                double vL = _cx - originX / _ppl, vR = _cx + (w - 380 * S - originX) / _ppl;
                if (ix.X[i] < vL || ix.X[i] > vR || Math.Abs(ix.Y[i] - _cy) > H / 2.0 / _ppl)
                    (_cx, _cy) = (ix.X[i], ix.Y[i]);
            }
        }

        // A press starts a possible drag unless the mouse was over UI last frame.
        if (ui.MousePressed && !_overUi)
        {
            _drag = true;
            _dragLast = mouse;
            _dragMoved = 0;
        }
        bool clicked = false;
        if (_drag)
        {
            if (ui.MouseDown)
            {
                var delta = mouse - _dragLast;
                // Movement is accumulated as Manhattan distance, so a jittery click still counts
                // as a click.
                _dragMoved += MathF.Abs(delta.X) + MathF.Abs(delta.Y);
                // The centre moves against the mouse, so the map follows the cursor.
                _cx -= delta.X / _ppl;
                _cy += delta.Y / _ppl;  // Screen Y grows downward, the diagram's grows up.
                _dragLast = mouse;
            }
            else
            {
                _drag = false;
                clicked = _dragMoved < 6 * S;    // Barely moved: a click, not a pan.
            }
        }

        // ppl freezes this frame's scale for the projection helpers. Zoom calls from the buttons
        // further down change _ppl, but drawing in this frame stays consistent and the new scale
        // shows next frame.
        double ppl = _ppl;
        // The view bounds are padded by 30 pixels on each side so that stars and lanes at the
        // edges are not clipped. Because screen Y is flipped, vY0 comes from the bottom edge.
        double vX0 = ToGalaxyX(-30f * S), vX1 = ToGalaxyX(w + 30f * S);
        double vY0 = ToGalaxyY(H + 30f * S), vY1 = ToGalaxyY(-30f * S);
        ix.SystemsIn(vX0, vY0, vX1, vY1, _vis);
        int shown = _vis.Count;
        // Detail follows the zoom: 0 draws everything, 1 a dot per world, 2 bins the dots into cells.
        int detail = shown > BinLimit ? 2 : shown > DotLimit ? 1 : 0;
        // The hover pick radius is 12 pixels converted to galaxy units, and the result is -1 while
        // over UI. For example, at ppl 9 the radius is 12/9 ≈ 1.33 units.
        int hovered = _overUi ? -1 : ix.Nearest(ToGalaxyX(mouse.X), ToGalaxyY(mouse.Y), 12f * S / ppl);
        bool overStar = hovered >= 0;

        // With the territory overlay off, its texture is released whenever one still exists.
        if (Prefs.Has(MapOverlay.Territory))
            DrawTerritory(ui, galaxy, online, ix, originX, H, vX0, vY0, vX1, vY1);
        else if (_terrTex > 0)
            ReleaseTerritory();

        int lanes = 0;
        if (detail < 2)
        {
            // LanesNear returns candidates, and each is then dropped only when both ends lie
            // beyond the same view edge. A lane crossing the view with both ends outside it is
            // still drawn. The frontier colour follows the destination end.
            ix.LanesNear(vX0, vY0, vX1, vY1, _laneBuf);
            foreach (int lane in _laneBuf)
            {
                int from = ix.LaneA[lane], to = ix.LaneB[lane];
                if (ix.X[from] < vX0 && ix.X[to] < vX0) continue;
                if (ix.X[from] > vX1 && ix.X[to] > vX1) continue;
                if (ix.Y[from] < vY0 && ix.Y[to] < vY0) continue;
                if (ix.Y[from] > vY1 && ix.Y[to] > vY1) continue;
                d.Line(StarAt(from), StarAt(to), 1.2f * S, galaxy.IsFrontier(ix.Ids[to]) ? FrontierLaneColour : LaneColour);
                lanes++;
            }
        }

        // This is time in seconds, wrapping every 1000 seconds, and it drives every animation.
        // FixedTime, when set, replaces the clock.
        float time = FixedTime ?? (float)(Environment.TickCount64 % 1000000L / 1000d);
        DrawGateLegs(ui, small, galaxy, known, region, GatesOf(online), ToScreen, vX0, vY0, vX1, vY1, detail, time);

        var route = RouteOf(online, galaxy, here, known);
        var routeSystems = route.Systems;
        uint prev = here;
        for (int k = 0; k < routeSystems.Count; k++)
        {
            uint sys = routeSystems[k];
            // Drawing stops at the first route system that cannot be located, so later legs are
            // not drawn.
            if (galaxy.Locate(sys) is null) break;
            if (k < route.Via.Count && route.Via[k] != 0)
            {
                var from = SystemAt(prev);
                var to = SystemAt(sys);
                var offset = Vector2.Normalize(new Vector2(-(to - from).Y, (to - from).X) + new Vector2(0.0001f, 0f)) * 2f * S;
                d.Line(from + offset, to + offset, 1.4f * S, RouteColour);
                d.Line(from - offset, to - offset, 1.4f * S, RouteColour);
            }
            else if (detail == 2)
                d.Line(SystemAt(prev), SystemAt(sys), 1.6f * S, RouteColour);
            else
                d.DashedLine(SystemAt(prev), SystemAt(sys), 2.4f * S, 7f * S, 5f * S, RouteColour, -time * 16f * S);
            prev = sys;
        }
        DrawRouteMarks(ui, galaxy, here, route, WaypointsOf(online), online, SystemAt, time);
        if (online is not null)
            DrawRouteOuts(ui, small, galaxy, online, ToScreen, time);
        // Hidden lanes are skipped in density mode, like ordinary lanes.
        if (detail < 2)
            DrawHiddenLanes(ui, galaxy, online, ToScreen);
        if (online is not null)
            DrawThroats(ui, small, online, galaxy, known, region, ToScreen, time);
        if (online is not null)
            DrawSignals(ui, small, online, galaxy, ToScreen);
        if (online is not null)
            DrawRareWrecks(ui, small, online, galaxy, known, ToScreen);

        // Labels: the systems that must always be named, then the ones worth naming, then the rest where there is room.
        var always = new HashSet<uint> { here };
        // The selected system joins the current one in the always-labelled set, and the wanted set
        // below is a superset of it.
        if (_selected is { } selectedSys) always.Add(selectedSys);
        var wanted = new HashSet<uint>(always);
        foreach (uint sys in routeSystems) wanted.Add(sys);
        if (Missions is { } missionKeys)
            foreach (uint sys in missionKeys.Keys) wanted.Add(sys);
        foreach (uint sys in MissionMarks.Highlight) wanted.Add(sys);
        // With few visible systems every one is labelled and overlap is allowed; otherwise labels
        // compete for grid cells.
        bool labelAll = shown <= LabelAllLimit;
        _labelled.Clear();
        if (detail == 0)
        {
            float cellW = 110f * S;
            // The claim grid uses cells 110 pixels wide and one line tall. Claims are made in
            // priority order: the always set, then route, mission and highlighted systems, then
            // the rest. Always-labelled systems are added even when their claim fails.
            _labelClaims.Begin(cellW, small.LineHeight + 4f * S);
            if (labelAll)
            {
                foreach (int v in _vis) _labelled.Add(v);
            }
            else
            {
                foreach (int v in _vis)
                    if (always.Contains(ix.Ids[v]))
                    {
                        _labelled.Add(v);
                        ClaimLabel(v);
                    }
                foreach (int v in _vis)
                    if (wanted.Contains(ix.Ids[v]) && !_labelled.Contains(v) && ClaimLabel(v))
                        _labelled.Add(v);
                foreach (int v in _vis)
                    if (!_labelled.Contains(v) && ClaimLabel(v))
                        _labelled.Add(v);
            }

            // This projects a star to the screen and asks the grid for its cell, returning whether
            // the claim succeeded.
            bool ClaimLabel(int i) => StarAt(i) is var p && _labelClaims.Claim(p.X, p.Y, cellW);
        }
        else
        {
            // In dot and density modes only the current and selected systems get labels.
            foreach (int v in _vis)
                if (always.Contains(ix.Ids[v])) _labelled.Add(v);
        }

        bool hazards = Prefs.Has(MapOverlay.Hazards);
        bool charts = Prefs.Has(MapOverlay.Charts);
        var danger = DangerSource(online, galaxy, OfflineDanger);

        // Density mode bins stars into screen cells of at least 3 pixels. Each bin's alpha is
        // 0.3+0.16*count capped at 0.95, and it is halved under the territory overlay. For
        // example, a count of 2 gives 0.62 and a count of 5 gives 0.95.
        if (detail == 2)
        {
            float fade = Prefs.Has(MapOverlay.Territory) ? 0.5f : 1f;
            float cell = Math.Max(3f, 4f * S);
            int cols = (int)(w / cell) + 2, rows = (int)(H / cell) + 2;
            // The bin buffers only ever grow and are reused, and each frame clears just the cells
            // in use.
            if (_binCount.Length < cols * rows)
            {
                _binCount = new ushort[cols * rows];
                _binStar = new byte[cols * rows];
            }
            Array.Clear(_binCount, 0, cols * rows);
            foreach (int v in _vis)
            {
                var p = StarAt(v);
                int bx = (int)(p.X / cell), by = (int)(p.Y / cell);
                // Stars projected outside the grid are skipped, so the edge padding does not index
                // out of range.
                if (bx >= 0 && by >= 0 && bx < cols && by < rows)
                {
                    int bin = by * cols + bx;
                    // Counts saturate rather than wrap at ushort.MaxValue.
                    if (_binCount[bin] < ushort.MaxValue) _binCount[bin]++;
                    // Each bin's colour comes from the last star written to it.
                    _binStar[bin] = hazards ? (byte)DepthBand(galaxy, ix.Ids[v]) : (byte)ix.Star[v];
                }
            }
            for (int bin = 0; bin < cols * rows; bin++)
                if (_binCount[bin] != 0)
                    d.Rect(new UiRect(bin % cols * cell, bin / cols * cell, cell - 0.5f * S, cell - 0.5f * S),
                        DrawList.WithAlpha(hazards ? DepthColour(_binStar[bin]) : StarColour((StarClass)_binStar[bin]),
                            MathF.Min(0.95f, 0.3f + 0.16f * _binCount[bin]) * fade));
        }

        foreach (int v in _vis)
        {
            uint sys = ix.Ids[v];
            bool labelled = _labelled.Contains(v);
            // In density mode only labelled or hovered systems are drawn individually on top of
            // the bins.
            if (detail == 2 && !labelled && v != hovered) continue;
            var p = StarAt(v);
            var star = ix.Star[v];
            bool frontier = galaxy.IsFrontier(sys);
            // The radius is 7 for system 0, 4 for frontier systems and 5 otherwise, all scaled.
            float radius = (sys == 0 ? 7 : frontier ? 4 : 5) * S;
            if (detail == 0)
            {
                d.RadialGradient(p, radius * 2.2f, DrawList.WithAlpha(DimStar(StarColour(star)), 0.18f), DrawList.WithAlpha(DimStar(StarColour(star)), 0f));
                d.Circle(p, radius * 0.6f, DimStar(StarColour(star)));
            }
            else if (detail == 1)
                d.Circle(p, MathF.Max(1.6f * S, radius * 0.45f), DimStar(StarColour(star)));

            if (detail < 2)
            {
                // Full detail always draws the danger ring, while dot mode draws it only for
                // non-Safe systems and thinner.
                var level = danger(sys).Level;
                if (detail == 0)
                    DangerRing(d, p, radius + 1.2f * S, S, level);
                else if (level != Danger.Safe)
                    DangerRing(d, p, MathF.Max(1.6f * S, radius * 0.45f) + 2.2f * S, 0.75f * S, level);
            }
            if (hazards && detail < 2)
            {
                d.Ring(p, detail == 0 ? radius + 8.2f * S : 5.2f * S, (detail == 0 ? 1.2f : 1f) * S,
                    DrawList.WithAlpha(DepthColour(DepthBand(galaxy, sys)), 0.85f));
                // A hostile triangle at the upper left marks low-security systems and black holes.
                if (detail == 0 && (RoutePlanner.LowSecurity(galaxy, sys) || star == StarClass.BlackHole))
                    IconTriangle(d, p + new Vector2(-radius - 5f * S, -radius - 3f * S), 3.5f * S, Theme.Hostile);
            }
            if (charts && detail == 0 && online?.SystemCharted(sys) == true)
                Icons.Brackets(d, new UiRect(p.X - radius - 5f * S, p.Y - radius - 5f * S, 2f * radius + 10f * S, 2f * radius + 10f * S),
                    3f * S, 1.1f * S, HistoryColour);
            // Edge systems get a warning triangle at the upper right, also drawn in dot mode.
            if (charts && detail < 2 && online?.EdgeSystems.Contains(sys) == true)
                IconTriangle(d, p + new Vector2(radius + 5f * S, -radius - 3f * S), (detail == 0 ? 3.5f : 2.6f) * S, Theme.Warning);
            if (sys == here)
                d.Ring(p, radius + 6f * S, 1.6f * S, HereColour);
            if (sys == _selected)
                d.Ring(p, radius + 10f * S, 1.4f * S, RouteColour);

            // Blank stars show "STAY AWAY" once the chart has warned, and otherwise an empty
            // label. A blank star gets no label on hover alone.
            bool blank = online?.IsBlankStar(sys) ?? false;
            string name = LabelFor(small, galaxy, online, sys, 220f * S);
            if (labelled || v == hovered && !blank)
            {
                d.Text(small, p.X + radius + 5f * S, p.Y - small.LineHeight / 2f,
                    blank ? (online!.SovereignChart.Warned ? Loc.T("STAY AWAY") : "") : name,
                    blank ? Theme.Hostile : sys == here ? HereColour : frontier ? FrontierLabelColour : LabelColour);
                // A second line shows the neighbouring ship count whenever SensorLines returns
                // one.
                if (labelled && !blank && online is not null && SensorLines.NeighbourCount(online, sys) is { } ships)
                    d.Text(small, p.X + radius + 5f * S, p.Y + small.LineHeight / 2f,
                        ships == 1 ? Loc.T("1 ship") : Loc.F("{0} ships", ships), Theme.TextDim);
            }

            // Hotspots exist only when everything is labelled or for the hovered star. Shift-click
            // with a different existing selection adds a waypoint, unless the star is the current
            // system.
            if (labelAll || v == hovered)
            {
                var hit = new UiRect(p.X - 12f * S, p.Y - 12f * S, 24f * S, 24f * S);
                if (ui.Hovered(hit))
                    d.Ring(p, radius + 4f * S, 1f * S, DrawList.WithAlpha(LabelColour, 0.6f));
                if (ui.Named(blank ? Loc.T("Unnamed star") : name).Hotspot("galaxy-sys-" + sys, hit))
                {
                    if (Shift && _selected is { } current && current != sys && sys != here)
                        AddWaypoint(sys, online);
                    else
                        Select(sys, online);
                }
            }
        }
        // Last records the visible count, the number of lanes drawn and the detail mode name.
        Last = (shown, lanes, detail switch { 1 => "dots", 0 => "full", _ => "density" });

        if (Missions is { } missions)
            foreach (var (sys, mark) in missions)
            {
                // Mission marks are drawn only for known, locatable systems in this region, with a
                // count when the mark's third value exceeds 1.
                if (!known.Contains(sys)) continue;
                if (galaxy.Locate(sys) is null || !ReferenceEquals(galaxy.RegionOf(sys), region)) continue;
                var at = SystemAt(sys) + new Vector2(11f * S, 11f * S);
                MissionMarks.Draw(d, at, 5f * S, mark.Item1, mark.Item2, time, S, false);
                if (mark.Item3 > 1)
                    d.Text(small, at.X + 8f * S, at.Y - small.LineHeight / 2f,
                        mark.Item3.ToString(CultureInfo.InvariantCulture), MissionMarks.Colour(mark.Item1));
            }
        foreach (uint sys in MissionMarks.Highlight)
        {
            if (!known.Contains(sys)) continue;
            if (galaxy.Locate(sys) is null || !ReferenceEquals(galaxy.RegionOf(sys), region)) continue;
            // A pulsing ring with a radius of 12 to 20 pixels marks each highlighted mission
            // system.
            d.Ring(SystemAt(sys), (16f + 4f * MathF.Sin(time * 5f)) * S, 2f * S, MissionMarks.PointerColour);
        }

        if (online?.Fleet is { } fleet)
            foreach (var group in fleet.Ships.GroupBy(x => x.SystemId))
            {
                if (!known.Contains(group.Key) || galaxy.Locate(group.Key) is null) continue;
                var at = SystemAt(group.Key) + new Vector2(-10f * S, 10f * S);
                uint colour = group.Any(x => x.Status is FleetStatusCode.Damaged or FleetStatusCode.Disabled || x.Fighting)
                    ? FleetTroubleColour : FleetColour;
                d.ConvexFill([
                    at + new Vector2(0f, -5f * S),
                    at + new Vector2(5f * S, 0f),
                    at + new Vector2(0f, 5f * S),
                    at + new Vector2(-5f * S, 0f)], colour);
                int count = group.Count();
                string countText = count.ToString();
                if (count > 1)
                    d.Text(small, at.X - 8f * S - small.Measure(countText), at.Y - small.LineHeight / 2f, countText, colour);
                foreach (var ship in group)
                    if (ship.Destination != 0 && ship.Destination != ship.SystemId && known.Contains(ship.Destination)
                        && galaxy.Locate(ship.Destination) is not null)
                        d.DashedLine(at, SystemAt(ship.Destination), 1.2f * S, 4f * S, 4f * S, DrawList.WithAlpha(colour, 0.7f), -time * 10f * S);
            }

        if (online?.TerritoryMap is { } territory)
            foreach (var entry in territory.Systems)
            {
                if (!known.Contains(entry.SystemId) || galaxy.Locate(entry.SystemId) is null) continue;
                var at = SystemAt(entry.SystemId) + new Vector2(10f * S, -10f * S);
                // Colour priority: the player's own holdings, then the realm colour, then the
                // default territory colour.
                uint colour = entry.YourHoldings > 0 ? FleetColour : entry.Colour != 0 ? RealmColour(entry.Colour, 255) : TerritoryColour;
                d.Rect(new UiRect(at.X - 3.5f * S, at.Y - 3.5f * S, 7f * S, 7f * S), colour);
                if (entry.ControllerName.Length > 0 || entry.Realm.Length > 0)
                    d.Ring(SystemAt(entry.SystemId), 14f * S, 1.2f * S, DrawList.WithAlpha(colour, 0.8f));
                if (entry.Capital)
                    d.Ring(SystemAt(entry.SystemId), 18f * S, 1.6f * S, DrawList.WithAlpha(colour, 0.9f));
                if (entry.Tag.Length > 0)
                    d.Text(small, at.X + 6f * S, at.Y - small.LineHeight / 2f, entry.Tag,
                        entry.Colour != 0 ? RealmColour(entry.Colour, 255) : TerritoryColour);
                if (entry.Contested)
                    d.Ring(SystemAt(entry.SystemId), (17f + 3f * MathF.Sin(time * 4f)) * S, 1.8f * S, Theme.Warning);
            }

        if (Politics && online is not null)
        {
            // While no strategic map is present, a query is sent at most once every 5000 ms.
            if (online.StrategicMap is null && Environment.TickCount64 - _lastStrategicQuery > 5000)
            {
                _lastStrategicQuery = Environment.TickCount64;
                online.QueryStrategicMap();
            }
            // Political markers are skipped in density mode, but the news feed is still drawn.
            if (detail < 2)
                foreach (int v in _vis)
                {
                    uint sys = ix.Ids[v];
                    var info = online.StrategicSystem(sys);
                    if (info is null) continue;
                    var p = StarAt(v);
                    var civ = online.CivOf(sys);
                    if (civ is not null)
                    {
                        d.Ring(p, 9f * S, 2.2f * S, FlagColour(civ, 220));
                        if (SecondCycle(civ))
                            d.Ring(p, 5.5f * S, 1.4f * S, FlagColour(civ, 220));
                    }
                    // The unrest glow starts at 20 and grows with unrest. For example, unrest 20
                    // gives a radius of 10.8 and an alpha of 0.14.
                    if (info.Unrest >= 20)
                        d.RadialGradient(p, (8f + info.Unrest * 0.14f) * S,
                            DrawList.WithAlpha(UnrestColour, info.Unrest / 140f), DrawList.WithAlpha(UnrestColour, 0f));
                    if (info.Front)
                        d.Ring(p, (12f + 2f * MathF.Sin(time * 5f)) * S, 1.6f * S, FrontColour);
                    if (info.Blockaded)
                        d.DashedLine(p + new Vector2(-8f * S, 8f * S), p + new Vector2(8f * S, -8f * S), 1.6f * S, 3f * S, 2f * S, FrontColour, 0f);
                    // An uprising ring blinks, visible while the sine term is positive, which is
                    // about half the time.
                    if (info.Uprising && MathF.Sin(time * 6f) > 0f)
                        d.Ring(p, 15f * S, 1.2f * S, UnrestColour);
                }
            DrawNews(ui, small, online, 16f * S, 70f * S + body.LineHeight + 22f * S, 7);
        }

        // The filter row sits above the help text, and the legends stack upward from it, each
        // placed from the Y the one below returns.
        float filterY = H - small.LineHeight - 24f * S - 30f * S;
        DrawFilterRow(ui, small, online, filterY);
        float legendY = DrawDangerLegend(ui, small, 16f * S, filterY - 50f * S);
        if (hazards)
            legendY = DrawHazardLegend(ui, small, 16f * S, legendY - 2f * S);
        if (Prefs.Has(MapOverlay.Territory))
            DrawTerritoryLegend(ui, small, 16f * S, legendY - 2f * S);

        float btn = 30f * S;
        float btnY = filterY - btn - 8f * S;
        // Each button zooms 3 steps about the camera centre, a factor of 1.15^3 ≈ 1.52.
        if (ui.Named(Loc.T("Zoom out")).Button("galaxy-zoom-out", new UiRect(16f * S, btnY, btn, btn), "-", title))
            Zoom(-3, originX, H / 2f);
        if (ui.Named(Loc.T("Zoom in")).Button("galaxy-zoom-in", new UiRect(16f * S + btn + 6f * S, btnY, btn, btn), "+", title))
            Zoom(3, originX, H / 2f);
        if (ui.Named(Loc.T("Back over your ship")).Button("galaxy-home", new UiRect(16f * S + 2f * (btn + 6f * S), btnY, 76f * S, btn), Loc.T("Ship"), small))
            _recentre = true;

        float pad = 16f * S;
        string heading = Loc.T("GALAXY");
        var headingBox = new UiRect(pad, pad, title.Measure(heading) + 28f * S, title.LineHeight + 16f * S);
        d.Rect(headingBox, Theme.Panel);
        d.Text(title, headingBox.X + 14f * S, headingBox.Y + 8f * S, heading, Theme.Text);
        // The place name falls back to the galaxy's name for the system, then to "?".
        string place = (online?.PlaceName(here) ?? galaxy.Locate(here)?.Item1 ?? "?").ToUpperInvariant();
        string summary = ix.Count == 1
            ? Loc.F("{0} KNOWN SYSTEM   ·   YOU ARE IN {1}", ix.Count, place)
            : Loc.F("{0} KNOWN SYSTEMS   ·   YOU ARE IN {1}", ix.Count, place);
        d.Text(body, (w - body.Measure(summary)) / 2f, pad + 4f * S, summary, DrawList.WithAlpha(Theme.Text, 0.9f));
        // Closing takes effect next frame, and the rest of this frame still draws.
        if (ui.Button("galaxy-close", new UiRect(w - 196f * S, pad, 180f * S, title.LineHeight + 16f * S),
                Loc.F("Close map  ({0})", KeyBindings.Key(GameAction.GalaxyMap)), body, 5f * S, true, null))
            Open = false;

        DrawMiniMap(ui, small, ix, here, galaxy, vX0, vY0, vX1, vY1);
        // The node view is drawn in the card column starting at w-380*S.
        if (NodeView && _selected.HasValue)
            DrawNodeView(ui, small, galaxy, here, route, WaypointsOf(online), w - 380f * S, online);
        DrawSearch(ui, body, small, galaxy, ix, online, pad, headingBox.Bottom + 8f * S);

        // A card shows for an existing selection; otherwise a hint box takes its place.
        if (_selected is { } chosen && galaxy.Exists(chosen))
        {
            DrawCard(ui, title, body, small, galaxy, chosen, here, known, online, route);
        }
        else
        {
            string hint = Loc.T("Click a system to set your destination");
            var hintBox = new UiRect(w - 376f * S, 70f * S, 360f * S, body.LineHeight + 24f * S);
            d.Rect(hintBox, DrawList.WithAlpha(MapPalette.CardBack, 0.9f));
            d.Border(hintBox, MathF.Max(1f, MathF.Round(S)), DrawList.WithAlpha(RouteColour, 0.6f));
            d.Text(body, hintBox.X + (hintBox.W - body.Measure(hint)) / 2f, hintBox.Y + 12f * S, hint, Theme.Text);
        }

        DrawJumpStatus(ui, body, online, galaxy, H - 70f * S);
        string help = Loc.F("{0} or Esc  close   ·   click a system to set your destination   ·   shift-click  add a stop   ·   {1}  jump   ·   {2}  politics   ·   wheel  zoom   ·   drag  pan",
            KeyBindings.FirstKey(GameAction.GalaxyMap), KeyBindings.FirstKey(GameAction.Jump), KeyBindings.FirstKey(GameAction.Politics));
        d.Text(small, (w - small.Measure(help)) / 2f, H - small.LineHeight - 14f * S, help, Theme.TextDim);

        // A click on empty map, not over a star or UI, clears the selection.
        if (clicked && !overStar && !ui.MouseOverUi)
            _selected = null;
        // This is kept for next frame's wheel, press and hover checks.
        _overUi = ui.MouseOverUi;

        // Zooms about a screen point, keeping the galaxy point under it in place.
        void Zoom(double steps, float ax, float ay)
        {
            // The galaxy point under (ax, ay) is found first, then the clamped scale is applied,
            // and the centre is solved so that the same point stays under the anchor. One step
            // scales by 1.15.
            double gx = _cx + (ax - originX) / _ppl;
            double gy = _cy - (ay - H / 2f) / _ppl;
            _ppl = Math.Max(minPpl, Math.Min(maxPpl, _ppl * Math.Pow(1.15, steps)));
            _cx = gx - (ax - originX) / _ppl;
            _cy = gy + (ay - H / 2f) / _ppl;
        }

        // These two are the inverse of the StarAt and ToScreen projection and use the frozen ppl.
        double ToGalaxyX(float x) => _cx + (x - originX) / ppl;

        double ToGalaxyY(float y) => _cy - (y - H / 2f) / ppl;

        // Projects galaxy coordinates to the screen, with the camera centre at (originX, H/2) and
        // Y flipped.
        Vector2 StarAt(int i) =>
            new((float)(originX + (ix.X[i] - _cx) * ppl), (float)(H / 2f - (ix.Y[i] - _cy) * ppl));

        Vector2 ToScreen(Vec2 v) =>
            new((float)(originX + (v.X - _cx) * ppl), (float)(H / 2f - (v.Y - _cy) * ppl));

        // Callers check Locate before projecting mission, fleet and territory systems.
        Vector2 SystemAt(uint sys) => ToScreen(galaxy.Locate(sys).Value.Item2);
    }
}
