/*
 * Draws the route and lane overlays of the galaxy map and holds the state its drawing shares
 * across frames. The draw methods take a screen-mapping function (a map position or system id to a
 * screen point), so they do not know about pan or zoom. Long-jump hints are cached in _hints
 * against a key built from the route, and both DrawRouteMarks and the route lines read from that
 * cache. DrawHiddenLanes leaves its count in HiddenLanesDrawn for other code to read after the
 * frame. DrawNodeView and DrawRouteOptions lay out a strip of route stops and the mode buttons
 * with their notes, and both return early when there is no route.
 */
using System.Numerics;
using So.Assets;
using So.Assistant;
using So.Contracts;
using So.Link;
using So.Catalog;
using So.Sim;
using So.UI;
using So.Sim.World;
using So.ClientCore;

namespace So.Client;

public sealed partial class GalaxyMap : IFullPanel
{
    private readonly List<int> _vis = [];
    private readonly List<int> _laneBuf = [];
    private ushort[] _binCount = [];
    private byte[] _binStar = [];
    private readonly LabelClaims _labelClaims = new();
    private readonly HashSet<int> _labelled = [];
    private long _lastStrategicQuery = -10000L;
    private readonly Dictionary<uint, (float Width, string Label, string Source)> _labelFit = [];
    private int[] _terrOwners = [];
    private List<TerritoryOwner> _terrList = [];
    private int _terrLevel = int.MinValue;
    private int _terrBuilt = -1;
    private int[] _terrCount = [];
    private int[] _terrBase = [];
    private int[] _terrNext = [];
    private Dictionary<string, int> _terrBaseKeys = new(StringComparer.Ordinal);
    private List<TerritoryOwner> _terrBaseList = [];
    private readonly Dictionary<int, (StrategicCivInfo, TerritoryOwner?)> _civOwners = [];
    private int[] _picIdx = [];
    private uint[] _picRgb = [];
    private (int, int, double, double, double) _legendFor = (-1, 0, 0d, 0d, 0d);
    private readonly List<(string, uint)> _legendRows = [];
    internal MapPrefs Prefs { get; set; } = new(null);
    internal int HiddenLanesDrawn { get; private set; }
    private readonly List<uint> _offlineWaypoints = [];
    private string _search = "";
    /// <summary>The long-jump hints being shown, worked out once per route rather than every frame.</summary>
    private readonly List<(uint Start, uint Pivot, uint End)> _hints = [];
    public GalaxyMap()
    {
    }

    private static readonly uint LaneColour = So.UI.Theme.Rgba(110, 140, 180, 120);
    private static readonly uint RouteColour = MapPalette.Route;
    private static readonly uint HereColour = MapPalette.Own;
    private static readonly uint HistoryColour = MapPalette.History;
    private static readonly uint TerritoryColour = So.UI.Theme.Rgba(150, 170, 255, 255);
    private static readonly uint LabelColour = MapPalette.Label;
    private static readonly uint FrontierLaneColour = So.UI.Theme.Rgba(150, 130, 110, 110);
    private static readonly uint FrontierLabelColour = So.UI.Theme.Rgba(214, 196, 168, 255);

    /// <summary>A dashed, pulsing line from each one-way way out to the system it leads to, with an
    /// arrow along it and a label at its middle.</summary>
    private static void DrawRouteOuts(UiContext ui, UiFont small, Galaxy galaxy, So.ClientCore.GameClient online,
        Func<Vec2, Vector2> at, float time)
    {
        DrawList d = ui.Draw;
        float s = ui.Scale;
        foreach ((uint throat, uint systemId) in online.RouteOuts)
        {
            if (galaxy.Locate(throat) is not { } throatAt) { continue; }
            if (galaxy.Locate(systemId) is not { } at2) { continue; }

            Vector2 from = at(throatAt.Item2);
            Vector2 to = at(at2.Item2);
            // Pulses between 0.1 and 1.0 opacity (0.55 ± 0.45) as time advances.
            float alpha = 0.55f + 0.45f * System.MathF.Sin(time * 2.2f);
            // The dash offset grows with time, so the dashes seem to crawl from the way out
            // towards the system.
            d.DashedLine(from, to, 1.8f * s, 3f * s, 4f * s, DrawList.WithAlpha(ThroatColour, alpha), time * 6f * s);
            // The arrow sits 60% of the way along the line and points along it, using the line's
            // angle from Atan2.
            Icons.Arrowhead(d, from + (to - from) * 0.6f, 6f * s,
                System.MathF.Atan2(to.Y - from.Y, to.X - from.X), DrawList.WithAlpha(ThroatColour, 0.9f));

            string label = Loc.T("Way out · one way");
            Vector2 mid = (from + to) * 0.5f;
            // Centred on the line's midpoint and lifted one line height plus a small gap above it.
            d.Text(small, mid.X - small.Measure(label) / 2f, mid.Y - small.LineHeight - 3f * s, label,
                DrawList.WithAlpha(ThroatColour, 0.95f));
        }
    }

    /// <summary>The hidden lanes, drawn thin and plain, counting how many were drawn.</summary>
    private void DrawHiddenLanes(UiContext ui, Galaxy galaxy, So.ClientCore.GameClient online, Func<Vec2, Vector2> at)
    {
        float s = ui.Scale;
        // Reset on every call so the count covers this frame only.
        HiddenLanesDrawn = 0;
        foreach ((uint a, uint b) in HiddenLanesOf(online))
        {
            // A lane is skipped, and not counted, when either end cannot be located.
            if (galaxy.Locate(a) is not { } pa || galaxy.Locate(b) is not { } pb) { continue; }
            ui.Draw.Line(at(pa.Item2), at(pb.Item2), 1.2f * s, LaneColour);
            HiddenLanesDrawn++;
        }
    }

    private IReadOnlyList<(uint, uint, uint)> LongJumpHints(Galaxy galaxy, uint here, MapRoute route, So.ClientCore.GameClient online)
    {
        // Offline, the allowance is one hint or none, depending on OfflineLongJumps; online, it
        // comes from the fitted long-jump skip and the route-planning skill rank.
        int allowed = online is null
            ? (OfflineLongJumps ? 1 : 0)
            : LongJumps.Allowed(online.OwnFit.LongJumpSkip, online.Skills.Rank("flight.route_planning"));
        if (allowed <= 0 || route.Systems.Count < 2)
        {
            // Clearing the key as well as the list makes the next valid route build its hints
            // afresh.
            _hints.Clear();
            _hintKey = null;
            return _hints;
        }

        (int, uint, uint) key = (route.Systems.Count, route.Systems[0], route.Systems[route.Systems.Count - 1]);
        // The key holds the stop count and the first and last stops, so two routes with the same
        // length and the same ends share one cached hint list.
        if (_hintKey == key)
        {
            return _hints;
        }

        _hintKey = key;
        _hints.Clear();
        // Putting here first lines path[i + 1] up with route.Systems[i], so Via[i] and Via[i + 1]
        // are the legs into the pivot and into the end.
        List<uint> path = [here];
        path.AddRange(route.Systems);
        for (int i = 0; i + 2 < path.Count && _hints.Count < 64; i++)
        {
            // A hint needs two plain (non-gate) legs in a row whose ends are exactly one jump
            // apart as reckoned by LongJumps.Skipped.
            if (route.Via[i] == 0u && route.Via[i + 1] == 0u && LongJumps.Skipped(galaxy, path[i], path[i + 2]) == 1)
            {
                _hints.Add((path[i], path[i + 1], path[i + 2]));
                // Skips the pivot so that hints do not overlap: for path A,B,C,D,E with a hint
                // A-B-C, the next check starts at C (C,D,E).
                i++;
            }
        }
        return _hints;
    }

    private void DrawRouteMarks(UiContext ui, Galaxy galaxy, uint here, MapRoute route, IReadOnlyList<uint> waypoints,
        So.ClientCore.GameClient online, Func<uint, Vector2> at, float time)
    {
        DrawList d = ui.Draw;
        float s = ui.Scale;
        foreach ((uint start, uint pivot, uint end) in LongJumpHints(galaxy, here, route, online))
        {
            Vector2 from = at(start);
            Vector2 to = at(end);
            Vector2 bend = at(pivot);
            Vector2 prev = from;
            // Draws a quadratic curve as ten straight pieces. Its control point lies past the
            // pivot, away from the chord midpoint, by 0.6 of their offset. For from (0,0), to
            // (10,0) and pivot (5,-5), the control point is (5,-8) and the curve's middle is
            // (5,-4), so it bows towards the pivot.
            for (int k = 1; k <= 10; k++)
            {
                float t = k / 10f;
                Vector2 next = (1f - t) * (1f - t) * from
                    + 2f * (1f - t) * t * (bend + (bend - (from + to) * 0.5f) * 0.6f)
                    + t * t * to;
                d.Line(prev, next, 1.1f * s, DrawList.WithAlpha(MapPalette.Caution, 0.55f));
                prev = next;
            }
            // A small upward arrowhead just above the pivot marks the system the long jump would
            // pass over.
            Icons.Arrowhead(d, bend + new Vector2(0f, -7f * s), 4f * s, 0f, DrawList.WithAlpha(MapPalette.Caution, 0.8f));
        }

        foreach (uint stop in route.FuelStops)
        {
            // Only stops the galaxy can locate get a drop, drawn 15 units above the star.
            if (galaxy.Locate(stop).HasValue)
            {
                DrawFuelDrop(d, at(stop) + new Vector2(0f, -15f * s), 5f * s, FuelColour);
            }
        }

        foreach (uint waypoint in waypoints)
        {
            if (galaxy.Locate(waypoint).HasValue)
            {
                Vector2 p = at(waypoint);
                d.Ring(p, 13f * s, 1.4f * s, RouteColour);
                IconFlag(d, p + new Vector2(10f * s, -12f * s), 5f * s, RouteColour);
            }
        }
    }

    /// <summary>
    /// A teardrop made of a triangle pointing up with a circle set slightly below the triangle's
    /// base.
    /// </summary>
    internal static void DrawFuelDrop(DrawList d, Vector2 c, float r, uint colour)
    {
        d.ConvexFill(
            [c + new Vector2(0f, -r * 1.5f), c + new Vector2(r * 0.8f, 0f), c + new Vector2(-r * 0.8f, 0f)],
            colour);
        d.Circle(c + new Vector2(0f, r * 0.15f), r * 0.82f, colour);
    }

    private void DrawNodeView(UiContext ui, UiFont small, Galaxy galaxy, uint here, MapRoute route,
        IReadOnlyList<uint> waypoints, float right, So.ClientCore.GameClient online = null)
    {
        if (route.Systems.Count == 0)
        {
            return;
        }

        DrawList d = ui.Draw;
        float s = ui.Scale;
        // The strip starts at the current system, which has no leg leading into it.
        List<(uint Id, uint Via, bool Gap)> nodes = [(here, 0u, false)];
        for (int i = 0; i < route.Systems.Count; i++)
        {
            nodes.Add((route.Systems[i], route.Via[i], false));
        }
        // Past 13 nodes, the strip shows the first six, a gap marker and the last six, which is 13
        // slots. With 20 nodes the gap reads "8 more" (20 - 12).
        List<(uint Id, uint Via, bool Gap)> shown = nodes.Count > 13
            ? nodes.Take(6).Append((0u, 0u, true)).Concat(nodes.Skip(nodes.Count - 6)).ToList()
            : nodes;

        float left = 330f * s;
        // The card reaches to the right edge minus a margin, but never narrows below 240 scaled
        // units.
        float width = System.Math.Max(240f * s, right - left - 16f * s);
        UiRect card = new(left, 52f * s, width, 64f * s);
        ui.Panel(card);
        d.Rect(card, DrawList.WithAlpha(MapPalette.CardBack, 0.8f));
        // Spreads the nodes evenly over the card less 30 units of padding on each side; Max keeps
        // the divisor at least one.
        float step = (card.W - 60f * s) / System.Math.Max(1, shown.Count - 1);
        float y = card.Y + 22f * s;
        for (int k = 0; k < shown.Count; k++)
        {
            float x = card.X + 30f * s + k * step;
            (uint id, uint via, bool gap) = shown[k];
            if (k > 0)
            {
                float px = x - step;
                // The links on both sides of the gap marker are dashed, because they stand for
                // skipped stops.
                if (gap || shown[k - 1].Gap)
                {
                    d.DashedLine(new Vector2(px + 6f * s, y), new Vector2(x - 6f * s, y), 1.2f * s, 3f * s, 3f * s,
                        So.UI.Theme.TextDim, 0f);
                }
                else if (via != 0u)
                {
                    // Gate legs are drawn as two parallel lines to set them apart from plain
                    // jumps.
                    d.Line(new Vector2(px + 6f * s, y - 2f * s), new Vector2(x - 6f * s, y - 2f * s), 1.4f * s, GateColour);
                    d.Line(new Vector2(px + 6f * s, y + 2f * s), new Vector2(x - 6f * s, y + 2f * s), 1.4f * s, GateColour);
                }
                else
                {
                    d.Line(new Vector2(px + 6f * s, y), new Vector2(x - 6f * s, y), 1.6f * s, RouteColour);
                }
            }

            if (gap)
            {
                string more = Loc.F("{0} more", nodes.Count - 12);
                d.Text(small, x - small.Measure(more) / 2f, y - small.LineHeight / 2f, more, So.UI.Theme.TextDim);
            }
            else
            {
                // The current system uses the own colour; other systems use their star's colour.
                d.Circle(new Vector2(x, y), 5f * s, id == here ? HereColour : StarColour(galaxy.StarOf(id)));
                if (via != 0u)
                {
                    d.Ring(new Vector2(x, y), 8f * s, 1.2f * s, GateColour);
                }
                if (route.FuelStops.Contains(id))
                {
                    DrawFuelDrop(d, new Vector2(x, y - 13f * s), 4f * s, FuelColour);
                }
                if (waypoints.Contains(id))
                {
                    d.Ring(new Vector2(x, y), 10f * s, 1.2f * s, RouteColour);
                }
                // Each name is cut to fit the spacing between nodes so that neighbouring labels do
                // not run into each other.
                string name = Hud.Fit(small, Shown(galaxy, online, id), step - 4f * s);
                d.Text(small, x - small.Measure(name) / 2f, y + 12f * s, name, id == here ? HereColour : So.UI.Theme.Text);
            }
        }
    }

    private void DrawRouteOptions(UiContext ui, UiFont body, UiFont small, Galaxy galaxy, uint id, uint here, MapRoute route,
        So.ClientCore.GameClient online, float x, float y, float width, Func<string, uint?, float> line)
    {
        float s = ui.Scale;
        So.Sim.Fleet.RouteMode current = Mode(online);
        (So.Sim.Fleet.RouteMode Mode, string Label, string Tip)[] modes =
        [
            (So.Sim.Fleet.RouteMode.Fastest, Loc.T("Fastest"), Loc.T("The fewest jumps")),
            (So.Sim.Fleet.RouteMode.Safest, Loc.T("Safest"), Loc.T("Round systems under security 0.4 and known hazards")),
            (So.Sim.Fleet.RouteMode.FewestStops, Loc.T("Fewest stops"), Loc.T("The fewest fuel stops")),
        ];
        // Three equal cells with two 6-unit gaps between them, which makes the 12.
        float cell = (width - 12f * s) / 3f;
        for (int i = 0; i < modes.Length; i++)
        {
            UiRect rect = new(x + i * (cell + 6f * s), y, cell, 26f * s);
            string label = Hud.Fit(small, modes[i].Label, cell - 8f * s);
            // The active mode is tinted with the accent colour, and clicking it again changes
            // nothing.
            if (ui.Named(modes[i].Tip).Button("galaxy-mode-" + i, rect, label, small, 4f * s, true,
                    current == modes[i].Mode ? So.UI.Theme.Accent : null)
                && current != modes[i].Mode)
            {
                SetMode(modes[i].Mode, online);
            }
        }

        // The mode buttons show even with no route, but the notes below need a route to a system
        // other than the current one.
        if (id == here || route.Systems.Count == 0)
        {
            return;
        }

        int gateLegs = route.GateLegs;
        if (gateLegs > 0)
        {
            // The singular and plural forms are separate strings, so each can be translated on its
            // own.
            line(gateLegs == 1
                    ? Loc.F("Gate leg: 1  ·  toll {0:N0} cr", route.Tolls)
                    : Loc.F("Gate legs: {0}  ·  tolls {1:N0} cr", gateLegs, route.Tolls),
                GateColour);
        }
        else if (online is not null && !online.RoutesUseGates && online.KnownGateList.Count > 0)
        {
            line(Loc.T("Gate Navigation 1 would route through the gates you know."), So.UI.Theme.TextDim);
        }

        // A short tank takes priority, so the list of fuel stops is not shown at the same time.
        if (route.FuelShort)
        {
            line(Loc.T("Fuel: no known fuel stop in reach. The tank falls short."), So.UI.Theme.Hostile);
        }
        else if (route.FuelStops.Count > 0)
        {
            line(Hud.Fit(body, Loc.F("Fuel stops: {0}", string.Join(", ", route.FuelStops.Select(f => Shown(galaxy, online, f)))), width),
                FuelColour);
        }

        IReadOnlyList<uint> stops = WaypointsOf(online);
        if (stops.Count > 0)
        {
            // Narrower than the other lines by 70 scaled units, which leaves room beside the Via
            // text.
            line(Hud.Fit(body, Loc.F("Via: {0}", string.Join(", ", stops.Select(w => Shown(galaxy, online, w)))), width - 70f * s),
                RouteColour);
            // Returns so the shift-click hint appears only when there are no stops yet.
            return;
        }
        line(Loc.T("Shift-click a system to add a stop on the way."), So.UI.Theme.TextDim);
    }

    public static readonly uint[] ColourBlindFlags =
        [
        0xE69F00,
        0x56B4E9,
        0x009E73,
        0xF0E442,
        0x0072B2,
        0xD55E00,
        0xCC79A7,
        0xDDDDDD,
    ];
    /// <summary>
    /// Three ascending thresholds.
    /// </summary>
    public static readonly int[] DepthBands = [20, 66, 256];

    /// <summary>
    /// A system as the map lists it: its id, display name, map position and star class.
    /// </summary>
    private readonly record struct MapEntry(uint Id, string Name, Vec2 MapPosition, StarClass Star);
}
