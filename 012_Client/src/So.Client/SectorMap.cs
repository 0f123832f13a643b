/*
 * Draws a sector overview that rises over the flight view as the camera widens, and handles clicks
 * on it. Each frame Camera must run before Draw: it advances any zoom glide, sets Blend from the
 * width with a smoothstep and stores the centre that Draw's projection uses; until then Blend is 0
 * and Draw returns None. Draw paints stars, orbits, belts, routes, ships and hazards, and above
 * Blend 0.5 adds clickable markers, a header and a detail card. The selection in _selected links
 * them: hotspots set it, DrawCard builds text and buttons from it, and Camera clears it when the
 * map sinks.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Creatures;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.Science;
using So.Sim.Survey;
using So.Sim.World;
using So.UI;
using BodyKind = So.Sim.World.BodyKind;

namespace So.Client;

/// <summary>
/// The sector overview: its own camera, glide, filters and selection, drawn over the
/// flight view as the view widens.
/// </summary>
public sealed class SectorMap
{
    /// <summary>
    /// These three colours are properties, so Theme.Swap is evaluated again on every read, while
    /// the readonly fields below get their value once when the class is initialised.
    /// </summary>
    private static uint FriendlyColour => Theme.Swap(Theme.Rgba(70, 220, 230), Theme.Friendly);
    private static uint NeutralColour => Theme.Swap(Theme.Rgba(214, 222, 234), Theme.Neutral);
    private static uint HostileColour => Theme.Swap(Theme.Rgba(255, 78, 64), Theme.Hostile);
    private static uint ResourceColour => MapPalette.Caution;

    private static readonly uint OwnColour = MapPalette.Own;
    private static readonly uint OrbitColour = Theme.Rgba(150, 170, 200, 90);
    private static readonly uint RouteColour = MapPalette.Route;
    private static readonly uint LabelColour = MapPalette.Label;
    private static readonly uint LeaderColour = Theme.Rgba(190, 205, 225, 170);
    private static readonly uint HistoryColour = MapPalette.History;
    private static readonly uint EdgeColour = Theme.Rgba(255, 150, 70);
    /// <summary>The outline of each charted field edge, computed once per field.</summary>
    private static readonly ConditionalWeakTable<SpaceField, Vec2[]> ChartedOutlines = new();

    public const double OverviewWidth = 30000.0;

    /// <summary>The widest the overview may be set to.</summary>
    public const double MaxViewWidth = 60000.0;

    /// <summary>Below this width the map is hidden.</summary>
    public const double BlendStart = 3000.0;

    /// <summary>From this width on the map is fully risen.</summary>
    public const double BlendEnd = 7500.0;

    /// <summary>Zoom out / Zoom in: one click widens or narrows the view by 40%.</summary>
    private const double ZoomStep = 1.4;

    /// <summary>One unit of a field's angle (a full turn is 65536 units), in radians.</summary>
    private const double AngleUnit = 2 * Math.PI / 65536;

    /// <summary>
    /// The width a glide is heading for, or null when no glide runs. Open, Toggle, Zoom and the
    /// card's Dock button set it; Stop clears it, and so does AdvanceGlide on arrival or when
    /// something other than the glide changed the width.
    /// </summary>
    private double? _targetWidth;
    /// <summary>
    /// The point the map centre leans toward as Blend grows. Camera eases it toward _focus or the
    /// star each frame, snaps it to the star once the map has fully sunk, and pins it to the ship
    /// while the camera is held.
    /// </summary>
    private Vec2 _anchor;
    /// <summary>
    /// A point chosen with the card's Focus button; while set, the anchor eases toward it instead
    /// of the star. It is cleared when the map sinks, or handed to _pendingFocus when the camera is
    /// held.
    /// </summary>
    private Vec2? _focus;
    /// <summary>
    /// The centre Camera last returned; Draw's own projection measures every world position from
    /// it.
    /// </summary>
    private Vec2 _centre;
    /// <summary>
    /// What the card describes: a Body, a PhenomenonSite, or the content object itself, which
    /// stands for the star. Null hides the card.
    /// </summary>
    private object? _selected;
    /// <summary>
    /// A focus passed on by a held Camera call, waiting to be taken once by TakeFocus.
    /// </summary>
    private Vec2? _pendingFocus;
    /// <summary>
    /// Counter moved on by the Next site button; readers take it modulo the site count, so with 3
    /// sites a value of 4 picks the second site.
    /// </summary>
    private int _worldSite;

    /// <summary>
    /// Reads 0 whenever the selection is the star, a phenomenon site, or nothing.
    /// </summary>
    public uint SelectedBodyId =>
        _selected is Body body ? body.Id : 0;

    /// <summary>How far the map has risen over the flight view, 0..1, from the width
    /// the camera shows.</summary>
    public double Blend { get; private set; }

    /// <summary>
    /// True past the blend's midpoint, which BlendAt reaches at a width of 5250; at exactly that
    /// width Blend is 0.5 and this is still false. Draw makes markers clickable and shows the
    /// header and card only while this holds.
    /// </summary>
    public bool Covering => Blend > 0.5;

    /// <summary>Select a planet marker; the detail panel shows it</summary>
    public void Select(Body body) => _selected = body;

    // What the map shows: the sector's stars, routes, belts, groups and markers.
    public SectorMapContent Content
    {
        get => _content;
        set => _content = value;
    }

    // Optional world-to-screen projection. When absent one is derived here from the
    // map's own centre and width.
    public Func<Vec2, Vector2?>? Projector { get; set; }

    /// <summary>Optional screen centre and radius of a body, used in place of the map's
    /// own projection for its marker, select ring and hotspot.</summary>
    public Func<Body, (Vector2 Centre, float R)?>? BodyProjector { get; set; }

    /// <summary>
    /// Taken from the content, so the preview and each sector can have their own overview width;
    /// MaxWidth doubles it to cap Zoom, so an overview of 30000 allows zooming out to 60000.
    /// </summary>
    public double Overview => _content.OverviewWidth;
    public double MaxWidth => Overview * 2;

    /// <summary>
    /// Loads the preview content and jumps straight to the overview width. Setting _lastWidth as
    /// well keeps AdvanceGlide from reading the jump as an outside change, and _preview lets the
    /// first Draw pick a planet for the card. The width is returned so the caller can set its
    /// camera to it.
    /// </summary>
    public double StartPreview()
    {
        _content = SectorMapContent.Preview();
        _preview = true;
        _viewWidth = _lastWidth = Overview;
        _anchor = _content.StarPosition;
        return Overview;
    }

    /// <summary>True while the map is risen, or gliding toward a width that shows it.</summary>
    public bool Showing => _targetWidth is { } target ? target >= BlendEnd : Covering;

    /// <summary>Rise to the overview, unless already headed there.</summary>
    public void Open()
    {
        // Measures against the glide target while one runs, so a second Open during a rise does
        // nothing, while one during a fall turns the glide back up.
        var target = _targetWidth is { } to ? to : _viewWidth;
        if (target >= BlendEnd)
        {
            return;
        }

        // The width to return to is capped at 2400, which is below BlendStart, so falling back
        // always hides the map fully: from 1000 it returns to 1000, from 4000 it returns to 2400.
        _returnWidth = Math.Min(_viewWidth, 2400.0);
        _targetWidth = Overview;
    }

    /// Stop any glide in flight; the map stays at the width it has reached.
    public void Stop() => _targetWidth = null;

    /// <summary>
    /// Decides from the glide target while one runs and from Blend otherwise, so a press during a
    /// rise reverses it into a fall and a press during a fall rises again.
    /// </summary>
    public void Toggle()
    {
        // Below the overview (or gliding toward a width below it): rise. Otherwise fall
        // back to the width the rise started from.
        if (_targetWidth is { } target ? target < BlendEnd : Blend < 0.5)
        {
            _returnWidth = Math.Min(_viewWidth, 2400.0);
            _targetWidth = Overview;
        }
        else
        {
            // _returnWidth starts at 140 and is only rewritten when a rise begins, so a first
            // Toggle from a preview that opened risen falls to 140.
            _targetWidth = _returnWidth;
        }
    }

    /// <summary>
    /// Advance the glide and return the camera centre for this frame. As the map rises
    /// the centre moves from the ship toward its anchor, which eases toward the focus or,
    /// without one, the star.
    /// </summary>
    public Vec2 Camera(Vec2 ship, ref double viewWidth, double dt, bool hold = false)
    {
        // Holding keeps the camera on the ship while the glide still advances and Blend still
        // updates. The anchor is pinned to the ship too, so when the hold ends the centre eases
        // out from the ship instead of jumping to where the anchor was before.
        if (hold)
        {
            // While held the camera stays on the ship; a focus in place is handed over
            // once for TakeFocus.
            if (_focus is { } was)
            {
                _pendingFocus = was;
                _focus = null;
            }

            AdvanceGlide(ref viewWidth, dt);
            Blend = BlendAt(viewWidth);
            if (Blend <= 0)
            {
                // Only the selection is cleared here; the anchor stays on the ship.
                _selected = null;
            }

            return _anchor = _centre = ship;
        }

        AdvanceGlide(ref viewWidth, dt);
        Blend = BlendAt(viewWidth);
        // Once the map has fully sunk the next rise starts clean: no focus, no selection, and the
        // anchor back on the star, so the centre glides from the ship toward the star as Blend
        // climbs.
        if (Blend <= 0)
        {
            _focus = null;
            _selected = null;
            _anchor = _content.StarPosition;
        }

        var target = _focus ?? _content.StarPosition;
        // Frame-rate independent easing: each frame closes 1 − e^(−5·dt) of the remaining gap,
        // about 8% at dt = 1/60, which halves the gap in roughly 0.14 s whatever the frame rate.
        _anchor += (target - _anchor) * (1 - Math.Exp(-dt * 5));
        // Blend mixes ship and anchor: at Blend 0 the centre is the ship, at 1 the anchor, and at
        // 0.5 exactly halfway between them.
        return _centre = ship + (_anchor - ship) * Blend;
    }

    /// <summary>The focus last handed over by Camera(hold: true), taken once; null
    /// without one.</summary>
    public Vec2? TakeFocus()
    {
        var temp = _pendingFocus;
        _pendingFocus = null;
        return temp;
    }

    /// <summary>
    /// A smoothstep across BlendStart..BlendEnd: 0 below the band, 1 above it.
    /// </summary>
    public static double BlendAt(double viewWidth)
    {
        // Worked values: a width of 3000 or less gives 0, 7500 or more gives 1, and 5250 gives t =
        // 0.5 and 0.5·0.5·(3 − 1) = 0.5. The curve is flat at both ends, so the map starts and
        // finishes rising gently.
        var t = Math.Clamp((viewWidth - BlendStart) / (BlendEnd - BlendStart), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// A linear search by id that returns −1 when the body is not in the system. Draw uses the
    /// index to read the matching entry of system.Orbits.Orbits, so both lists are read in the same
    /// order.
    /// </summary>
    private static int IndexOf(StarSystem system, uint bodyId)
    {
        for (var i = 0; i < system.Bodies.Count; i++)
        {
            if (system.Bodies[i].Id == bodyId)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Moves the width one step toward _targetWidth and records the result in both _viewWidth and
    /// _lastWidth. Camera calls this every frame, so a glide only progresses while Camera is being
    /// called.
    /// </summary>
    private void AdvanceGlide(ref double viewWidth, double dt)
    {
        if (_targetWidth is { } target)
        {
            // _lastWidth is the width this method left on the previous frame. If the caller's
            // width differs, a wheel zoom or another control moved it, and the glide stops rather
            // than fight that change.
            if (Math.Abs(viewWidth - _lastWidth) > 1e-6)
            {
                // The width changed outside the glide: the glide gives way.
                _targetWidth = null;
            }
            else
            {
                var step = 1 - Math.Exp(-dt * 7);
                // Interpolates the logarithm of the width, so each frame shrinks the ratio between
                // width and target by the same fraction and a zoom from 2400 to 30000 moves as
                // evenly at its start as near its end. With dt = 1/60 the step is about 0.11.
                viewWidth = Math.Exp(Math.Log(viewWidth) + (Math.Log(target) - Math.Log(viewWidth)) * step);
                // Snaps once the ratio is within about 0.4%. From 2400 to 30000 the log gap of ln
                // 12.5 ≈ 2.53 must fall below 0.004; at 7·dt ≈ 0.117 per frame that takes about 55
                // frames, close to 0.9 s at 60 frames a second.
                if (Math.Abs(Math.Log(viewWidth / target)) < 0.004)
                {
                    viewWidth = target;
                    _targetWidth = null;
                }
            }
        }

        // Written even when no glide runs, so the next frame's outside-change test compares
        // against this frame's width.
        _lastWidth = _viewWidth = viewWidth;
    }

    /// <summary>
    /// Paints the map for one frame and returns what the caller should do: None, Galaxy from the
    /// header button, or Dock from the card. It uses the centre and Blend set by this frame's
    /// Camera call, and takes bodies, ship state and the connection from the frame data f.
    /// </summary>
    public SectorMapRequest Draw(UiContext ui, UiFont title, UiFont body, UiFont small, in SectorMapFrame f)
    {
        // Nothing is drawn and nothing can be clicked while the map is effectively sunk.
        if (Blend <= 0.001)
        {
            return SectorMapRequest.None;
        }

        // Preview mode only: picks the first planet once so the card has something to show, then
        // clears the flag so a later deselection is respected.
        if (_preview && _selected is null)
        {
            _preview = false;
            foreach (var candidate in f.Bodies)
            {
                if (candidate.Kind == BodyKind.Planet)
                {
                    _selected = candidate;
                    break;
                }
            }
        }

        var d = ui.Draw;
        var s = ui.Scale;
        var a = (float)Blend;
        // Pixels per world unit at the current width: 1920 pixels across 30000 units gives 0.064.
        // Every world size drawn below is multiplied by this.
        var ppm = ui.Width / _viewWidth;
        var w = ui.Width;
        var h = ui.Height;
        // Seconds from the system tick counter, wrapping every 1000 s; it drives the crawling
        // dashes, the mission pulse and the selection spin.
        var time = (float)(Environment.TickCount64 % 1000000L / 1000.0);
        var request = SectorMapRequest.None;

        // The Projector wins when it is set and returns a point; otherwise the map's own
        // projection puts _centre at the screen's middle and flips Y so a larger world Y draws
        // higher on screen.
        Vector2 ToScreen(Vec2 p) =>
            Projector?.Invoke(p) ?? new Vector2(
                (float)((p.X - _centre.X) * ppm + w / 2.0),
                (float)((_centre.Y - p.Y) * ppm + h / 2.0));

        // Every element fades with Blend, and extra scales that further: an extra of 0.55 at Blend
        // 0.8 gives an opacity of 0.44.
        uint Fade(uint colour, float extra = 1f) => DrawList.WithAlpha(colour, a * extra);

        // Small legend icons drawn beside each filter checkbox in the header.
        void RoutesIcon(DrawList list, Vector2 c) =>
            list.DashedLine(c - new Vector2(9, 0) * s, c + new Vector2(9, 0) * s, 1.6f * s, 3 * s, 3 * s, Fade(RouteColour), 0);

        void ResourcesIcon(DrawList list, Vector2 c) =>
            Icons.Diamond(list, c, 6 * s, Fade(ResourceColour), false);

        void ShipsIcon(DrawList list, Vector2 c) =>
            Icons.Ship(list, c, 7 * s, -MathF.PI / 2, Fade(OwnColour));

        // Darkens the flight view underneath, reaching an alpha of 70 out of 255 at full blend.
        d.Rect(new UiRect(0, 0, w, h), Theme.Rgba(2, 5, 12, (byte)(70 * a)));

        var starAt = ToScreen(_content.StarPosition);
        var starRadius = 0f;
        foreach ((var position, var size) in _content.Stars)
        {
            var p = ToScreen(position);
            var r = (float)(size * ppm);
            if (position == _content.StarPosition)
            {
                starRadius = r;
            }

            if (r >= 4 * s)
            {
                d.Ring(p, r, 1.2f * s, Fade(Theme.Rgba(255, 200, 140), 0.55f));
            }
            else
            {
                d.Circle(p, 3 * s, Fade(Theme.Rgba(255, 246, 228)));
            }
        }

        var online = f.Online;
        // Null when offline or when the galaxy has no such system; orbit lines then use the
        // fallback rings, and hazards, launch sites and strange-place marks are skipped.
        var system = online?.Galaxy.Find(online.SystemId);

        if (OrbitLines)
        {
            // For each body, a moving system with an orbit record draws the true shape; bodies not
            // found in the system, fixed orbits and systems that do not move fall through to a
            // plain ring around the star, or around the nearest planet for a moon.
            foreach (var mapBody in f.Bodies)
            {
                if (system?.Orbits is { Moves: true })
                {
                    var index = IndexOf(system, mapBody.Id);
                    if (index >= 0)
                    {
                        var orbit = system.Orbits.Orbits[index];
                        // Attached bodies draw no ring at all. Fixed orbits skip the shaped branch
                        // and reach the fallback ring below.
                        if (orbit.Mode == OrbitMode.Attached)
                        {
                            continue;
                        }

                        if (orbit.Mode != OrbitMode.Fixed)
                        {
                            // A parent id of 0 means the orbit is around the star; otherwise the
                            // parent's current map position is the centre.
                            var origin = orbit.Parent != 0
                                ? f.Bodies.FirstOrDefault(x => x.Id == orbit.Parent).Position
                                : _content.StarPosition;
                            if (orbit.Eccentricity <= 0)
                            {
                                // A circular orbit is one dashed ring, skipped when under 4 pixels
                                // in radius.
                                var circle = (float)(orbit.Offset.Length * ppm);
                                if (circle > 4)
                                {
                                    d.DashedRing(ToScreen(origin), circle, 1.2f * s, 5 * s, 6 * s, Fade(OrbitColour), 0);
                                }

                                continue;
                            }

                            // The shape is sampled at the last snapshot's orbit tick, or at tick 0
                            // when offline.
                            var tick = online?.OrbitTickAt(online.LastSnapshotTick) ?? 0L;
                            var previous = ToScreen(origin + orbit.Shape(tick, 0));
                            // Traces the ellipse in 64 steps of the 32-bit angle, 2^32 / 64 =
                            // 67108864 units apiece; only even steps draw a segment, giving 32
                            // dashes. At i = 64 the value 2^32 becomes 0 when cast to uint, so the
                            // last point meets the first.
                            for (var i = 1; i <= 64; i++)
                            {
                                var next = ToScreen(origin + orbit.Shape(tick, (uint)(i * 4294967296L / 64)));
                                if (i % 2 == 0)
                                {
                                    d.Line(previous, next, 1.2f * s, Fade(OrbitColour));
                                }

                                previous = next;
                            }

                            continue;
                        }
                    }
                }

                // Fallback ring: its radius is the body's current distance from the centre, so the
                // ring passes through the body.
                var centre = _content.StarPosition;
                if (mapBody.Kind == BodyKind.Moon && NearestPlanet(f.Bodies, mapBody) is { } planet)
                {
                    centre = planet.Position;
                }

                var ring = (float)((mapBody.Position - centre).Length * ppm);
                if (ring > 4)
                {
                    d.DashedRing(ToScreen(centre), ring, 1.2f * s, 5 * s, 6 * s, Fade(OrbitColour), 0);
                }
            }
        }

        var beltIndex = 0;
        // Belt tonnage is shown only when the sensor picture reads belt totals, and then beside
        // each belt's first deposit.
        var readsTotals = online is not null && SensorPicture.ReadsBeltTotals(online.Skills);
        foreach (var field in _content.ResourceFields)
        {
            // beltIndex advances for every field before the filter check, so StockOf(n) keeps
            // matching the nth field even while resources are hidden.
            var stock = online?.StockOf(beltIndex++);
            // Belt rocks draw whatever the Resources filter says; only the deposit markers and
            // callouts obey it.
            DrawBelt(d, field, ToScreen, ppm, a);
            if (!_showResources)
            {
                continue;
            }

            // A stock counts as graded when it reports a tier of 0 or more and at least one ore
            // family; otherwise each deposit gets a plain caution diamond.
            var graded = stock is not null && stock.TopTier >= 0 && stock.Families != 0;
            var first = true;
            foreach (var deposit in field.Deposits)
            {
                if (!graded)
                {
                    Icons.Diamond(d, ToScreen(deposit), 6 * s, Fade(ResourceColour), false);
                    continue;
                }

                // Families is a bit set over six families, so bits 0 and 2 set give [0, 2]. The
                // diamond takes the first family's colour, grows by one scaled pixel per tier and
                // is filled from tier 1 upward.
                var families = Enumerable.Range(0, 6).Where(k => (stock!.Families & 1 << k) != 0).ToList();
                Icons.Diamond(d, ToScreen(deposit), (6 + stock!.TopTier) * s,
                    Fade(SensorMarks.FamilyColour((OreFamily)families[0])), stock.TopTier >= 1);
                // Only a field's first deposit carries the row of family dots, 5 scaled pixels
                // apart, so the list appears once per belt.
                if (first)
                {
                    first = false;
                    for (var i = 0; i < families.Count; i++)
                    {
                        d.Circle(ToScreen(deposit) + new Vector2((10 + 5 * i) * s, 0), 2 * s,
                            Fade(SensorMarks.FamilyColour((OreFamily)families[i])));
                    }
                }
            }

            if (readsTotals && stock is not null && stock.StartTonnes > 0 && field.Deposits.Count > 0)
            {
                Callout(d, small, ToScreen(field.Deposits[0]) + new Vector2(10, 8) * s,
                    Loc.F("{0:N0} t left", stock.Tonnes), a, s);
            }
        }

        if (_showResources)
        {
            foreach (var salvage in _content.Salvage)
            {
                var at = ToScreen(salvage.Position);
                Icons.Salvage(d, at, 8 * s, Fade(NeutralColour));
                Callout(d, small, at + new Vector2(10, -6) * s, salvage.Label, a, s);
            }
        }

        if (online is not null)
        {
            foreach (var site in online.HistoryIn(online.SystemId))
            {
                // Each history site's position goes through CarriedWithBody with the site's system
                // and body ids before it is projected.
                var at = ToScreen(online.CarriedWithBody(site.SystemId, site.BodyId, new Vec2(site.X, site.Y)));
                if (site.Kind is HistorySiteKindCode.Ruins or HistorySiteKindCode.CivWorld)
                {
                    d.Ring(at, 7 * s, 1.6f * s, Fade(HistoryColour));
                }
                else if (site.Kind == HistorySiteKindCode.Beacon)
                {
                    d.Ring(at, 6 * s, 1.4f * s, Fade(HistoryColour));
                    d.Ring(at, 2 * s, 2 * s, Fade(HistoryColour));
                }
                else
                {
                    Icons.Diamond(d, at, 7 * s, Fade(HistoryColour), site.FirstFinder);
                }

                // A civilised world adds its stage to the label.
                var civ = site.Kind == HistorySiteKindCode.CivWorld ? online.CivWorldOn(site.BodyId) : null;
                Callout(d, small, at + new Vector2(10, -6) * s,
                    civ is null ? site.Label : site.Label + ": " + civ.StageName, a, s);
            }
        }

        // When this system is in the highlight set, every mission marker gets a ring pulsing
        // between 10 and 18 scaled pixels.
        var highlight = online is not null && MissionMarks.Highlight.Contains(online.SystemId);
        foreach (var mission in Missions)
        {
            var at = ToScreen(mission.Position);
            var radius = MathF.Max((float)(mission.Radius * ppm), 0);
            // Markers tied to a body sit up and to the left of the body's edge, away from the body
            // label that goes up and to the right; free markers sit on their point and carry their
            // own name.
            var anchor = mission.Body != 0
                ? at + new Vector2(-radius * 0.72f - 12 * s, -radius * 0.72f - 12 * s)
                : at;
            if (highlight)
            {
                d.Ring(anchor, (14 + 4 * MathF.Sin(time * 5)) * s, 1.8f * s, Fade(MissionMarks.Colour(mission.Category)));
            }

            MissionMarks.Draw(d, anchor, 6 * s, mission.Category, mission.Urgent, time, s, false);
            MissionMarks.Pointer(d, anchor, 6 * s, s);
            if (mission.Body == 0)
            {
                Callout(d, small, anchor + new Vector2(10, 6) * s, mission.Name, a, s);
            }
        }

        if (_showRoutes)
        {
            foreach (var route in _content.Routes)
            {
                // Each route points out from the star through its gate; a gate on the star itself
                // falls back to pointing along +X. The tail starts a fifth of the edge radius
                // inward, and the dashed line stops 16 scaled pixels short of the gate for the
                // arrowhead.
                var outward = route.Position - _content.StarPosition;
                var length = outward.Length;
                var direction = length > 0 ? outward * (1 / length) : new Vec2(1, 0);
                var gate = ToScreen(route.Position);
                var tail = ToScreen(route.Position - direction * (_content.EdgeRadius * 0.2));
                var heading = Vector2.Normalize(gate - tail);
                var angle = MathF.Atan2(heading.Y, heading.X);
                var tip = gate - heading * 16 * s;
                d.DashedLine(tail, tip, 1.6f * s, 6 * s, 6 * s, Fade(RouteColour, 0.85f), -time * 14 * s);
                Icons.Arrowhead(d, tip, 9 * s, angle, Fade(RouteColour));
                Icons.JumpRoute(d, gate, 9 * s, angle, Fade(Theme.Rgba(170, 230, 255)));
                var nameWidth = small.Measure(route.Name);
                // A route heading left puts its name to the right of the gate; any other heading
                // centres the name above the gate.
                var label = heading.X < 0
                    ? new Vector2(gate.X + 18 * s, gate.Y - small.LineHeight / 2)
                    : new Vector2(gate.X - nameWidth / 2, gate.Y - 18 * s - small.LineHeight);
                d.Text(small, label.X, label.Y, route.Name, Fade(LabelColour));
            }
        }

        if (_showRoutes && online?.Fleet is { } fleet)
        {
            // Route orders of ships that are not lost, with duplicates removed by target and
            // joined stop lists, so ships sharing one route draw it once.
            var orders = fleet.Ships
                .Where(x => x.Status != FleetStatusCode.Lost &&
                            x.Order is { Job: FleetJobCode.Route, RouteSystems.Length: > 0 })
                .Select(x => x.Order!)
                .DistinctBy(o => (o.TargetSystem, o.TargetBody,
                    string.Join(',', o.RouteSystems), string.Join(',', o.RouteBodies)));
            foreach (var order in orders)
            {
                // The stops form a loop: the target, then each route stop, and the modulo pairs
                // the last stop back with the first. Only legs with both ends in this system and
                // both bodies present in the frame are drawn.
                var stops = new List<(uint System, uint Body)> { (order.TargetSystem, order.TargetBody) };
                stops.AddRange(order.RouteSystems.Zip(order.RouteBodies));
                for (var i = 0; i < stops.Count; i++)
                {
                    var leg = stops[i];
                    var next = stops[(i + 1) % stops.Count];
                    if (leg.System != online.SystemId || next.System != online.SystemId)
                    {
                        continue;
                    }

                    var startAt = f.Bodies.Where(x => x.Id == leg.Body).Select(x => (Vec2?)x.Position).FirstOrDefault();
                    var finishAt = f.Bodies.Where(x => x.Id == next.Body).Select(x => (Vec2?)x.Position).FirstOrDefault();
                    if (startAt.HasValue && finishAt.HasValue)
                    {
                        d.DashedLine(ToScreen(startAt.Value), ToScreen(finishAt.Value), 1.4f * s, 8 * s, 6 * s,
                            Fade(Theme.Good, 0.6f), -time * 10 * s);
                    }
                }
            }
        }

        // Authored groups plus clusters found among live contacts; the list is a copy, so adding
        // to it leaves the content's groups unchanged.
        var groups = new List<MapGroup>(_content.Groups);
        if (online is not null)
        {
            groups.AddRange(AutoGroups(online));
        }

        if (_showShips)
        {
            foreach (var group in groups)
            {
                var at = ToScreen(group.Centre);
                // A group ring is at least 18 scaled pixels in radius, so a tight cluster still
                // shows.
                var radius = MathF.Max((float)(group.Radius * ppm), 18 * s);
                var colour = StanceColour(group.Stance);
                d.Circle(at, radius, Fade(colour, 0.06f));
                d.DashedRing(at, radius, 1.3f * s, 4 * s, 5 * s, Fade(colour, 0.55f), 0);
                // A destination adds a crawling line from the ring's edge to an arrowhead at the
                // target.
                if (group.Destination is { } destination)
                {
                    var target = ToScreen(destination);
                    var direction = Vector2.Normalize(target - at);
                    var edge = at + direction * radius;
                    d.DashedLine(edge, target - direction * 6 * s, 1.6f * s, 6 * s, 6 * s, Fade(colour, 0.9f), -time * 14 * s);
                    Icons.Arrowhead(d, target, 9 * s, MathF.Atan2(direction.Y, direction.X), Fade(colour));
                }

                Callout(d, small, at + new Vector2(radius * 0.25f, -radius * 0.55f), group.Label, a, s);
            }
        }

        if (_showShips)
        {
            foreach (var extra in _content.ExtraShips)
            {
                DrawShip(d, ToScreen(extra.Position), extra.Forward, extra.Stance, a, s);
            }

            if (online is not null)
            {
                var sensed = TargetLocks.Sensed(online);
                var layers = SensorView.Layers(online);
                var range = Sensors.DetectionRange(online.OwnFit);
                foreach (var remote in online.Remotes)
                {
                    // Contacts with flag bit 4 set are left off the map, by the same test
                    // AutoGroups uses.
                    if (((int)remote.Combat.Flags & 4) != 0)
                    {
                        continue;
                    }

                    // The marks combine sensor layers, sensed locks and detection range for this
                    // contact; the current target gets an extra warning ring.
                    var marks = SensorView.Marks(online, remote, layers, sensed, range);
                    var at = ToScreen(remote.Present.Position);
                    SensorMarks.Contact(d, at, remote.Present.Forward, 7 * s, marks, s, time, a);
                    if (online.Target == remote.Id)
                    {
                        d.Ring(at, 12 * s, 1.2f * s, Fade(Theme.Warning, 0.8f));
                    }
                }
            }
        }

        var shipAt = ToScreen(f.ShipPosition);
        // A heading of 0 faces +Y, and the vector turns with the heading.
        var shipForward = new Vec2(-Math.Sin(f.HeadingRadians), Math.Cos(f.HeadingRadians));
        // A lead line to the position reached by velocity × 20, drawn only above a speed of 5 and
        // when it spans more than 20 scaled pixels.
        if (f.Velocity.Length > 5)
        {
            var ahead = ToScreen(f.ShipPosition + f.Velocity * 20);
            if (Vector2.Distance(shipAt, ahead) > 20 * s)
            {
                d.DashedLine(shipAt, ahead, 1.4f * s, 4 * s, 5 * s, Fade(OwnColour, 0.7f), -time * 10 * s);
            }
        }

        d.Ring(shipAt, 13 * s, 1.2f * s, Fade(OwnColour, 0.55f));
        DrawShip(d, shipAt, shipForward, MapStance.Own, a, s, 1.25f);

        // Everything above is display only and draws as soon as the map starts rising; the
        // clickable layer below appears only past Blend 0.5.
        if (!Covering)
        {
            return SectorMapRequest.None;
        }

        // The clickable layer fades over the top half of the blend: Blend 0.75 gives 0.5 and Blend
        // 1 gives 1.
        a = (float)Math.Clamp((Blend - 0.5) * 2, 0, 1);
        var hovering = false;

        foreach (var mapBody in f.Bodies)
        {
            var centre = ToScreen(mapBody.Position);
            var radius = (float)(mapBody.Radius * ppm);
            // A body projector overrides both centre and radius, keeping the marker, ring and
            // hotspot on the body as it is drawn elsewhere.
            if (BodyProjector?.Invoke(mapBody) is { } projected)
            {
                centre = projected.Centre;
                radius = projected.R;
            }

            // The hit box is the marker's square, at least 6 scaled pixels in radius, padded by 4:
            // a 2-pixel body at scale 1 gets a 20 × 20 box.
            radius = MathF.Max(radius, 6 * s);
            var inset = 4 * s;
            var hit = new UiRect(centre.X - radius - inset, centre.Y - radius - inset,
                2 * (radius + inset), 2 * (radius + inset));
            var selected = _selected is Body chosen && chosen.Id == mapBody.Id;
            // Hovering any marker sets hovering, which stops the click test at the end of Draw
            // from clearing the selection.
            if (ui.Hovered(hit) && !ui.MouseOverUi)
            {
                hovering = true;
                if (!selected)
                {
                    d.Ring(centre, radius + 5 * s, 1.2f * s, Fade(OwnColour, 0.5f));
                }
            }

            if (selected)
            {
                SelectionRing(d, centre, radius + 7 * s, a, s, time);
            }

            // A held body shows its reach ring when this system's territory view has a holding on
            // it and ReachRing gives a radius.
            if (online is not null &&
                online.TerritoryViews.TryGetValue(online.SystemId, out var territory) &&
                territory.Holdings.FirstOrDefault(holding => holding.BodyId == mapBody.Id) is { } held &&
                online.ReachRing(held) is { } reach)
            {
                d.Ring(centre, (float)(reach * ppm), 1.4f * s, Fade(Theme.Hostile, 0.45f));
            }

            Callout(d, small, centre + new Vector2(radius * 0.72f, -radius * 0.72f), Hud.BodyShown(mapBody.Name), a, s);
            if (ui.Named(mapBody.Name).Hotspot("map-body-" + mapBody.Id, hit))
            {
                _selected = mapBody;
            }
        }

        if (online is not null)
        {
            foreach (var fort in online.FortsHere)
            {
                var at = ToScreen(new Vec2(fort.X, fort.Y));
                var troubled = fort.Dark || fort.State != FortStateCode.Standing || fort.Layers.Any(l => l < 0.999);
                var side = fort.YourSide ? OwnColour : Theme.Hostile;
                d.Ring(at, 5 * s, 1.6f * s, Fade(side, 0.9f));
                d.Circle(at, 2 * s, Fade(troubled ? Theme.Warning : side, 0.9f));
                Callout(d, small, at + new Vector2(-30 * s, 10 * s), FortCard.Status(fort), a, s);
            }
        }

        // The star's hit box has a half-size of at least 16 scaled pixels, growing with a star
        // drawn larger than that.
        var starSize = MathF.Max(16 * s, starRadius);
        var starRect = new UiRect(starAt.X - starSize, starAt.Y - starSize, 2 * starSize, 2 * starSize);
        if (ui.Hovered(starRect) && !ui.MouseOverUi)
        {
            hovering = true;
        }

        // The star is selected by storing the content object itself; DrawCard treats any selection
        // that is neither a body nor a usable site as the star.
        if (ReferenceEquals(_selected, _content))
        {
            SelectionRing(d, starAt, MathF.Max(18 * s, starRadius + 7 * s), a, s, time);
        }

        if (ui.Named(Loc.T("Star")).Hotspot("map-star", starRect))
        {
            _selected = _content;
        }

        if (online is not null && system is not null)
        {
            DrawZones(d, small, online, system, ToScreen, ppm, a, s);
        }

        if (system is not null)
        {
            // A strange system gets a short label 26 scaled pixels below the star, dropped a
            // further 18, and a starless one gets a dashed ring where the star would be.
            var strange = StrangeKinds.Of(system);
            if (strange != StrangeKind.None)
            {
                if (system.Star == StarClass.Starless)
                {
                    d.DashedRing(starAt, 14 * s, 1.2f * s, 4 * s, 5 * s, Fade(Theme.Rgba(150, 160, 190), 0.7f), 0);
                }

                Callout(d, small, starAt + new Vector2(0, 26 * s), Loc.T(StrangePlaces.Short(strange)), a, s, 18 * s);
            }
        }

        PhenomenonSite? throat = null;
        // A wormhole mouth found for this system joins the launch sites as its own entry.
        if (online is not null && ThroatCard.MouthIn(online, online.SystemId) is { } wormholeMouth)
        {
            throat = new PhenomenonSite("wormhole", wormholeMouth);
        }

        if (online is not null && system is not null)
        {
            IEnumerable<PhenomenonSite> sites = throat is not null ? system.Sites.Append(throat) : system.Sites;
            foreach (var site in LaunchSites(online, system, f.ShipPosition, sites))
            {
                var at = ToScreen(site.IsBlackHole ? GravityWell.CentreOf(site, system, online.OrbitNow) : site.Position);
                var hit = new UiRect(at.X - 12 * s, at.Y - 12 * s, 24 * s, 24 * s);
                // A visiting stranger is rebuilt on every call at its current position, so it is
                // matched by phenomenon name; storing the fresh site keeps the card's position
                // current.
                var chosen = _selected is PhenomenonSite picked &&
                             (picked == site || picked.Phenomenon == site.Phenomenon && site.Phenomenon == "interstellar_visitor");
                if (chosen)
                {
                    _selected = site;
                }

                d.Ring(at, 7 * s, 1.6f * s, Fade(MapPalette.Signal));
                d.Circle(at, 2.5f * s, Fade(MapPalette.Signal));
                if (ui.Hovered(hit) && !ui.MouseOverUi)
                {
                    hovering = true;
                }

                if (chosen)
                {
                    SelectionRing(d, at, 12 * s, a, s, time);
                }

                Callout(d, small, at + new Vector2(8 * s, -8 * s), online.PhenomenonLabel(system, site.Phenomenon), a, s);
                if (ui.Named(Loc.T("Phenomenon site")).Hotspot("map-site-" + site.Phenomenon, hit))
                {
                    _selected = site;
                }
            }
        }

        if (online is not null)
        {
            foreach (var hidden in online.HiddenIn(online.SystemId))
            {
                // Only kinds from Wreck to Vault are marked here; camps get their own crossed
                // marker in the next loop.
                if (hidden.Kind is < HiddenKindCode.Wreck or > HiddenKindCode.Vault)
                {
                    continue;
                }

                var at = ToScreen(online.HiddenPositionNow(hidden));
                var colour = hidden.Opened ? Fade(Theme.TextDim) : Fade(Theme.Accent);
                d.Ring(at, 6 * s, 1.4f * s, colour);
                d.Circle(at, 2 * s, colour);
                Callout(d, small, at + new Vector2(8 * s, -8 * s), YouCharts.KindName(hidden.Kind, Loc.T), a, s);
            }
        }

        if (online is not null)
        {
            foreach (var camp in online.HiddenIn(online.SystemId))
            {
                if (camp.Kind != HiddenKindCode.Camp)
                {
                    continue;
                }

                var at = ToScreen(online.HiddenPositionNow(camp));
                // A cleared camp greys out and its label says it is empty.
                var empty = camp.Camp == CampStateCode.Cleared;
                var colour = empty ? Fade(Theme.TextDim) : Fade(Theme.Warning);
                var arm = 6 * s;
                d.Line(at + new Vector2(-arm, -arm), at + new Vector2(arm, arm), 1.6f * s, colour);
                d.Line(at + new Vector2(-arm, arm), at + new Vector2(arm, -arm), 1.6f * s, colour);
                d.Ring(at, arm + 2 * s, 1.2f * s, colour);
                Callout(d, small, at + new Vector2(10 * s, -10 * s),
                    empty ? Loc.T("Rogue camp (empty)") : Loc.T("Rogue camp"), a, s);
            }
        }

        if (online is not null)
        {
            foreach (var pad in online.Pads)
            {
                // Pads without a host body are skipped. The colour shows whether the shelter at
                // this pad is held by you.
                if (online.PadBody(pad.Id) is not { } host)
                {
                    continue;
                }

                var at = ToScreen(host.Position);
                var colour = online.HiddenSites.TryGetValue(Shelters.SiteIdOf(pad.Id), out var shelter) && shelter.YouHold
                    ? Fade(OwnColour)
                    : Fade(Theme.Accent);
                var offset = pad.Offset.Length;
                if (offset > 1e-6)
                {
                    // The offset is scaled to 2500 world units before projecting, so the tick
                    // shows the pad's direction from the body at any zoom; its length is capped at
                    // 14 scaled pixels.
                    var toward = ToScreen(host.Position + pad.Offset * (2500 / offset)) - at;
                    if (toward.Length() > 0.001f)
                    {
                        d.Line(at, at + Vector2.Normalize(toward) * MathF.Min(toward.Length(), 14 * s), 1.2f * s, Fade(Theme.TextDim));
                    }
                }

                d.Rect(new UiRect(at.X - 3 * s, at.Y - 3 * s, 6 * s, 6 * s), colour);
                d.Ring(at, 6 * s, 1.2f * s, colour);
                Callout(d, small, at + new Vector2(10 * s, 6 * s), pad.Name, a, s);
            }
        }

        var margin = 16 * s;
        var caption = Loc.T("SECTOR OVERVIEW");
        var header = new UiRect(margin, margin, title.Measure(caption) + 28 * s, title.LineHeight + 16 * s);
        Frame(ui, header, a);
        d.Text(title, header.X + 14 * s, header.Y + 8 * s, caption, Fade(Theme.Text));

        // The zoom buttons are as tall as the header less 8 scaled pixels and start 20 right of
        // it, with the percentage centred in a 64-pixel gap between them.
        var buttonSize = header.H - 8 * s;
        var buttonY = header.Y + 4 * s;
        var buttonX = header.Right + 20 * s;
        if (ui.Named(Loc.T("Zoom out")).Button("map-zoom-out", new UiRect(buttonX, buttonY, buttonSize, buttonSize), "-", title))
        {
            Zoom(ZoomStep);
        }

        // Percent of the overview width: with an overview of 30000, 60000 reads 50% and 7500 reads
        // 400%.
        var zoomLabel = $"{Math.Round(Overview / _viewWidth * 100):0}%";
        var zoomWidth = 64 * s;
        d.Text(body, buttonX + buttonSize + (zoomWidth - body.Measure(zoomLabel)) / 2,
            buttonY + (buttonSize - body.LineHeight) / 2, zoomLabel, Fade(Theme.Text));
        if (ui.Named(Loc.T("Zoom in")).Button("map-zoom-in",
                new UiRect(buttonX + buttonSize + zoomWidth, buttonY, buttonSize, buttonSize), "+", title))
        {
            Zoom(1 / ZoomStep);
        }

        var galaxyLabel = Loc.F("Galaxy ({0})", KeyBindings.Key(GameAction.GalaxyMap));
        var galaxyX = buttonX + buttonSize + zoomWidth + buttonSize + 12 * s;
        var galaxyWidth = body.Measure(galaxyLabel) + 24 * s;
        var galaxyPressed = ui.Button("map-galaxy", new UiRect(galaxyX, buttonY, galaxyWidth, buttonSize), galaxyLabel, body);
        // Survey is offered only in flight; its last result shows under the button while it
        // belongs to this system.
        if (online is { Flying: true })
        {
            var surveyX = galaxyX + galaxyWidth + 8 * s;
            var survey = Loc.T("Survey");
            if (ui.Button("map-survey", new UiRect(surveyX, buttonY, body.Measure(survey) + 24 * s, buttonSize), survey, body))
            {
                online.SurveyHistory();
            }

            if (online.LastSurvey is { } notes && notes.SystemId == online.SystemId)
            {
                d.Text(small, surveyX, buttonY + buttonSize + 6 * s,
                    notes.Found > 0
                        ? notes.Found == 1
                            ? Loc.F("Survey: {0} new site", notes.Found)
                            : Loc.F("Survey: {0} new sites", notes.Found)
                        : Loc.T("Survey: nothing new"),
                    Fade(HistoryColour));
            }
        }

        // Counts the own ship, every remote and every authored extra, including remotes filtered
        // from the map.
        var shipCount = 1 + (online?.Remotes.Count ?? 0) + _content.ExtraShips.Count;
        var countLine = shipCount == 1
            ? Loc.F("{0}   ·   {1} SHIP", f.SectorName.ToUpperInvariant(), shipCount)
            : Loc.F("{0}   ·   {1} SHIPS", f.SectorName.ToUpperInvariant(), shipCount);
        var countWidth = body.Measure(countLine);
        d.Text(body, (w - countWidth) / 2, margin + 4 * s, countLine, Fade(Theme.Text, 0.9f));
        var ruleY = margin + 8 * s + body.LineHeight;
        d.Rect(new UiRect(w / 2 - 180 * s, ruleY, 360 * s, MathF.Max(1, s)), Fade(Theme.PanelEdge, 0.8f));
        var lineY = ruleY + 4 * s;
        if (online is not null && SensorLines.Picture(online) is { } pictureLine)
        {
            d.Text(small, (w - small.Measure(pictureLine)) / 2, lineY, pictureLine, Fade(Theme.TextDim));
            lineY += small.LineHeight;
        }

        if (online is not null && SensorLines.Bodies(online, f.Bodies) is { } bodiesLine)
        {
            d.Text(small, (w - small.Measure(bodiesLine)) / 2, lineY, bodiesLine, Fade(Theme.TextDim));
        }

        // Filters are laid out right to left; each call returns the right edge for the next one,
        // 40 scaled pixels left of its own checkbox.
        var filterX = w - margin;
        filterX = Filter(ui, small, filterX, margin, header.H, "map-f-routes", "Routes", ref _showRoutes, RoutesIcon);
        filterX = Filter(ui, small, filterX, margin, header.H, "map-f-resources", "Resources", ref _showResources, ResourcesIcon);
        Filter(ui, small, filterX, margin, header.H, "map-f-ships", "Ships", ref _showShips, ShipsIcon);

        // The card's request is kept so the header's galaxy button can still override it.
        if (_selected is not null)
        {
            request = DrawCard(ui, title, body, small, in f, a);
        }

        var help = Loc.F(
            "{0} or Esc  back to your ship   ·   {1}  galaxy map   ·   wheel  zoom   ·   click a planet or the star for details",
            KeyBindings.FirstKey(GameAction.SectorMap), KeyBindings.FirstKey(GameAction.GalaxyMap));
        d.Text(small, (w - small.Measure(help)) / 2, h - small.LineHeight - 14 * s, help, Fade(Theme.TextDim));

        // A click on empty map, not over a marker or any other UI, clears the selection.
        if (ui.MousePressed && !hovering && !ui.MouseOverUi)
        {
            _selected = null;
        }

        // The galaxy button wins over any card request made in the same frame.
        return galaxyPressed ? SectorMapRequest.Galaxy : request;
    }

    /// <summary>The system's sites, then a visiting stranger, then a repeating signal
    /// once it is known or the ship is close.</summary>
    private static IEnumerable<PhenomenonSite> LaunchSites(GameClient online, StarSystem here, Vec2 ship,
        IEnumerable<PhenomenonSite> sites)
    {
        foreach (var site in sites)
        {
            yield return site;
        }

        if (online.StrangerHere is { } stranger)
        {
            yield return new PhenomenonSite("interstellar_visitor", stranger.PositionAt(online.OrbitNow));
        }

        // The repeating signal stays hidden until it is studied to depth 1 or the ship comes
        // within 2500 units of it.
        var signal = Signals.Of(here);
        if (signal is not null &&
            ((int)online.PhenomenonDepth(here.Id, "repeating_signal") >= 1 || (signal.Position - ship).Length <= 2500))
        {
            yield return new PhenomenonSite("repeating_signal", signal.Position);
        }
    }

    /// <summary>
    /// Zooms from the glide target while one runs, so quick clicks compound: from 30000, zooming
    /// out gives 42000, then 58800, then the 60000 cap. Zooming in stops at BlendEnd, so these
    /// buttons never sink the map.
    /// </summary>
    private void Zoom(double factor)
    {
        var from = _targetWidth ?? _viewWidth;
        _targetWidth = Math.Clamp(from * factor, BlendEnd, MaxWidth);
    }

    /// <summary>
    /// Places a checkbox whose right edge is at right, draws the icon 14 scaled pixels left of it,
    /// and returns the right edge for the next control.
    /// </summary>
    private float Filter(UiContext ui, UiFont font, float right, float y, float height, string id, string label,
        ref bool value, Action<DrawList, Vector2> icon)
    {
        label = Loc.T(label);
        var s = ui.Scale;
        var width = ui.CheckboxWidth(font, label);
        var x = right - width;
        ui.Checkbox(id, new UiRect(x, y, width, height), label, font, ref value);
        icon(ui.Draw, new Vector2(x - 14 * s, y + height / 2));
        return x - 40 * s;
    }

    /// <summary>
    /// Panel background and border, both faded by a; the border is at least one pixel wide.
    /// </summary>
    private static void Frame(UiContext ui, UiRect r, float a)
    {
        ui.Draw.Rect(r, DrawList.WithAlpha(Theme.Panel, a));
        ui.Draw.Border(r, MathF.Max(1, MathF.Round(ui.Scale)), DrawList.WithAlpha(Theme.Rgba(120, 160, 200, 200), a));
    }

    /// <summary>
    /// Builds the detail card for the selection as a kind, a name, a position, a portrait callback
    /// and a list of lines, sizes the panel to fit, then draws it with a row of buttons. Presses
    /// act at once through the game client, except Dock, which is returned to Draw.
    /// </summary>
    private SectorMapRequest DrawCard(UiContext ui, UiFont title, UiFont body, UiFont small, in SectorMapFrame f, float a)
    {
        var s = ui.Scale;
        var d = ui.Draw;
        var online = f.Online;
        var system = online?.Galaxy.Find(online.SystemId);
        // Detection range in metres from the fit, 12 km offline. A body is in range when the gap
        // to its surface is within it, so one of radius 2000 at 13000 m counts.
        var detection = (online?.OwnFit.DetectionKm ?? 12) * 1000;
        string kind;
        string name;
        Vec2 position;
        Action<Vector2, float> portrait;
        var lines = new List<string>();
        Body? selectedBody = null;
        (ScanKindCode Kind, uint Id)? scan = null;
        var stabilizable = false;

        if (_selected is Body picked)
        {
            selectedBody = picked;
            kind = picked.Kind switch
            {
                BodyKind.Planet => Loc.T("PLANET"),
                BodyKind.Moon => Loc.T("MOON"),
                _ => Loc.T("STATION"),
            };
            name = Hud.BodyShown(picked.Name);
            position = picked.Position;
            var colour = BodyColour(picked);
            portrait = (at, radius) => Sphere(d, at, radius, colour, a);
            // KeepOut above 0 marks protected space.
            lines.Add(picked.KeepOut > 0
                ? Loc.T("Protected space  ·  weapons offline")
                : Loc.T("Open space"));
            lines.Add(picked.Landing switch
            {
                LandingClass.Scenic => Loc.T("Scenic world: survey and sampling from orbit, no port"),
                LandingClass.NoLanding => picked.Kind != BodyKind.Station
                    ? Loc.T("No landing: orbit only (scan, sample, skim)")
                    : Loc.T("Restricted: no docking"),
                _ => Loc.T("Port: trade, ship, jobs, services"),
            });

            var classified = system?.Bodies.FirstOrDefault(x => x.Id == picked.Id);
            if (classified is not null)
            {
                lines.AddRange(ClassificationText.Lines(classified));
                if (ClassificationText.Esi(classified) is { } esi)
                {
                    lines.Add(esi);
                }
            }

            // Stations skip this block, so they carry no scan and their card shows a disabled
            // Orders button in its place.
            if (online is not null && picked.Kind != BodyKind.Station)
            {
                // The knowledge line is told whether the body is within detection range now.
                lines.Add(online.KnowledgeLine(ScanKindCode.Body, online.SystemId, picked.Id,
                    (picked.Position - f.ShipPosition).Length - picked.Radius <= detection));
                lines.AddRange(online.BodyResourceLines(online.SystemId, picked.Id));
                lines.AddRange(online.HiddenOn(online.SystemId, picked.Id).Select(hidden => GameClient.HiddenLine(hidden)));
                lines.AddRange(online.GiantLines(online.SystemId, picked.Id));
                lines.AddRange(ScienceWorldLines(online, picked.Id));
                if (online.TerritoryViews.TryGetValue(online.SystemId, out var territory) &&
                    territory.Holdings.FirstOrDefault(holding => holding.BodyId == picked.Id) is { PlatformTiers.Length: > 0 } held)
                {
                    lines.Add(Loc.F("Defence platforms: {0}, {1:N0} dps together",
                        TerritoryPanel.PlatformTierText(held.PlatformTiers), held.PlatformDps));
                }

                if (online.FortOver(picked.Id) is { } fort)
                {
                    lines.Add(FortCard.Status(fort));
                }

                scan = (ScanKindCode.Body, picked.Id);
            }
        }
        else if (_selected is PhenomenonSite site && system is not null && online is not null)
        {
            // Reached only with a site selected, a known system and a connection; otherwise a
            // selected site falls through to the star branch below.
            kind = Loc.T("SIGNAL");
            var described = online.PhenomenonLines(system, site.Phenomenon);
            // The first phenomenon line is the name; the rest follow as body text.
            name = described[0];
            position = site.Position;
            portrait = (at, radius) =>
            {
                d.Circle(at, radius * 0.42f, DrawList.WithAlpha(Theme.Rgba(10, 6, 18), a));
                d.Ring(at, radius * 0.62f, 2 * s, DrawList.WithAlpha(MapPalette.Signal, a));
            };
            lines.AddRange(described.Skip(1));
            lines.AddRange(online.LaunchLines(system, site.Phenomenon));
            // With a galaxy plan a wormhole shows its plan lines and may offer Anchor; otherwise,
            // once studied to depth 1 and with Wormholes.In returning a throat, it shows its
            // remaining life and mass limit.
            if (site.Phenomenon == "wormhole" && online.Galaxy.Plan is not null)
            {
                lines.AddRange(ThroatCard.PlanLines(online, system.Id));
                stabilizable = ThroatCard.Stabilizable(online, system.Id);
            }
            else if (site.Phenomenon == "wormhole" &&
                     (int)online.PhenomenonDepth(system.Id, "wormhole") >= 1 &&
                     Wormholes.In(online.Galaxy, system.Id, online.Tick) is { } throat)
            {
                // Ticks are turned into seconds through the simulation rate, then split into days
                // and hours.
                var seconds = (throat.Closes - online.Tick) / SimConstants.SimulationTickHz;
                lines.Add(Loc.F("Unstable: collapses in {0} d {1} h", seconds / 86400, seconds % 86400 / 3600));
                // Below rank 3 in the wormhole skill the far side stays unnamed.
                lines.Add(online.Skills.LiveRank("flight.wormhole") < 3
                    ? Loc.F("Leads somewhere unknown; hulls over {0:0} t cannot pass", 2000.0)
                    : Loc.F("Leads to {0}; hulls over {1:0} t cannot pass",
                        online.Galaxy.Locate(throat.FarSide(system.Id).Item1)?.Item1 ?? Loc.T("an unknown system"),
                        2000.0));
            }

            var index = (uint)GameClient.PhenomenonIndex(site.Phenomenon);
            lines.Add(online.KnowledgeLine(ScanKindCode.Phenomenon, system.Id, index,
                (site.Position - f.ShipPosition).Length <= detection));
            if (online.CharterLine(ScanKindCode.Phenomenon, system.Id, index) is { } charter)
            {
                lines.Add(charter);
            }

            scan = (ScanKindCode.Phenomenon, index);
        }
        else
        {
            kind = Loc.T("STAR");
            // This branch also covers the content object when it is selected as the star.
            name = _content.StarName;
            position = _content.StarPosition;
            portrait = (at, radius) =>
            {
                d.RadialGradient(at, radius * 1.1f, Theme.Rgba(255, 200, 130, (byte)(160 * a)), Theme.Rgba(255, 170, 90, 0));
                d.Circle(at, radius * 0.55f, DrawList.WithAlpha(Theme.Rgba(255, 240, 214), a));
            };
            lines.Add(Loc.T("Sector centre"));
            if (system is not null)
            {
                lines.Add(ClassificationText.Star(system.Star, system.Spectral));
                foreach (var line in StrangePlaces.Long(StrangeKinds.Of(system)))
                {
                    lines.Add(Loc.T(line));
                }
            }

            lines.Add(Loc.T("No port"));
            if (online is not null && system is not null)
            {
                lines.Add(online.KnowledgeLine(ScanKindCode.Star, system.Id, system.Id, true));
                if (online.CharterLine(ScanKindCode.Star, system.Id, system.Id) is { } charter)
                {
                    lines.Add(charter);
                }

                // Phenomena already placed as sites are left out here, since they have their own
                // markers and cards.
                foreach (var phenomenon in system.Phenomena.Concat(system.StarLevelIds)
                             .Where(p => system.Sites.All(x => x.Phenomenon != p)))
                {
                    lines.Add(Loc.F("Phenomenon: {0}", online.PhenomenonLabel(system, phenomenon)));
                }
            }
        }

        ScanView? offer = null;
        if (scan is { } target && online is not null)
        {
            // ScanMark, when present, replaces the offer's hint; the offer is kept for the button
            // label and the deep flag.
            offer = online.ScanOfferFor(target.Kind, online.SystemId, target.Id);
            if (online.ScanMark(target.Kind, online.SystemId, target.Id) is { } mark)
            {
                lines.Add(mark);
            }
            else if (offer.Value.Hint is { } hint)
            {
                lines.Add(hint);
            }
        }

        var distance = (position - f.ShipPosition).Length;
        // Distance switches to kilometres at 1000 units: 950 reads 950 m, 12345 reads 12.3 km.
        lines.Add(distance >= 1000
            ? Loc.F("{0:0.0} km from you", distance / 1000)
            : Loc.F("{0:0} m from you", distance));

        var width = 400 * s;
        var pad = 14 * s;
        var buttonHeight = MathF.Round(body.LineHeight + 14 * s);
        // The height fits every line, with a floor of 156 scaled pixels. At scale 1 with a
        // 24-pixel title, 18-pixel body and six lines: 28 + 24 + 10 + 108 + 10 + 32 = 212.
        var height = MathF.Max(156 * s,
            pad * 2 + title.LineHeight + 10 * s + lines.Count * body.LineHeight + 10 * s + buttonHeight);
        var rect = new UiRect(ui.Width - width - 16 * s, ui.Height - height - 44 * s, width, height);
        // The window helper takes the rect by reference, and everything below draws into the rect
        // it leaves; the using disposes the window when DrawCard returns.
        using var window = PanelChrome.Window(ui, "sector.card", ref rect, pad + title.LineHeight);

        d.Rect(rect, DrawList.WithAlpha(MapPalette.CardBack, 0.85f * a));
        ui.Panel(rect);
        var portraitRadius = 36 * s;
        portrait(new Vector2(rect.X + pad + portraitRadius, rect.Y + pad + portraitRadius + 2 * s), portraitRadius);
        var textX = rect.X + pad + portraitRadius * 2 + pad;
        var textY = rect.Y + pad;
        var kindWidth = title.Measure(kind);
        d.Text(title, textX, textY, kind, DrawList.WithAlpha(Theme.Text, a));
        d.Text(title, textX + kindWidth + 8 * s, textY, "·", DrawList.WithAlpha(Theme.TextDim, a));
        d.Text(title, textX + kindWidth + 8 * s + title.Measure("·") + 8 * s, textY, name.ToUpperInvariant(),
            DrawList.WithAlpha(Theme.Rgba(110, 220, 140), a));
        textY += title.LineHeight + 4 * s;
        d.Rect(new UiRect(textX, textY, rect.Right - pad - textX, MathF.Max(1, s)), DrawList.WithAlpha(Theme.PanelEdge, a));
        textY += 6 * s;
        foreach (var line in lines)
        {
            d.Text(body, textX, textY, line, DrawList.WithAlpha(Theme.Text, a * 0.92f));
            textY += body.LineHeight;
        }

        // Dock appears only when the selected body is the one the frame marks as dockable.
        var canDock = selectedBody is { } chosen && f.Dockable is { } dockable && dockable.Id == chosen.Id;
        var buttons = new List<(string Id, string Label, bool Enabled)> { ("focus", Loc.T("Focus"), true) };
        if (canDock)
        {
            buttons.Add(("dock", Loc.T("Dock"), true));
        }

        // The scan button is disabled while a scan runs and then shows its percentage. With no
        // scan at all a disabled Orders button fills the slot; a scan whose offer hides the button
        // adds nothing.
        if (scan is { } offered && online is not null)
        {
            if (offer!.Value.ShowButton)
            {
                var scanning = online.ScanProgress(offered.Kind, offered.Id).HasValue;
                buttons.Add(("scan",
                    scanning
                        ? Loc.F("Scanning {0:0}%", online.ScanProgress(offered.Kind, offered.Id) * 100)
                        : offer.Value.ButtonLabel,
                    !scanning));
            }
        }
        else
        {
            buttons.Add(("orders", Loc.T("Orders"), false));
        }

        // Sampling needs field sampling rank 1; the button toggles, reading Cancel while this
        // target is the active sample.
        var sample = online is null || online.Skills.LiveRank("science.field_sampling") < 1
            ? null
            : SampleTarget(online, system, f.ShipPosition);
        if (sample is { } source && online is not null)
        {
            var sampling = online.ActiveSample is { } active && active.Source == source.Source && active.ObjectId == source.Id;
            buttons.Add(("sample",
                sampling
                    ? Loc.F("Sampling {0:0}% · Cancel", ScanUi.SampleProgress(online, online.ActiveSample) * 100)
                    : Loc.T("Take sample"),
                true));
        }

        var worldSites = online is not null && selectedBody is { } world
            ? WorldSites(online, world.Id)
            : new List<(uint Id, string Label)>();
        // Next site appears only when the world has at least two sites to cycle through.
        if (worldSites.Count > 1)
        {
            buttons.Add(("site", Loc.T("Next site"), true));
        }

        var canister = online?.Science?.Canisters.FirstOrDefault();
        // The release button needs a canister, blight deployment rank 1 and a body held by a
        // faction that is not yours; while a release on this body is pending the same button
        // cancels it.
        if (canister is not null && selectedBody is { } blightBody &&
            online!.Skills.LiveRank("science.blight_deployment") >= 1 &&
            online.Holding(online.SystemId, blightBody.Id) is { OwnerKind: HolderKindCode.Faction, YouOwn: false })
        {
            var releasing = online.LastBlight is { Outcome: BlightOutcomeCode.Pending } last && last.BodyId == blightBody.Id;
            buttons.Add(("blight", releasing ? Loc.T("Releasing... · Cancel") : Loc.T("Release canister"), true));
        }

        if (stabilizable && online is not null)
        {
            buttons.Add(("anchor", ThroatCard.AnchorLabel(online, system!.Id), true));
        }

        var gap = 10 * s;
        // Buttons share the width evenly: a width of 400, padding 14, gap 10 and three buttons
        // give (400 − 28 − 20) / 3 ≈ 117.3 each.
        var buttonWidth = (rect.W - 2 * pad - gap * (buttons.Count - 1)) / buttons.Count;
        var request = SectorMapRequest.None;
        for (var i = 0; i < buttons.Count; i++)
        {
            var slot = new UiRect(MathF.Round(rect.X + pad + i * (buttonWidth + gap)), rect.Bottom - pad - buttonHeight,
                MathF.Round(buttonWidth), buttonHeight);
            if (!ui.Button("map-card-" + buttons[i].Id, slot, buttons[i].Label, body, buttons[i].Enabled))
            {
                continue;
            }

            var id = buttons[i].Id;
            if (id == "focus")
            {
                // Focus only moves the anchor's target; Camera eases the view there over the
                // following frames.
                _focus = position;
            }
            else if (id == "scan" && scan is { } scanned)
            {
                online?.Scan(scanned.Kind, scanned.Id, offer?.Deep ?? false);
            }
            else if (id == "sample" && sample is { } taking)
            {
                online?.ToggleSample(taking.Source, taking.Id);
            }
            else if (id == "site")
            {
                _worldSite++;
            }
            else if (id == "anchor")
            {
                online?.ThroatAnchor();
            }
            else if (id == "blight" && canister is not null && selectedBody is { } released)
            {
                if (online?.LastBlight is { Outcome: BlightOutcomeCode.Pending } pending && pending.BodyId == released.Id)
                {
                    online.CancelRelease();
                }
                else
                {
                    online?.ReleaseBlight(canister, released.Id);
                }
            }
            else if (id == "dock")
            {
                // Docking also glides the map back down to the width the rise started from.
                request = SectorMapRequest.Dock;
                _targetWidth = _returnWidth;
            }
        }

        // One status line sits above the buttons, first match wins: a scan outcome other than
        // Done, then the last sample of this target, then the last blight on this body in this
        // system.
        var statusY = rect.Bottom - pad - buttonHeight - small.LineHeight - 2 * s;
        if (online?.LastScan is { } lastScan && scan is { } shown &&
            lastScan.Kind == shown.Kind && lastScan.ObjectId == shown.Id && lastScan.Outcome != ScanOutcomeCode.Done)
        {
            d.Text(small, rect.X + pad, statusY, ScanText.Outcome(lastScan.Outcome), DrawList.WithAlpha(Theme.Warning, a));
        }
        else if (online?.LastSample is { } lastSample && sample is { } sampled &&
                 lastSample.Source == sampled.Source && lastSample.ObjectId == sampled.Id)
        {
            d.Text(small, rect.X + pad, statusY, ScienceTexts.Outcome(lastSample),
                DrawList.WithAlpha(lastSample.Outcome == SampleOutcomeCode.Ok ? Theme.Accent : Theme.Warning, a));
        }
        else if (online?.LastBlight is { } lastBlight && selectedBody is { } blightShown &&
                 lastBlight.BodyId == blightShown.Id && lastBlight.SystemId == online.SystemId)
        {
            d.Text(small, rect.X + pad, statusY, ScienceTexts.Blight(lastBlight),
                DrawList.WithAlpha(lastBlight.Outcome is BlightOutcomeCode.Pending or BlightOutcomeCode.Done
                    ? Theme.Accent
                    : Theme.Warning, a));
        }

        return request;
    }

    /// <summary>The sampleable sites of a science world on this body, one per variant.</summary>
    private static List<(uint Id, string Label)> WorldSites(GameClient online, uint body)
    {
        // Empty unless this system's science world sits on this body. Each site adds one entry per
        // variant that has a sample source and a catalog subject, with an id combining body, site
        // index and variant.
        var sites = new List<(uint Id, string Label)>();
        var world = ScienceWorlds.In(online.Galaxy, online.SystemId);
        if (world is null || world.Body != body)
        {
            return sites;
        }

        foreach (var site in world.Sites)
        {
            for (var variant = 0; variant < ScienceWorlds.Variants(site.Kind); variant++)
            {
                var source = ScienceWorlds.Source(site.Kind, variant);
                if (source is null)
                {
                    continue;
                }

                var subject = ScienceCatalog.Default.Subjects.FirstOrDefault(s => s.Source == source);
                if (subject is null)
                {
                    continue;
                }

                sites.Add((ScienceWorlds.ObjectId(body, site.Index, variant),
                    Loc.F("{0}: {1}", ScienceTexts.SiteKind(site.Kind), Loc.Name(subject.Name))));
            }
        }

        return sites;
    }

    private List<string> ScienceWorldLines(GameClient online, uint body)
    {
        // Asks for science data once, and only with blight rank 1 or more; _scienceAsked stops the
        // query from repeating every frame.
        if (online.Science is null && !_scienceAsked && online.Skills.LiveRank("science.blight_deployment") >= 1)
        {
            _scienceAsked = true;
            online.ScienceQuery();
        }

        var lines = new List<string>();
        var sites = WorldSites(online, body);
        if (sites.Count > 0)
        {
            // Shows the chosen site counted from 1: with 3 sites and _worldSite at 4 it reads site
            // 2/3.
            lines.Add(Loc.F("Science world  ·  site {0}/{1}: {2}",
                _worldSite % sites.Count + 1, sites.Count, sites[_worldSite % sites.Count].Label));
        }

        var holding = online.Holding(online.SystemId, body);
        if (holding is { BlightShown: true })
        {
            // Blight times are wall-clock Unix seconds, not sim ticks. A cut of 0.25 reads −25%
            // and 5400 seconds left reads 1.5 h; once the blight has ended the lockout shows
            // instead while it lasts.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (holding.BlightCut > 0 && holding.BlightEndsUnixSeconds > now)
            {
                lines.Add(Loc.F("Blight: production −{0:0}%  ·  {1:0.0} h left",
                    holding.BlightCut * 100, (holding.BlightEndsUnixSeconds - now) / 3600.0));
            }
            else if (holding.BlightLockoutUnixSeconds > now)
            {
                lines.Add(Loc.F("Blight lockout: {0:0.0} h", (holding.BlightLockoutUnixSeconds - now) / 3600.0));
            }
        }

        return lines;
    }

    /// <summary>What a sample would be taken from: the chosen world site, the selected
    /// body or phenomenon, else the field the ship is in or an unplaced phenomenon.</summary>
    private (SampleSourceCode Source, uint Id)? SampleTarget(GameClient online, StarSystem? system, Vec2 ship)
    {
        // A science world site wins when the selected body has one; otherwise the body itself is
        // the target unless it is a station.
        if (_selected is Body world)
        {
            var sites = WorldSites(online, world.Id);
            if (sites.Count > 0)
            {
                return (SampleSourceCode.Site, sites[_worldSite % sites.Count].Id);
            }
        }

        if (_selected is Body selected)
        {
            return selected.Kind != BodyKind.Station ? (SampleSourceCode.Body, selected.Id) : null;
        }

        if (_selected is PhenomenonSite site)
        {
            var index = GameClient.PhenomenonIndex(site.Phenomenon);
            // A phenomenon with no index gives no target.
            return index < 0 ? null : (SampleSourceCode.Phenomenon, (uint)index);
        }

        if (system is null)
        {
            return null;
        }

        // With the star selected, the target is the field the ship is inside when in zone 1 or
        // deeper, else the first phenomenon that is neither a site nor a field.
        var here = SpaceFields.Sample(system.Fields, ship, online.Tick, null);
        var phenomenon = (int)here.Zone >= 1 && here.Field is { } field
            ? field.Phenomenon
            : system.Phenomena.FirstOrDefault(p =>
                system.Sites.All(x => x.Phenomenon != p) && system.Fields.All(x => x.Phenomenon != p));
        if (string.IsNullOrEmpty(phenomenon))
        {
            return null;
        }

        var fieldIndex = GameClient.PhenomenonIndex(phenomenon);
        return fieldIndex >= 0 ? (SampleSourceCode.Phenomenon, (uint)fieldIndex) : null;
    }

    /// <summary>
    /// _preview makes the first Draw pick a planet; _scienceAsked limits ScienceQuery to one
    /// request.
    /// </summary>
    private bool _preview;
    private bool _scienceAsked;

    // Map filters: ships, resources and routes, each on its own.
    private bool _showShips = true;
    private bool _showResources = true;
    private bool _showRoutes = true;
    /// <summary>The width the map last drew at.</summary>
    private double _viewWidth = 140.0;

    /// <summary>Orbit rings on by default.</summary>
    public bool OrbitLines { get; set; } = true;

    /// <summary>Mission markers for this system.</summary>
    internal IReadOnlyList<MissionMarker> Missions { get; set; } = [];

    /// <summary>Belt dots, cached per field instance.</summary>
    private readonly Dictionary<MapResourceField, List<(Vec2 At, float Radius, uint Colour)>>
        _beltCache = new(ReferenceEqualityComparer.Instance);

    /// <summary>The field hazards of this system, each in its own shape: storm fronts,
    /// shells, comets, jets, beams, flares, rings, tethers, lances, gates, eclipses,
    /// shades, arcs, echoes and nebulae, plus a grazer herd.</summary>
    private static void DrawZones(DrawList d, UiFont small, GameClient online, StarSystem system,
        Func<Vec2, Vector2> P, double ppm, float a, float s)
    {
        // Every label uses the connection's name for the phenomenon in this system.
        string Name(string phenomenon) => online.PhenomenonLabel(system, phenomenon);

        var now = online.Tick;
        // Future events beyond this forecast horizon stay unannounced; a charted edge together
        // with hazard charting rank 3 lifts the limit for that field.
        var horizon = online.OwnHazard.ForecastHorizon;
        var charting = online.Skills.LiveRank("survey.hazard_charting") >= 3;
        var warm = Theme.Rgba(255, 190, 110);
        var cool = Theme.Rgba(110, 160, 255);
        foreach (var z in system.Fields)
        {
            // A charted field draws its exact edge first, under whatever shape its kind adds.
            var charted = online.EdgeCharted(system.Id, z.Phenomenon);
            if (charted)
            {
                DrawChartedEdge(d, z, system, P, a, s);
            }

            // A reach so large that no forecast gap can exceed it.
            var reach = charted && charting ? long.MaxValue / 4 : horizon;
            // Each kind draws its own shape and continues; only kinds not listed, and nebulae
            // without a generated variant, reach the generic ring at the end of the loop.
            switch (z.Kind)
            {
                case FieldKind.IonStorm:
                {
                    (var start, var end, var axis) = z.Forecast(now);
                    // A storm whose next front lies beyond reach is skipped entirely.
                    if (now < start && start - now > reach)
                    {
                        continue;
                    }

                    // The tick gap is divided by 30 and then by 60 for the minutes shown.
                    var text = now >= start
                        ? Loc.F("{0}: front crossing now, {1:0} min left", Name(z.Phenomenon), (end - now) / 30 / 60)
                        : Loc.F("{0}: next front in {1:0} min", Name(z.Phenomenon), (start - now) / 30 / 60);
                    // The span runs across the storm axis with the field's radius, so each front
                    // line spans the field.
                    var span = new Vec2(-axis.Y, axis.X) * z.Radius;
                    if (z.StormFront(now) is { } front)
                    {
                        // A front in progress draws at its distance along the axis, with faint
                        // lines one field length ahead of and behind it.
                        var at = axis * front.Item2;
                        d.Line(P(at - span), P(at + span), 2.4f * s, DrawList.WithAlpha(cool, 0.85f * a));
                        d.Line(P(at + axis * z.Length - span), P(at + axis * z.Length + span), s, DrawList.WithAlpha(cool, 0.4f * a));
                        d.Line(P(at - axis * z.Length - span), P(at - axis * z.Length + span), s, DrawList.WithAlpha(cool, 0.4f * a));
                        Callout(d, small, P(at), text, a, s);
                        continue;
                    }

                    // Between fronts, a dashed cross-line at 0.8 radius back along the axis from
                    // the origin, and a short line along the axis, mark the storm's direction.
                    var tail = axis * -(z.Radius * 0.8);
                    d.DashedLine(P(tail - span * 0.8), P(tail + span * 0.8), 1.4f * s, 6 * s, 6 * s, DrawList.WithAlpha(cool, 0.6f * a), 0);
                    d.Line(P(tail), P(tail + axis * BlendStart), 1.6f * s, DrawList.WithAlpha(cool, 0.7f * a));
                    Callout(d, small, P(tail), text, a, s);
                    continue;
                }
                case FieldKind.Blastwall:
                {
                    // The shell ring shows only while ShellRadius gives a value.
                    if (z.ShellRadius(now) is { } shell)
                    {
                        d.Ring(P(z.Centre), (float)(shell * ppm), 2 * s, DrawList.WithAlpha(Theme.Rgba(255, 150, 80), 0.8f * a));
                    }

                    Callout(d, small, P(z.Centre), Name(z.Phenomenon), a, s);
                    continue;
                }
                case FieldKind.CometTail:
                {
                    var head = z.HeadAt(now);
                    // Unit vector from the origin to the head, guarded against a zero-length head;
                    // the outline opens from 250 either side at the head to 1150 either side at
                    // the field's radius.
                    var outward = head * (1 / Math.Max(1, head.Length));
                    var side = new Vec2(-outward.Y, outward.X);
                    var colour = DrawList.WithAlpha(Theme.Rgba(140, 180, 255), 0.6f * a);
                    var outline = new[]
                    {
                        head - side * 250,
                        head + outward * z.Radius - side * 1150,
                        head + outward * z.Radius + side * 1150,
                        head + side * 250,
                    };
                    for (var i = 0; i < outline.Length; i++)
                    {
                        d.Line(P(outline[i]), P(outline[(i + 1) % outline.Length]), 1.4f * s, colour);
                    }

                    d.Circle(P(head), 3 * s, DrawList.WithAlpha(Theme.Rgba(220, 235, 255), 1f));
                    Callout(d, small, P(head), Name(z.Phenomenon), a, s);
                    continue;
                }
                case FieldKind.Seam:
                {
                    // A seam is its axis line plus a stadium outline: 13 points on a half circle
                    // at each end, and the closing wrap draws the straight sides.
                    d.Line(P(z.Centre - z.Axis * z.Length), P(z.Centre + z.Axis * z.Length), 2 * s,
                        DrawList.WithAlpha(Theme.Rgba(255, 140, 255), 0.85f * a));
                    var side = new Vec2(-z.Axis.Y, z.Axis.X) * z.Radius;
                    var outline = new List<Vec2>();
                    for (var end = 1; end >= -1; end -= 2)
                    {
                        for (var i = 0; i <= 12; i++)
                        {
                            var t = Math.PI * i / 12;
                            outline.Add(z.Centre + z.Axis * (end * (z.Length + Math.Sin(t) * z.Radius)) + side * (end * Math.Cos(t)));
                        }
                    }

                    for (var i = 0; i < outline.Count; i++)
                    {
                        d.Line(P(outline[i]), P(outline[(i + 1) % outline.Count]), s,
                            DrawList.WithAlpha(Theme.Rgba(255, 140, 255), 0.45f * a));
                    }

                    Callout(d, small, P(z.Centre), Name(z.Phenomenon), a, s);
                    continue;
                }
                case FieldKind.Beam:
                {
                    // The beam turns with time; two cones leave opposite sides of the centre, each
                    // from Length out to Radius and widening by Spread per unit of distance.
                    var angle = z.BeamAngle(now);
                    var along = new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle));
                    var across = new Vec2(-along.Y, along.X);
                    var colour = DrawList.WithAlpha(
                        z.Phenomenon == "pulsar" ? Theme.Rgba(170, 200, 255) : Theme.Rgba(240, 150, 230), 0.75f * a);
                    foreach (var sign in new[] { 1.0, -1.0 })
                    {
                        var inner = z.Centre + along * (sign * z.Length);
                        var outer = z.Centre + along * (sign * z.Radius);
                        var innerHalf = z.HalfWidth + z.Spread * z.Length;
                        var outerHalf = z.HalfWidth + z.Spread * z.Radius;
                        d.Line(P(inner + across * innerHalf), P(outer + across * outerHalf), 1.2f * s, colour);
                        d.Line(P(inner - across * innerHalf), P(outer - across * outerHalf), 1.2f * s, colour);
                    }

                    // The label sits on one beam, 60% of the way out, with the period divided by
                    // 30 for the seconds shown.
                    Callout(d, small, P(z.Centre + along * (z.Radius * 0.6)),
                        Loc.F("{0}: one turn every {1:0} s", Name(z.Phenomenon), z.Period / 30.0), a, s);
                    continue;
                }
                case FieldKind.Flare:
                {
                    var next = z.EventForecast(now).Item2;
                    // The wave ring draws whenever there is one; only the forecast text is held
                    // back past the horizon.
                    if (z.WaveRadius(now) is { } wave)
                    {
                        d.Ring(P(z.Centre), (float)(wave * ppm), 2 * s, DrawList.WithAlpha(Theme.Rgba(255, 170, 90), 0.85f * a));
                    }

                    if (now < next && next - now > reach)
                    {
                        continue;
                    }

                    var text = now >= next
                        ? Loc.F("{0}: wave rolling out", Name(z.Phenomenon))
                        : Loc.F("{0}: next flare in {1:0} min", Name(z.Phenomenon), (next - now) / 30.0 / 60.0);
                    Callout(d, small, P(z.Centre + new Vec2(0, z.Length + 1500)), text, a, s);
                    continue;
                }
                case FieldKind.Magnetar:
                {
                    d.Ring(P(z.Centre), (float)(z.Radius * ppm), 1.4f * s, DrawList.WithAlpha(Theme.Rgba(140, 170, 255), 0.7f * a));
                    var next = z.EventForecast(now).Item2;
                    // Text priority: a flare in progress, then the short warning countdown in
                    // seconds, then a minute forecast within reach, else the name alone.
                    var text = z.GiantFlaring(now)
                        ? Loc.F("{0}: GIANT FLARE", Name(z.Phenomenon))
                        : z.Warned(now)
                            ? Loc.F("{0}: giant flare in {1:0} s", Name(z.Phenomenon), (next - now) / 30.0)
                            : next - now <= reach
                                ? Loc.F("{0}: next giant flare in {1:0} min", Name(z.Phenomenon), (next - now) / 30.0 / 60.0)
                                : Name(z.Phenomenon);
                    Callout(d, small, P(z.Centre + new Vec2(z.Radius * 0.7, 0)), text, a, s);
                    continue;
                }
                case FieldKind.RadiationBelt:
                {
                    var host = online.Bodies.FirstOrDefault(b => b.Id == z.Body);
                    // The belt centres on its host body when one with a nonzero id matches,
                    // otherwise on the field centre; the two rings mark Radius ± HalfWidth.
                    var at = host.Id == z.Body && host.Id != 0 ? host.Position : z.Centre;
                    d.Ring(P(at), (float)((z.Radius - z.HalfWidth) * ppm), s, DrawList.WithAlpha(MapPalette.Safe, 0.5f * a));
                    d.Ring(P(at), (float)((z.Radius + z.HalfWidth) * ppm), s, DrawList.WithAlpha(MapPalette.Safe, 0.5f * a));
                    Callout(d, small, P(at + new Vec2(z.Radius + z.HalfWidth, 0)), Name(z.Phenomenon), a, s);
                    continue;
                }
                case FieldKind.Tube:
                {
                    var first = online.Bodies.FirstOrDefault(b => b.Id == z.Body);
                    var second = online.Bodies.FirstOrDefault(b => b.Id == z.Body2);
                    // A tube is drawn only when both looked-up bodies have a nonzero id.
                    if (first.Id == 0 || second.Id == 0)
                    {
                        continue;
                    }

                    d.Line(P(second.Position), P(first.Position), 2 * s, DrawList.WithAlpha(Theme.Rgba(255, 80, 60), 0.7f * a));
                    Callout(d, small, P((second.Position + first.Position) * 0.5), Name(z.Phenomenon), a, s);
                    continue;
                }
                case FieldKind.Spear:
                {
                    // Schedule state 2 draws as firing: thicker, red and labelled.
                    var firing = z.ScheduleAt(now) == 2;
                    foreach (var sign in new[] { 1.0, -1.0 })
                    {
                        d.Line(P(z.Centre + z.Axis * (z.Length * sign)), P(z.Centre + z.Axis * (z.Radius * sign)),
                            (firing ? 2.5f : 1f) * s, DrawList.WithAlpha(firing ? Theme.Rgba(255, 80, 60) : warm, 0.7f * a));
                    }

                    Callout(d, small, P(z.Centre + z.Axis * z.Radius),
                        firing ? Loc.F("{0} · firing", Name(z.Phenomenon)) : Name(z.Phenomenon), a, s);
                    continue;
                }
                case FieldKind.Gate:
                {
                    // A gate shows only in schedule state 2 and only when this system's gate for
                    // the current cycle is not in the collapsed set.
                    if (z.ScheduleAt(now) != 2 ||
                        GameClient.CollapsedGates.ContainsKey((system.Id, z.ScheduleCycle(now))))
                    {
                        continue;
                    }

                    var gate = z.GateAt(z.ScheduleCycle(now));
                    d.Ring(P(gate), (float)(z.Radius * ppm), 1.6f * s, DrawList.WithAlpha(cool, 0.8f * a));
                    Callout(d, small, P(gate), Loc.F("{0} · open", Name(z.Phenomenon)), a, s);
                    continue;
                }
                case FieldKind.Eclipse:
                {
                    var phase = z.EclipsePhase(now);
                    // Phase 0 draws nothing; 1 reads soon, 2 dark, any other value glare.
                    if (phase == 0)
                    {
                        continue;
                    }

                    d.Ring(P(z.Centre), (float)(z.Radius * ppm), 1.4f * s, DrawList.WithAlpha(warm, 0.6f * a));
                    var text = phase switch
                    {
                        2 => Loc.F("{0} · dark", Name(z.Phenomenon)),
                        1 => Loc.F("{0} · soon", Name(z.Phenomenon)),
                        _ => Loc.F("{0} · glare", Name(z.Phenomenon)),
                    };
                    Callout(d, small, P(z.Centre + new Vec2(z.Radius, 0)), text, a, s);
                    continue;
                }
                case FieldKind.Ribs:
                {
                    for (var i = 0; i < z.Count; i++)
                    {
                        d.Circle(P(z.RibAt(i)), 2.2f * s, DrawList.WithAlpha(Theme.Rgba(190, 205, 230), 0.9f * a));
                    }

                    foreach (var sign in new[] { -1, 1 })
                    {
                        // Two faint spokes from the origin bound the rib span at Phase ± Span, in
                        // 65536ths of a turn; a Span of 8192 is 45°.
                        var angle = (z.Phase + sign * z.Span) * AngleUnit;
                        d.Line(P(Vec2.Zero), P(new Vec2(Math.Cos(angle), Math.Sin(angle)) * z.Radius), s,
                            DrawList.WithAlpha(Theme.Rgba(190, 205, 230), 0.3f * a));
                    }

                    Callout(d, small, P(z.RibAt(z.Count / 2)),
                        Loc.F("{0} · shades the star to {1:0}%", Name(z.Phenomenon), z.Dim * 100), a, s);
                    continue;
                }
                case FieldKind.Arc:
                {
                    Vec2? previous = null;
                    for (var i = 0; i <= 24; i++)
                    {
                        // 25 points with i/12 − 1 running from −1 to 1, so the arc covers Phase −
                        // Span to Phase + Span around the origin in 24 segments.
                        var angle = (z.Phase + (i / 12.0 - 1) * z.Span) * AngleUnit;
                        var point = new Vec2(Math.Cos(angle), Math.Sin(angle)) * z.Radius;
                        if (previous is { } last)
                        {
                            d.Line(P(last), P(point), 2.5f * s, DrawList.WithAlpha(Theme.Rgba(200, 205, 215), 0.7f * a));
                        }

                        previous = point;
                    }

                    Callout(d, small,
                        P(new Vec2(Math.Cos(z.Phase * AngleUnit), Math.Sin(z.Phase * AngleUnit)) * z.Radius),
                        Name(z.Phenomenon), a, s);
                    continue;
                }
                case FieldKind.Echo:
                {
                    d.Ring(P(z.Centre), (float)(z.Radius * ppm), 1.4f * s, DrawList.WithAlpha(warm, 0.6f * a));
                    // Ghosts come from the client's echo state at this tick; the label counts them
                    // when there are any.
                    var ghosts = GameClient.Echoes.Ghosts(z, now);
                    foreach (var ghost in ghosts)
                    {
                        d.Ring(P(ghost.Position), 4 * s, s, DrawList.WithAlpha(Theme.Rgba(150, 210, 255), 0.8f * a));
                    }

                    Callout(d, small, P(z.Centre),
                        ghosts.Count > 0 ? Loc.F("{0} · {1} copies", Name(z.Phenomenon), ghosts.Count) : Name(z.Phenomenon),
                        a, s);
                    continue;
                }
                // Only generated nebulae get the detailed drawing; authored ones fall through to
                // the plain ring.
                case FieldKind.Nebula when z.Variant is { Authored: false } variant:
                {
                    DrawNebula(d, small, z, variant, system, online.Skills.LiveRank, Name(z.Phenomenon), P, ppm, a, s);
                    continue;
                }
            }

            // Generic ring and label for every field not handled above.
            d.Ring(P(z.Centre), (float)(z.Radius * ppm), 1.4f * s, DrawList.WithAlpha(warm, 0.6f * a));
            Callout(d, small, P(z.Centre), Name(z.Phenomenon), a, s);
        }

        // A herd draws its animals and home ring; xenobiology rank 2 adds the disturbance ring and
        // rank 1 adds the behaviour to the label.
        if (online.Herd is { Grazers.Length: > 0 } herd)
        {
            var ground = P(new Vec2(herd.GroundX, herd.GroundY));
            foreach (var grazer in herd.Grazers)
            {
                d.Circle(P(new Vec2(grazer.X, grazer.Y)), 1.6f * s, DrawList.WithAlpha(Theme.Rgba(160, 255, 210), 0.9f * a));
            }

            d.Ring(ground, (float)(herd.GroundRadius * ppm), s, DrawList.WithAlpha(Theme.Rgba(160, 255, 210), 0.35f * a));
            var rank = online.Skills.LiveRank("survey.xenobiology");
            if (rank >= 2)
            {
                d.Ring(ground, (float)((herd.GroundRadius + GrazerRules.Design.DisturbRadius) * ppm), s,
                    DrawList.WithAlpha(Theme.Rgba(255, 210, 120), 0.45f * a));
            }

            // The system's own name for the herd is used when grazers are listed among its
            // phenomena; otherwise the label gives a count.
            var label = system.Phenomena.Contains("grazers")
                ? Name("grazers")
                : Loc.F("Grazers ({0})", herd.Grazers.Length);
            Callout(d, small, ground, rank >= 1 ? label + " · " + GameClient.HerdBehaviour(herd) : label, a, s);
        }
    }

    /// <summary>One charted field edge: its outline, dashed in the edge orange.</summary>
    internal static void DrawChartedEdge(DrawList d, SpaceField z, StarSystem system,
        Func<Vec2, Vector2> P, float a, float s)
    {
        // The outline is sampled at 48 points once per field object, and the weak table lets the
        // entry go with the field. Fewer than 3 points make no outline.
        var hull = ChartedOutlines.GetValue(z, static f =>
            HazardEdges.Outline(f, 48).ToArray());
        if (hull.Length < 3)
        {
            return;
        }

        for (var i = 0; i < hull.Length; i++)
        {
            var p = P(hull[i]);
            // The modulo joins the last point back to the first, closing the outline.
            var q = P(hull[(i + 1) % hull.Length]);
            d.DashedLine(p, q, 1.6f * s, 5 * s, 4 * s, DrawList.WithAlpha(EdgeColour, 0.85f * a));
        }
    }

    /// <summary>
    /// One nebula at overview scale: its gas once the map rank is met, its edge cells, one
    /// glyph for its family and a title for its shroud. With the rank met the title adds
    /// the sensor and drag figures, and a lobe holding something is ringed and named.
    /// </summary>
    internal static void DrawNebula(DrawList d, UiFont small, SpaceField z,
        NebulaVariant nv, StarSystem system, Func<string, int> rank, string name,
        Func<Vec2, Vector2> P, double ppm, float a, float s)
    {
        var colour = NebulaGlyphs.Colour(nv, Theme.Rgba(150, 190, 240));
        var cloud = NebulaCells.Of(z);
        // Gas, the sensor and drag figures and the contents ring all wait for the map rank gate.
        var reads = NebulaContents.MapGate.Met(rank);
        // Gas dots have a radius of 0.55 of a cell, at least 1.2 scaled pixels; dense gas reaches
        // 0.34 opacity before the blend, thin gas 0.08.
        var cell = (float)Math.Max(1.2f * s, cloud.Cell * ppm * 0.55);
        string title;
        if (reads)
        {
            foreach ((var at, var density) in cloud.Gas)
            {
                d.Circle(P(at), cell, DrawList.WithAlpha(colour, (0.08f + 0.26f * density) * a));
            }
        }

        // The edge cells are drawn at every rank.
        foreach (var cell0 in cloud.Edge)
        {
            d.Circle(P(cell0), MathF.Max(1.2f * s, cell * 0.45f), DrawList.WithAlpha(colour, 0.7f * a));
        }

        {

            // Full, bank and core shrouds are titled by family; any other form uses the
            // phenomenon's name.
            title = nv.Shroud switch
            {
                ShroudForm.Full => Loc.F("SHROUDED · {0} gas everywhere", Loc.T(NebulaFamilies.Name(nv.Family))),
                ShroudForm.Bank => Loc.F("{0} bank", Loc.T(NebulaFamilies.Name(nv.Family))),
                ShroudForm.Core => Loc.F("dense core · {0}", Loc.T(NebulaFamilies.Name(nv.Family))),
                _ => name,
            };
            if (reads)
            {
                var effect = nv.Effect;
                // Sensors read 1 − 0.6 × clutter, so clutter 0.5 shows 70%; drag is appended only
                // above 0.005.
                title += Loc.F(" · sensors {0:0}%", (1 - 0.6 * effect.Clutter) * 100) +
                         (effect.Drag > 0.005 ? Loc.F(" · drag {0:0.00}/s", effect.Drag) : "");
                var contents = NebulaContents.Of(system, z);
                if (contents is { Any: true })
                {
                    // The lobe holding the contents gets a ring at 0.7 of its minor axis, and its
                    // label is dropped by MarkDrop when it would run into the title.
                    var holder = nv.Shape.Lobes[contents.Lobe];
                    var heart = P(z.Centre + holder.Offset);
                    d.Ring(heart, (float)(holder.Minor * 0.7 * ppm), 1.4f * s,
                        DrawList.WithAlpha(Theme.Rgba(240, 200, 120), 0.85f * a));
                    Callout(d, small, heart, Loc.T("something in this lobe"), a, s,
                        MarkDrop(heart, P(z.Centre), small.Measure(Loc.T("something in this lobe")),
                            small.Measure(title), small.LineHeight, s));
                }
            }

            NebulaGlyphs.Draw(d, nv.Family, P(z.Centre) + new Vector2(-11 * s, 0), 5 * s, DrawList.WithAlpha(colour, a), 1.4f * s);
            Callout(d, small, P(z.Centre), title, a, s);
        }
    }

    /// <summary>
    /// How far a lobe's label drops below its anchor so it does not run into the nebula's
    /// title at the centre; 0 when the two do not overlap.
    /// </summary>
    internal static float MarkDrop(Vector2 heart, Vector2 centre,
        float markWidth, float labelWidth, float lineHeight, float s)
    {
        var anchor = 16 * s;
        var gap = 3 * s;
        var overlaps = heart.X + anchor < centre.X + anchor + labelWidth + gap &&
                       centre.X + anchor < heart.X + anchor + markWidth + gap;
        var blocked = heart.Y - lineHeight - gap < centre.Y && centre.Y - lineHeight - gap < heart.Y;
        return overlaps && blocked ? centre.Y - heart.Y + lineHeight + 4 * s : 0;
    }

    /// <summary>A dot at the anchor, a leader line under the text, the text above it;
    /// a drop moves the line and text down, joined to the dot.</summary>
    private static void Callout(DrawList d, UiFont font, Vector2 anchor, string text, float a, float s, float drop = 0)
    {
        var width = font.Measure(text);
        var indent = 16 * s;
        // The line sits on a half pixel so a one-pixel rule lands crisply; the text sits just
        // above it.
        var y = MathF.Round(anchor.Y + drop) + 0.5f;
        d.Circle(anchor, 2.2f * s, DrawList.WithAlpha(LabelColour, a));
        if (drop > 0)
        {
            d.Line(anchor, new Vector2(anchor.X, y), s, DrawList.WithAlpha(LeaderColour, a));
        }

        d.Line(new Vector2(anchor.X, y), new Vector2(anchor.X + indent + width + 4 * s, y), s, DrawList.WithAlpha(LeaderColour, a));
        d.Text(font, anchor.X + indent, y - font.LineHeight - s, text, DrawList.WithAlpha(LabelColour, a));
    }

    private static void Sphere(DrawList d, Vector2 c, float r, uint colour, float a)
    {
        // A flat disc, a light spot up and left, a shade down and right and a thin rim together
        // read as a lit ball.
        d.Circle(c, r, DrawList.WithAlpha(colour, a));
        d.RadialGradient(c + new Vector2(-r * 0.35f, -r * 0.35f), r * 0.85f,
            DrawList.WithAlpha(Theme.Rgba(220, 235, 255), 0.45f * a), Theme.Rgba(220, 235, 255, 0));
        d.RadialGradient(c + new Vector2(r * 0.45f, r * 0.45f), r * 0.9f,
            DrawList.WithAlpha(Theme.Rgba(0, 0, 0), 0.5f * a), Theme.Rgba(0, 0, 0, 0));
        d.Ring(c, r, 1.5f, DrawList.WithAlpha(Theme.Rgba(140, 200, 255), 0.5f * a));
    }

    /// <summary>
    /// The selection marker: a faint ring with four crisp segments around it, slowly
    /// rotating. Sells "this one" without obscuring the body it marks.
    /// </summary>
    private static void SelectionRing(DrawList d, Vector2 c, float r, float a, float s, float time)
    {
        var colour = DrawList.WithAlpha(OwnColour, a);
        d.Ring(c, r, 1.2f * s, DrawList.WithAlpha(OwnColour, 0.35f * a));
        for (var i = 0; i < 4; i++)
        {
            // Four arcs a quarter turn apart, each 0.98 rad long, 3 scaled pixels outside the
            // faint ring, turning at 0.4 rad per second.
            d.Arc(c, r + 3 * s, 2.2f * s, time * 0.4f + i * MathF.PI / 2, 0.98174774f, colour);
        }
    }

    private static void DrawShip(DrawList d, Vector2 p, Vec2 forward, MapStance stance, float a, float s, float scale = 1f)
    {
        // Y is negated because screen Y grows downward; hostile ships also get a soft glow behind
        // the icon.
        var angle = MathF.Atan2(-(float)forward.Y, (float)forward.X);
        var colour = StanceColour(stance);
        if (stance == MapStance.Hostile)
        {
            d.RadialGradient(p, 10f * s, DrawList.WithAlpha(colour, 0.35f * a), DrawList.WithAlpha(colour, 0));
        }

        Icons.Ship(d, p, 7f * s * scale, angle, DrawList.WithAlpha(colour, a));
    }

    private static uint BodyColour(Body b) => b.Kind switch
    {
        BodyKind.Planet => Theme.Rgba(46, 104, 172),
        BodyKind.Moon => Theme.Rgba(150, 146, 140),
        _ => Theme.Rgba(170, 180, 196),
    };

    /// <summary>
    /// Any stance not listed, including Neutral, takes the neutral colour.
    /// </summary>
    private static uint StanceColour(MapStance stance) => stance switch
    {
        MapStance.Own => OwnColour,
        MapStance.Friendly => FriendlyColour,
        MapStance.Hostile => HostileColour,
        _ => NeutralColour,
    };

    /// <summary>A belt's rocks: those smaller than a pixel as pixel squares, the rest as
    /// discs at their true size.</summary>
    private void DrawBelt(DrawList d, MapResourceField field,
        Func<Vec2, Vector2> toScreen, double ppm, float a)
    {
        // Dots are built once per field object, keyed by reference; once the cache holds more than
        // 8 entries it is emptied and refilled.
        if (!_beltCache.TryGetValue(field, out var built))
        {
            if (_beltCache.Count > 8)
            {
                _beltCache.Clear(); // a new sector's belts; the cache restarts rather than grows
            }

            _beltCache[field] = built = BeltDots(field);
        }

        foreach ((var at, var radius, var colour) in built)
        {
            var p = toScreen(at);
            var px = (float)(radius * ppm);
            // Rocks under 0.7 pixels in radius become 1.4-pixel squares, so a distant belt still
            // shows as texture.
            if (px < 0.7f)
            {
                d.Rect(new UiRect(p.X - 0.7f, p.Y - 0.7f, 1.4f, 1.4f), DrawList.WithAlpha(colour, a));
            }
            else
            {
                d.Circle(p, px, DrawList.WithAlpha(colour, a));
            }
        }
    }

    /// <summary>Each rock with a shade from a fixed seed, so a belt keeps its look from
    /// frame to frame.</summary>
    private static List<(Vec2 At, float Radius, uint Colour)> BeltDots(MapResourceField field)
    {
        var dots = new List<(Vec2 At, float Radius, uint Colour)>();
        // A fresh generator with the same seed on every build gives each rock the same shade each
        // time; a brightness of 180 gives (180, 162, 140) at alpha 230.
        var random = new Random(31);
        foreach ((var at, var radius) in field.Rocks ?? [])
        {
            var brightness = (byte)random.Next(140, 200);
            dots.Add((at, (float)radius, Theme.Rgba(brightness, (byte)(brightness * 0.9), (byte)(brightness * 0.78), 230)));
        }

        return dots;
    }

    /// <summary>The planet nearest a moon: the centre its orbit ring is drawn around.</summary>
    private static Body? NearestPlanet(IReadOnlyList<Body> bodies, Body moon)
    {
        Body? best = null;
        foreach (var body in bodies)
        {
            if (body.Kind != BodyKind.Planet)
            {
                continue;
            }

            // Compares plain distances over planets only; returns null when the list holds none.
            if (best is null || (body.Position - moon.Position).Length < (best.Value.Position - moon.Position).Length)
            {
                best = body;
            }
        }

        return best;
    }

    /// <summary>Clusters of three or more visible ships within 800 m of one another,
    /// hostile when any of them targets the player or is the player's target.</summary>
    private static IEnumerable<MapGroup> AutoGroups(GameClient online)
    {
        // Remotes pass the same flag filter as Draw; 0 stands for the own ship id when there is no
        // welcome.
        var me = online.Welcome?.YourShipId ?? 0u;
        var ships = online.Remotes.Where(r => ((int)r.Combat.Flags & 4) == 0).ToList();
        var parent = Enumerable.Range(0, ships.Count).ToArray();

        // Union-find root lookup with path compression: each lookup points every entry it visits
        // straight at the root.
        int Root(int i) => parent[i] != i ? parent[i] = Root(parent[i]) : i;

        for (var i = 0; i < ships.Count; i++)
        {
            for (var j = i + 1; j < ships.Count; j++)
            {
                // Every pair closer than 800 is merged, so a chain of ships each within 800 of the
                // next forms one cluster.
                if ((ships[i].Present.Position - ships[j].Present.Position).Length < 800)
                {
                    parent[Root(i)] = Root(j);
                }
            }
        }

        // Clusters of three or more become groups, centred on the mean position, with a radius of
        // the farthest member's distance plus 150.
        foreach (var cluster in Enumerable.Range(0, ships.Count).GroupBy(i => Root(i)).Where(g => g.Count() >= 3))
        {
            var members = cluster.Select(i => ships[i]).ToList();
            var centre = new Vec2(members.Average(m => m.Present.Position.X), members.Average(m => m.Present.Position.Y));
            var radius = members.Max(m => (m.Present.Position - centre).Length) + 150;
            // Hostile when any member's target is our ship id or the member is our current target.
            var hostile = members.Any(m => m.Combat.Target == me || online.Target == m.Id);
            yield return new MapGroup(
                hostile ? Loc.F("Hostile group ({0})", members.Count) : Loc.F("Group of {0}", members.Count),
                centre, radius, hostile ? MapStance.Hostile : MapStance.Neutral, null);
        }
    }

    /// <summary>
    /// Starts on the named sector; StartPreview and the Content setter replace it.
    /// </summary>
    private SectorMapContent _content = SectorMapContent.ForSector("Sol");

    /// <summary>The width the glide last left; a different width on the next frame means
    /// something else moved the camera.</summary>
    private double _lastWidth = -1;

    /// <summary>The width Toggle falls back to, caught when the rise began.</summary>
    private double _returnWidth = 140.0;

}
