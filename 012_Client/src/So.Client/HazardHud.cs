/*
 * Draws the hazard readouts over the space view: centred text slabs for the worst star, gravity
 * well and field at the ship, a ghost slingshot arc, exits from null zones, and edge arrows toward
 * off-screen hazard sources and signals. Each Draw method samples the sim itself (StarBody.Worst,
 * GravityWell.Worst, SpaceFields.Sample) at the ship's position and tick. From the zone it gets,
 * it picks a line and a colour, then draws through UiContext at a y the caller supplies. Level and
 * Source rate the same star, well and field data on one 0–3 scale, and Source returns the tuple
 * that DrawArrow takes. The only state kept between calls is DrawPlace's cached system kind.
 */
using System.Numerics;
using So.Client.Gfx;
using So.Sim;
using So.Sim.Combat;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.Survey;
using So.Sim.World;
using So.UI;
using Body = So.Sim.World.Body;

namespace So.Client;

/// <summary>
/// Hazard readouts over the space view: gravity wells, stars and fields, the slingshot preview, and edge
/// arrows toward what is off screen.
/// </summary>
internal static class HazardHud
{
    /// <summary>
    /// Used only by HeatAhead: a predicted entry into a heat band later than this many seconds is
    /// not reported, so distant approaches stay quiet.
    /// </summary>
    public const double HeatWarnSeconds = 12.0; // how far ahead HeatAhead looks
    /// <summary>
    /// Cache for DrawPlace: the Id of the last system seen and the kind looked up for it. The class
    /// is static, so one cache is shared by every caller, and the kind is recomputed only when the
    /// Id changes.
    /// </summary>
    private static uint _place; private static StrangeKind _placeKind;
    /// <summary>
    /// Severity colours from mild to severe are Notice, Caution, Danger and Critical. Caution and
    /// Critical are properties, so each read follows the current Theme value; Notice and Danger are
    /// fixed once at type initialisation.
    /// </summary>
    private static readonly uint Notice = Theme.Rgba(150, 190, 240);
    private static uint Caution => Theme.Warning;
    private static readonly uint Danger = Theme.Rgba(250, 120, 60);
    private static uint Critical => Theme.Hostile;
    /// <summary>
    /// Shared by the signal chevron and the stranger slab's border.
    /// </summary>
    private static readonly uint SignalColour = Theme.Rgba(200, 190, 255);
    /// <summary>The own star as a hazard: corona-glare rings around the worst body, notice to danger. Returns the zone.</summary>
    public static HeatZone DrawStar(UiContext ui, UiFont font, in SpaceCamera camera,
        IReadOnlyList<StarBody> stars, Vec2 ship, double time, float y, double heat = 1.0, Vec2 velocity = default)
    {
        // Worst gives the most severe heat zone, the star responsible and the ship's distance to
        // it; everything below keys on that zone.
        var (zone, star, distance) = StarBody.Worst(stars, ship);
        // Outside every heat zone the method looks ahead along the velocity instead, so a ship
        // coasting toward a star is warned before it arrives. The returned zone stays None even
        // when that warning is drawn.
        if (zone == HeatZone.None)
        {
            // With the default zero velocity HeatAhead returns null at once, so callers that omit
            // velocity get no look-ahead card.
            if (HeatAhead(stars, ship, velocity) is (var incoming, var eta))
            {
                var warn = MathF.Max(1f, ui.Scale);
                Ring(ui, camera, incoming.Centre, incoming.HeatRadius, Caution, 1.2f * warn, true);
                var line = Loc.F("STAR HEAT AHEAD in {0:0} s: turn away or brake", eta);
                // Card width is the text plus 16 px of padding on each side at scale, centred
                // horizontally at the caller's y; height is one line plus 14 px.
                float lineWidth = font.Measure(line) + 32 * ui.Scale;
                var card = new UiRect((ui.Width - lineWidth) / 2, y, lineWidth, font.LineHeight + 14 * ui.Scale);
                ui.Draw.Rect(card, DrawList.WithAlpha(Theme.Rgba(16, 8, 4), 0.85f));
                ui.Draw.Border(card, MathF.Max(1f, MathF.Round(ui.Scale)), Caution);
                ui.Draw.Text(font, card.X + 16 * ui.Scale, card.Y + 7 * ui.Scale, line, Caution);
            }
            return zone;
        }
        // A zone with no star to draw around ends here without a readout.
        if (star == null) return zone;
        // A dashed outline is drawn at the heat radius and a solid one at the no-fly radius. Their
        // widths are 1.2 and 1.6 times the UI scale, with the scale floored at 1.
        var warm = MathF.Max(1f, ui.Scale);
        Ring(ui, camera, star.Centre, star.HeatRadius, Caution, 1.2f * warm, true);
        // At Extreme and above, the no-fly ring's alpha pulses between 0.1 and 1.0 (0.55 ± 0.45 at
        // 6 rad/s, about once a second); below that it holds at 0.6.
        float pulse = zone >= HeatZone.Extreme ? 0.55f + 0.45f * MathF.Sin((float)time * 6f) : 0.6f;
        Ring(ui, camera, star.Centre, star.NoFlyRadius, DrawList.WithAlpha(Critical, pulse), 1.6f * warm, false);
        // The sim's damage rate is multiplied by the caller's heat factor, which defaults to 1 and
        // then leaves it unchanged.
        double dps = StarBody.DpsOf(stars, ship) * heat;
        double clutter = StarBody.ClutterOf(stars, ship);
        // Kilometres still to go before the heat radius, floored at zero; only the Glare line
        // shows it. Example: 13,500 m from a star with a 12,000 m heat radius gives 1.5 km.
        double depth = Math.Max(0, distance - star.HeatRadius) / 1000;
        // Extreme shows the distance back out past the heat radius (HeatRadius − distance)
        // instead. Any zone past Extreme falls to the CORE HEAT line in Critical colour.
        var (word, colour) = zone switch
        {
            HeatZone.Glare => (Loc.F("STAR GLARE: scanner clutter {0:0}% · heat {1:0.0} km ahead over the disc",
                clutter * 100, depth), Caution),
            HeatZone.Extreme => (Loc.F("HEAT: {0:0} damage/s, shields first · {1:0.0} km to the edge · burn clear",
                dps, (star.HeatRadius - distance) / 1000), Danger),
            _ => (Loc.F("CORE HEAT: {0:0} damage/s · burn out now", dps), Critical),
        };
        // Blink phase: (int)(time × 4) changes every quarter second, and the slab darkens on even
        // values. At time 1.1 the value is 4, so the slab flashes; at 1.3 it is 5, so it does not.
        // Only the Critical zone flashes.
        bool flashing = zone == HeatZone.Critical && ((int)(time * 4) & 1) == 0;
        float width = font.Measure(word) + 32 * ui.Scale;
        var slab = new UiRect((ui.Width - width) / 2, y, width, font.LineHeight + 14 * ui.Scale);
        ui.Draw.Rect(slab, DrawList.WithAlpha(flashing ? Theme.Rgba(70, 20, 4) : Theme.Rgba(16, 8, 4), 0.85f));
        // The border doubles at Extreme and above. Its base width is the rounded UI scale, never
        // under one pixel.
        ui.Draw.Border(slab, MathF.Max(1f, MathF.Round(ui.Scale)) * (zone >= HeatZone.Extreme ? 2 : 1), colour);
        ui.Draw.Text(font, slab.X + 16 * ui.Scale, slab.Y + 7 * ui.Scale, word, colour);
        return zone;
    }

    /// <summary>
    /// Names what is strange about the current system, in a quiet dim bar; the kind is looked up once per system.
    /// </summary>
    public static void DrawPlace(UiContext ui, UiFont font, StarSystem? system, float y)
    {
        if (system == null) return;
        // The lookup runs only when the system Id differs from the cached one, so later frames in
        // the same system reuse the stored kind.
        if (_place != system.Id) { _place = system.Id; _placeKind = StrangeKinds.Of(system); }
        // An ordinary system draws nothing.
        if (_placeKind == StrangeKind.None) return;
        var text = Loc.T(StrangePlaces.Short(_placeKind));
        // The bar is quieter than the hazard slabs: 14 px of padding per side, a shorter height, a
        // translucent fill, dim text and no border.
        float width = font.Measure(text) + 28 * ui.Scale;
        var bar = new UiRect((ui.Width - width) / 2, y, width, font.LineHeight + 10 * ui.Scale);
        ui.Draw.Rect(bar, DrawList.WithAlpha(Theme.Rgba(8, 10, 16), 0.6f));
        ui.Draw.Text(font, bar.X + 14 * ui.Scale, bar.Y + 5 * ui.Scale, text, Theme.TextDim);
    }
    /// <summary>
    /// Whether the ship will cross a star's heat band heading anywhere (not just toward the star), soon:
    /// quadratic closest approach on the straight line, the window capped at the warning horizon.
    /// </summary>
    public static (StarBody Star, double Seconds)? HeatAhead(IReadOnlyList<StarBody> stars, Vec2 ship, Vec2 velocity)
    {
        double speed = velocity.Length;
        // Below 1 m/s the ship counts as stationary and nothing is predicted, which also keeps
        // speed² away from zero in the division below.
        if (speed < 1) return null;
        (StarBody Star, double Seconds)? soonest = null;
        foreach (var star in stars)
        {
            // Solves |rel + velocity·t| = HeatRadius for t, with rel the ship's offset from the
            // star. Expanded, this is speed²·t² + 2·along·t + closest = 0, where along is
            // rel·velocity and closest is |rel|² − R².
            var rel = ship - star.Centre;
            double along = rel.X * velocity.X + rel.Y * velocity.Y;
            // A non-negative along also skips motion exactly tangent to the centre line, not only
            // a ship that is moving away.
            if (along >= 0) continue; // already receding
            double closest = rel.LengthSquared - star.HeatRadius * star.HeatRadius;
            // This is the quarter discriminant. When it is negative, the straight path misses the
            // heat circle entirely.
            double disk = along * along - speed * speed * closest;
            if (disk < 0) continue;
            // The earlier root is the moment of entry. Example: a star 10 km ahead on the x axis,
            // velocity (1000, 0) and heat radius 4 km give along = −1e7, closest = 8.4e7, disk =
            // 1e14 − 8.4e13 = 1.6e13 and root 4e6. Then t = (1e7 − 4e6)/1e6 = 6 s, which is the 6
            // km gap at 1 km/s.
            double seconds = (-along - Math.Sqrt(disk)) / (speed * speed);
            // A negative entry time means the ship is already inside the band. A time past the
            // horizon is too far off to warn about.
            if (seconds < 0 || seconds > HeatWarnSeconds) continue;
            // Across several stars the earliest entry wins; on a tie the star listed first is
            // kept.
            if (soonest is null || seconds < soonest.Value.Seconds) soonest = (star, seconds);
        }
        return soonest;
    }
    /// <summary>
    /// Gravity-well counterpart of DrawStar. It reads the worst well at the ship, hides its class
    /// while it is unscanned, and draws the tidal-edge and no-return rings with a readout slab. It
    /// returns the zone, which may have been demoted from Tidal to Proximity.
    /// </summary>
    public static WellZone Draw(UiContext ui, UiFont font, in SpaceCamera camera, IReadOnlyList<GravityWell> wells, Vec2 ship,
        double ownAcceleration, double time, float y, Func<GravityWell, bool>? scanned = null, long tick = 0,
        DefenseStats? stats = null, double left = 0, double tidal = 1.0, double reach = 1.0, bool band = false)
    {
        // Worst is given the ship's own acceleration because the no-return radius, and with it the
        // NoReturn zone, depends on it.
        var (zone, well, distance) = GravityWell.Worst(wells, ship, ownAcceleration);
        if (well == null || zone == WellZone.None) return zone;
        // Outside the tidal edge as this hull's reach sets it, tidal stress reads as plain proximity.
        if (zone == WellZone.Tidal && distance >= well.TidalEdge(reach)) zone = WellZone.Proximity;
        // An unscanned well keeps its class to itself.
        bool judged = scanned?.Invoke(well) ?? true;
        // When no scan predicate is passed, judged defaults to true, so the well is named as a
        // black hole.
        string name = judged ? Loc.T("black hole") : Loc.T("unknown gravitational source");
        float warn = MathF.Max(1f, ui.Scale);
        // Rings are drawn only from Proximity up; a plain Well zone shows text alone. The dashed
        // tidal-edge ring needs a scan or the band flag. The no-return ring is always drawn here
        // and pulses once the zone reaches Tidal.
        if (zone >= WellZone.Proximity)
        {
            if (judged || band) Ring(ui, camera, well.Centre, well.TidalEdge(reach), Caution, 1.2f * warn, true);
            float pulse = zone >= WellZone.Tidal ? 0.55f + 0.45f * MathF.Sin((float)time * 6f) : 0.7f;
            Ring(ui, camera, well.Centre, well.NoReturnRadius(ownAcceleration), DrawList.WithAlpha(Critical, pulse), 1.8f * warn, false);
        }
        // The pull at the ship's distance appears only in the Well and Proximity lines. The Tidal
        // line with a clock needs stats and a finite ShearSecondsLeft; otherwise it falls to the
        // plain tidal line.
        double pull = well.PullAt(distance);
        double km = distance / 1000;
        var (word, colour) = zone switch
        {
            WellZone.Well => (Loc.F("Gravity well: {0} {1:0.0} km · pull {2:0.0} m/s²", name, km, pull), Notice),
            WellZone.Proximity => (Loc.F("PROXIMITY: {0} {1:0.0} km · pull {2:0.0} m/s² · keep clear", name, km, pull), Caution),
            WellZone.Tidal when stats is { } hull && well.ShearSecondsLeft(distance, hull, left, tidal, reach)
                is var secs && double.IsFinite(secs) =>
                (Loc.F("TIDAL STRESS: the hull is tearing · {0:0.00} km · about {1:0} s left at this depth · burn away now", km, secs), Danger),
            WellZone.Tidal => (Loc.F("TIDAL STRESS: hull damage · {0:0.00} km · burn away now", km), Danger),
            WellZone.NoReturn => (Loc.T("POINT OF NO RETURN: pull exceeds thrust"), Critical),
            _ => (Loc.T("EVENT HORIZON"), Critical),
        };
        // A live jet at the ship outranks ordinary proximity in words and colour: burning the engine does
        // not clear the beam, so the only answer the readout can give is to move sideways.
        double eta = well.JetEta(ship, tick);
        // The jet overrides are tried in order and only one applies. A live jet (eta 0) replaces
        // any line below NoReturn. Failing that, a sweep arriving within 30 s replaces lines below
        // Tidal and turns Critical under 10 s. Otherwise a frame-drag note, or failing that an
        // accretion-disk note for plasma above 0.05, is appended.
        if (zone < WellZone.NoReturn && eta == 0)
        {
            word = Loc.F("IN A JET: {0:0} damage/s · burn sideways now", well.JetDpsAt(ship, tick));
            colour = Critical;
        }
        else if (zone < WellZone.Tidal && eta < 30)
        {
            word = Loc.F("JET sweeping toward you: {0:0} s · move sideways, out of its path", eta);
            colour = eta < 10 ? Critical : Danger;
        }
        else if (zone < WellZone.Tidal && well.InFrameDrag(ship)) word += " · " + Loc.T("FRAME DRAG: autopilot off, fly by hand");
        else if (zone < WellZone.Tidal && well.PlasmaAt(distance) > 0.05) word += " · " + Loc.T("accretion disk: fast current, shields heating");
        // Emphasis doubles the border. Flashing uses the quarter-second blink from NoReturn up, or
        // whenever the line was raised to Critical, for example by a jet.
        bool emphasis = zone >= WellZone.Tidal || colour == Critical || colour == Danger;
        bool flashing = (zone >= WellZone.NoReturn || colour == Critical) && ((int)(time * 4) & 1) == 0;
        float width = font.Measure(word) + 32 * ui.Scale;
        var slab = new UiRect((ui.Width - width) / 2, y, width, font.LineHeight + 14 * ui.Scale);
        // On flashing frames the fill turns dark red; on other frames it is the map card
        // background at 85% opacity.
        ui.Draw.Rect(slab, DrawList.WithAlpha(flashing ? Theme.Rgba(70, 8, 8) : MapPalette.CardBack, 0.85f));
        ui.Draw.Border(slab, MathF.Max(1f, MathF.Round(ui.Scale)) * (emphasis ? 2 : 1), colour);
        // A Well-zone line keeps the normal text colour unless a jet raised it to Danger or
        // Critical.
        ui.Draw.Text(font, slab.X + 16 * ui.Scale, slab.Y + 7 * ui.Scale, word, zone >= WellZone.Proximity || emphasis ? colour : Theme.Text);
        return zone;
    }

    /// <summary>
    /// The flight sim run ahead from the current state with the throttle held, so the peak speed it reaches
    /// is the slingshot payoff. Drawn as a dashed ghost arc and a line saying how much faster than the top
    /// speed. Only near a well with a real pull.
    /// </summary>
    public static void DrawSlingshot(UiContext ui, UiFont font, in SpaceCamera camera,
        ShipState state, HullStats hull, IReadOnlyList<GravityWell> wells, IReadOnlyList<SpaceField> zones,
        long tick, HazardResist hazard, float y)
    {
        // Nothing is simulated unless the pull at the ship, scaled by hazard.Gravity, exceeds 0.5.
        // With no wells, the check stops before PullOf is called.
        if (wells.Count == 0 || GravityWell.PullOf(wells, state.Position).Length * hazard.Gravity <= 0.5) return;
        Span<Vector2> points = stackalloc Vector2[2];
        // The same input, with only its first flag set, is replayed on every step of the run
        // ahead.
        var input = new ShipInput(true, 0, false, false, false, false, false, false, false);
        var ghost = state;
        var flying = default(PilotState);
        // The peak starts at the current speed, so a ship already above its top speed can show a
        // gain before the run moves it.
        double peak = state.Speed;
        Vector2? prev = camera.ProjectPlane(ghost.Position.X, ghost.Position.Y);
        var col = DrawList.WithAlpha(Theme.Rgba(140, 200, 250), 0.7f);
        float w = 1.6f * MathF.Max(1f, ui.Scale);
        // Runs 600 steps ahead with an empty body list and the real wells and fields. The tick
        // advances by the step number, so timed fields change along the arc. Hazard resistance is
        // passed only when it is not None.
        for (int i = 1; i <= 600; i++)
        {
            (ghost, flying) = Piloting.Step(ghost, flying, input, hull, Array.Empty<Body>(), wells, null,
                zones, tick + i, hazard.IsNone ? null : hazard);
            peak = Math.Max(peak, ghost.Speed);
            // Only every tenth step is projected. A segment from the previous sample is drawn when
            // i/10 is even, so steps 20, 40, … draw and 10, 30, … skip, giving dashes ten steps
            // long. A sample that fails to project leaves prev null and breaks the arc there.
            if (i % 10 != 0) continue;
            var p = camera.ProjectPlane(ghost.Position.X, ghost.Position.Y);
            if (p is { } q && prev is { } a && (i / 10) % 2 == 0) { points[0] = a; points[1] = q; ui.Draw.Polyline(points, w, col); }
            prev = p;
        }
        // The arc has already been drawn at this point. The slab appears only when the peak beats
        // the hull's top speed by at least 1 m/s. Example: a peak of 412 against MaxSpeed 380
        // reads 32 over.
        double gain = peak - hull.MaxSpeed;
        if (gain < 1.0) return;
        var text = Loc.F("SLINGSHOT: hold the throttle for {0:0} m/s, {1:0} over your top speed", peak, gain);
        float width = font.Measure(text) + 32 * ui.Scale;
        var slab = new UiRect((ui.Width - width) / 2, y, width, font.LineHeight + 10 * ui.Scale);
        ui.Draw.Rect(slab, DrawList.WithAlpha(MapPalette.CardBack, 0.8f));
        ui.Draw.Border(slab, MathF.Max(1f, MathF.Round(ui.Scale)), col);
        ui.Draw.Text(font, slab.X + 16 * ui.Scale, slab.Y + 5 * ui.Scale, text, Notice);
    }

    /// <summary>The field the ship is in or heading into, named, with the rule each kind applies.
    /// Returns the zone. Storms, shells, null zones, beams and flares read as danger.</summary>
    public static FieldZone DrawZone(UiContext ui, UiFont font, in SpaceCamera camera,
        IReadOnlyList<SpaceField> zones, Vec2 ship, long tick, double time, float y,
        Func<string, bool>? scanned = null, IReadOnlyList<Body>? bodies = null,
        HazardResist? resist = null, int anomaly = 0, double armourAndHull = 0)
    {
        // With no fields, None is returned and nothing is drawn. Sample picks one field and a zone
        // for the ship, and the bodies are passed through to it.
        if (zones.Count == 0) return FieldZone.None;
        // A null resist is read as HazardResist.None, so every rate adjusted by counters below
        // still has counters to use.
        var counters = resist ?? HazardResist.None;
        var effect = SpaceFields.Sample(zones, ship, tick, bodies);
        // A sample that has a zone but no field is treated as calm too.
        if (effect.Zone == FieldZone.None || effect.Field is not { } field) return FieldZone.None;
        // Name only what this character has learned.
        var discovered = scanned?.Invoke(field.Phenomenon) ?? true;
        var known = discovered ? Phenomena.Find(field.Phenomenon) : null;
        // A known phenomenon shows its title with the nickname in quotes. An undiscovered one, or
        // a discovered one that Phenomena.Find does not return, gets its category's unknown label
        // in lowercase.
        string name = discovered && known != null
            ? PhenomenonKnowledge.Title(known.Id) + " (\"" + known.Nickname + "\")"
            : PhenomenonKnowledge.UnknownLabel(PhenomenonKnowledge.CategoryOf(field.Phenomenon)).ToLowerInvariant();
        float warn = MathF.Max(1f, ui.Scale);
        // The kinds listed here skip the plain dashed radius ring. Radiation belts draw their own
        // band below; the rest get no outline from this method.
        if (field.Kind is not (FieldKind.Nebula or FieldKind.CometTail or FieldKind.IonStorm or FieldKind.Blastwall or FieldKind.Seam
            or FieldKind.Beam or FieldKind.Flare or FieldKind.RadiationBelt or FieldKind.Ribs or FieldKind.Arc))
            Ring(ui, camera, field.Centre, field.Radius, effect.Zone == FieldZone.Near ? Caution : DrawList.WithAlpha(Caution, 0.6f), 1.2f * warn, true);
        if (field.Kind == FieldKind.RadiationBelt)
        {
            // The ring's band, drawn where it is now.
            var c = field.CentreAt(bodies);
            // The band's inner and outer edges lie at Radius ± HalfWidth, around the centre
            // CentreAt gives for the current bodies.
            Ring(ui, camera, c, field.Radius - field.HalfWidth, DrawList.WithAlpha(Caution, 0.6f), 1.2f * warn, true);
            Ring(ui, camera, c, field.Radius + field.HalfWidth, DrawList.WithAlpha(Caution, 0.6f), 1.2f * warn, true);
            // With the dose path known, a line from the ship to the nearer edge of the band: the short way out.
            if (counters.DosePath && effect.Zone != FieldZone.Near
                && camera.ProjectPlane(ship.X, ship.Y) is { } from)
            {
                var off = ship - c;
                double distance = off.Length;
                // Unit vector from the band's centre to the ship. At the exact centre it falls
                // back to (0, 1), so there is no division by zero.
                var outward = distance > 1e-6 ? off * (1 / distance) : new Vec2(0, 1);
                // Aims at whichever band edge is on the ship's side of the middle radius. Example:
                // with Radius 10 km and HalfWidth 2 km, a ship at 11 km points to the outer edge
                // at 12 km, and one at 9 km to the inner edge at 8 km.
                var edge = distance >= field.Radius
                    ? c + outward * (field.Radius + field.HalfWidth)
                    : c + outward * (field.Radius - field.HalfWidth);
                if (camera.ProjectPlane(edge.X, edge.Y) is { } to)
                    ui.Draw.Line(from, to, 2 * warn, DrawList.WithAlpha(MapPalette.Safe, 0.85f));
            }
        }
        // Sensor strength under these counters, as a percent; many of the lines below reuse it.
        string sensors = Loc.F("sensors {0:0}%", effect.DetectionFactorFor(counters) * 100.0);
        // Default colour ladder: Near is Caution, Core is Danger and any other zone is Notice. The
        // rules for specific kinds after the switch can raise it.
        uint colour = effect.Zone == FieldZone.Near ? Caution
            : effect.Zone == FieldZone.Core ? Danger : Notice;
        bool emphasis = false;
        string line;
        // In the Near zone the ship is approaching, so the line is a forecast, and most arms give
        // the time until arrival.
        if (effect.Zone == FieldZone.Near)
        {
            // Arms are tried in order: a Warned Magnetar shows the giant-flare countdown before
            // any aftershock. A Magnetar with neither, and every kind not listed, falls to the
            // generic Ahead line built from Hint. Forecast tick gaps are divided by 30 and shown
            // as seconds. The nova arm divides by 1800, sixty times that, and shows minutes. A
            // flare wave already travelling gives the gap to the wave front (radius plus
            // HalfWidth) over its speed, floored at zero.
            line = field.Kind switch
            {
                FieldKind.IonStorm => Loc.F("STORM FRONT in {0:0} s: {1} · shields will drain, no recharge", Arrival(field, ship, tick), name),
                FieldKind.Blastwall => Loc.F("BLASTWALL in {0:0} s: {1} · outward push, shield burn", Arrival(field, ship, tick), name),
                FieldKind.Beam => Loc.F("BEAM SWEEP in {0:0.0} s: {1} · radiation on the beam, cross between sweeps",
                    field.BeamEta(ship, tick), name),
                FieldKind.Flare => field.WaveRadius(tick) is double r
                    ? Loc.F("FLARE WAVE in {0:0} s: {1} · outward push and radiation",
                        Math.Max(0, (ship - field.Centre).Length - r - field.HalfWidth) / field.Speed, name)
                    : field.Phenomenon == "recurrent_nova"
                        ? Loc.F("NOVA WARNING: {0} · the eruption comes in {1:0} min · a heavy push and radiation from the star",
                            name, (field.EventForecast(tick).Item2 - tick) / 1800.0)
                        : Loc.F("FLARE WARNING: {0} · the wave comes in {1:0} s · push and radiation",
                            name, (field.EventForecast(tick).Item2 - tick) / 30.0),
                FieldKind.Magnetar when field.Warned(tick) =>
                    Loc.F("GIANT FLARE in {0:0} s: {1} · whole sector: shields drained, radiation",
                        (field.EventForecast(tick).Item2 - tick) / 30.0, name),
                FieldKind.Magnetar when field.AftershockAt(tick).Item2 =>
                    Loc.F("AFTERSHOCK coming: {0} · a pulse across the sector · shields drain, no recharge", name),
                FieldKind.Eclipse =>
                    Loc.F("THE DEAD HOUR: {0} · one star passes the other · the light goes, then the glare", name),
                FieldKind.Spear =>
                    Loc.F("SPEARS: {0} · the jets fire in seconds along their axis · get off the line", name),
                FieldKind.Gate =>
                    Loc.F("SHIFTING GATE: {0} · an unstable passage · it collapses behind whoever goes through", name),
                _ => Loc.F("Ahead: {0} · {1}", name, Hint(field)),
            };
        }
        else
        {
            // Inside the field, the first matching case wins. The guarded cases for a kind come
            // before its unguarded case, which takes every other phenomenon of that kind.
            switch (field.Kind)
            {
                case FieldKind.RadiationBelt when field.Phenomenon == "quark_star":
                    line = Loc.F("STRANGE STAR: {0} · radiation {1:0.0}/s through every layer · recharge at half",
                        name, effect.RadDpsFor(counters));
                    break;
                case FieldKind.RadiationBelt when field.Phenomenon == "static_chorus":
                    line = Loc.F("STATIC CHORUS: {0} · hull charge building · no recharge · keep clear of other ships", name);
                    break;
                case FieldKind.RadiationBelt when field.Phenomenon == "black_widow":
                    line = Loc.F("WIDOW'S WAKE: {0} · stripped matter {1:0.0}/s through every layer · recharge at half",
                        name, effect.RadDpsFor(counters));
                    break;
                case FieldKind.RadiationBelt:
                    line = Loc.F("RADIATION BELT: {0} · radiation {1:0.0}/s through every layer", name, effect.RadDpsFor(counters));
                    break;
                case FieldKind.Fountain:
                    line = Loc.F("THE FOUNTAIN: {0} · thrown outward {1:0.0} m/s², harder toward the middle · nothing gets in · {2}",
                        name, effect.Accel.Length, Loc.T("it only holds you out: no damage"));
                    break;
                case FieldKind.Seam when field.Phenomenon == "cosmic_string":
                    // The neighbour-shift note is appended only in the Core zone; the 30 s is a
                    // fixed figure passed into the text.
                    line = Loc.F("THE THREAD: {0} · contacts doubled · {1}", name, sensors)
                        + (effect.Zone == FieldZone.Core ? " · " + Loc.F("a jump started within {0:0} s of crossing is shifted to a neighbour", 30.0) : "");
                    break;
                case FieldKind.Seam when field.Phenomenon == "dimensional_tear":
                    line = Loc.F("DIMENSIONAL TEAR: {0} · glimpses of elsewhere: contacts doubled · a jump started here may misjump ({1:0}%), and farther than a seam's",
                            name, effect.Misjump * 100.0) + (effect.Zone == FieldZone.Core ? " · " + Loc.T("shields recharge at half") : "");
                    break;
                case FieldKind.Seam when field.Phenomenon == "polarity_line":
                    line = Loc.F("POLARITY LINE: {0} · readouts flip · {1}", name, sensors)
                        + (effect.Zone == FieldZone.Core ? " · " + Loc.T("locks dropping, lasers at 30%") : "");
                    break;
                case FieldKind.Ribs:
                    line = Loc.F("SHELL RIBS: {0} · plates the size of ships · hold still beside one to cut it · the star is dimmed on this side", name);
                    break;
                case FieldKind.Arc:
                    line = Loc.F("BROKEN RING: {0} · a landmark of the old makers", name);
                    break;
                case FieldKind.Ring:
                    line = Loc.F("DEAD RING: {0} · it routes nothing", name);
                    break;
                case FieldKind.Echo:
                    line = Loc.F("ECHO FIELD: {0} · contacts doubled · ships that passed are shown again, late · {1}", name, sensors);
                    break;
                case FieldKind.Lattice:
                    line = Loc.F("SINGING GLASS: {0} · shields ring and drain (a little lower each pass) · recharge {1:0}% · lasers at {2:0}%",
                        name, effect.Regen * 100.0, effect.Lasers * 100.0);
                    break;
                case FieldKind.Nebula when field.Phenomenon == "sentient_nebula":
                    line = Loc.F("THE WATCHER: {0} · it turns toward you · harmless · {1}", name, sensors);
                    break;
                case FieldKind.Nebula when field.Phenomenon == "ash_bloom":
                    line = Loc.F("ASH BLOOM: {0} · spores in the seams {1:0.0}/s through every layer · {2}", name, effect.RadDpsFor(counters), sensors);
                    break;
                case FieldKind.Nebula when field.Variant is { Authored: false } variant:
                    line = NebulaLine(variant, name, effect, counters, sensors, armourAndHull);
                    break;
                case FieldKind.Nebula:
                    line = Loc.F("{0}: drag {1:0.00}/s · {2}", name, effect.Drag, sensors)
                        + (effect.ShieldDps > 0 ? " · " + Loc.F("shields burning {0:0.0}/s", effect.ShieldDps) : "");
                    break;
                case FieldKind.NullZone when field.Phenomenon == "wrong_dark":
                    line = Loc.F("THE WRONG DARK: {0} · no starlight · blind · no jumps from here", name);
                    break;
                case FieldKind.NullZone:
                    line = Loc.F("DEAD AIR: {0} · no shield recharge · lasers at half · no jumps from here", name);
                    break;
                case FieldKind.TimePocket when field.Phenomenon == "slow_hour":
                    line = Loc.F("THE SLOW HOUR: {0} · local time {1:0}% · your clock will not agree with the station's",
                        name, effect.TimeRate * 100.0);
                    break;
                // The cooldown arithmetic appears only when anomaly is at least 1 and the rate is
                // positive, which keeps 15/rate finite. Example: TimeRate 0.5 shows 50%, a 15 s
                // cooldown taking 30 s and a 10 s charge taking 20 s.
                case FieldKind.TimePocket when anomaly >= 1 && effect.TimeRate > 0:
                    line = Loc.F("SLOW WATER: {0} · local time {1:0}% · a 15 s cooldown takes {2:0} s here, a 10 s charge {3:0} s",
                        name, effect.TimeRate * 100.0, 15.0 / effect.TimeRate, 10.0 / effect.TimeRate);
                    break;
                case FieldKind.TimePocket:
                    line = Loc.F("SLOW WATER: {0} · recharge and cooldowns at {1:0}%", name, effect.TimeRate * 100.0);
                    break;
                case FieldKind.Flare when field.Phenomenon == "recurrent_nova":
                    line = Loc.F("NOVA WAVE: {0} · thrown outward · radiation {1:0.0}/s", name, effect.RadDpsFor(counters));
                    break;
                case FieldKind.Flare:
                    line = Loc.F("FLARE WAVE: {0} · pushed outward · radiation {1:0.0}/s", name, effect.RadDpsFor(counters));
                    break;
                // Aftershock is tested before the giant flare, so when both hold the aftershock
                // line wins.
                case FieldKind.Magnetar when field.AftershockAt(tick).Item1:
                    line = Loc.F("AFTERSHOCK: {0} · shields draining {1:0.0}/s, no recharge", name, effect.ShieldDpsFor(counters));
                    break;
                case FieldKind.Magnetar when field.GiantFlaring(tick):
                    line = Loc.F("GIANT FLARE: {0} · shields draining {1:0.0}/s, no recharge · radiation {2:0.0}/s",
                        name, effect.ShieldDpsFor(counters), effect.RadDpsFor(counters));
                    break;
                case FieldKind.Magnetar:
                    line = Loc.F("MAGNETAR FIELD: {0} · shields draining {1:0.0}/s · lasers at {2:0}% · {3}",
                        name, effect.ShieldDpsFor(counters), effect.Lasers * 100.0, sensors);
                    break;
                case FieldKind.Eclipse when effect.Zone == FieldZone.Core:
                    line = Loc.F("THE DEAD HOUR: {0} · the light is gone · {1}", name, sensors);
                    break;
                case FieldKind.Eclipse:
                    line = Loc.F("THE GLARE: {0} · shields burning {1:0.0}/s near the pair", name, effect.ShieldDpsFor(counters));
                    break;
                case FieldKind.Tube:
                    line = Loc.F("FLUX TUBE: {0} · radiation {1:0.0}/s · current {2:0.0} m/s² toward the giant",
                        name, effect.RadDpsFor(counters), effect.Accel.Length);
                    break;
                case FieldKind.Spear:
                    line = Loc.F("IN THE SPEAR: {0} · thrown along the jet · radiation {1:0.0}/s", name, effect.RadDpsFor(counters));
                    break;
                case FieldKind.Gate:
                    line = Loc.F("SHIFTING GATE: {0} · the mouth is open · {1}", name, sensors);
                    break;
                case FieldKind.CometTail:
                    // The note on tail activity is appended only when the Drag counter is below 1.
                    line = Loc.F("{0}: drag {1:0.00}/s · hidden, {2}", name, effect.DragFor(counters), sensors)
                        + (counters.Drag < 1 ? " · " + (PoolSite.TailActive(field, tick) ? Loc.T("tail active") : Loc.T("tail quiet")) : "");
                    break;
                case FieldKind.IonStorm:
                    line = Loc.F("ION STORM: {0} · shields draining {1:0.0}/s, no recharge · {2}", name, effect.ShieldDps, sensors);
                    break;
                case FieldKind.Blastwall:
                    line = Loc.F("BLASTWALL: {0} · pushed outward · shields burning {1:0.0}/s", name, effect.ShieldDps);
                    break;
                case FieldKind.Eddy:
                    line = Loc.F("WHIRLPOOL: {0} · sideways current {1:0.0} m/s²", name, effect.Accel.Length);
                    break;
                case FieldKind.Beam:
                    line = Loc.F("IN THE BEAM: {0} · radiation {1:0.0}/s through every layer · get across", name, effect.RadDpsFor(counters));
                    break;
                case FieldKind.Lens:
                    line = Loc.F("LENS: {0} · contacts may be doubled or displaced; a deep scan resolves them", name);
                    break;
                // Every remaining kind, including seam phenomena not named above, reads as a
                // seam's misjump line.
                default:
                    line = Loc.F("SEAM: {0} · a jump started here may misjump ({1:0}%)", name, effect.Misjump * 100.0)
                        + (effect.Zone == FieldZone.Core ? " · " + Loc.T("shields recharge at half") : "");
                    break;
            }
            // Storms, shells, null zones, beams and flares always read as danger; seams and rings when raging.
            if (field.Kind is FieldKind.IonStorm or FieldKind.Blastwall or FieldKind.NullZone
                    or FieldKind.Beam or FieldKind.Magnetar or FieldKind.Flare
                || ((field.Kind is FieldKind.Seam or FieldKind.RadiationBelt) && effect.Zone == FieldZone.Core)) { colour = Danger; }
            // A generated nebula wears its family's colour, emphasised at the core.
            if (field.Kind == FieldKind.Nebula && field.Variant is { Authored: false } volume)
            {
                colour = FamilyColour(volume);
                emphasis = effect.Zone == FieldZone.Core;
            }
        }
        // A volume gets a small colour glyph at the left of the slab, echoing the map/radar diamond,
        // so the HUD and the map agree which colour is which.
        var glyphFamily = field.Kind == FieldKind.Nebula && field.Variant is { Authored: false } nebula
            ? (NebulaFamily?)nebula.Family : null;
        // The glyph reserves a square one line high plus 8 px at scale. That width is added both
        // to the slab and to the text's left offset, so the text clears the glyph.
        float marker = glyphFamily is null ? 0 : (font.LineHeight + 8 * ui.Scale);
        float width = font.Measure(line) + 32 * ui.Scale + marker;
        var slab = new UiRect((ui.Width - width) / 2, y, width, font.LineHeight + 14 * ui.Scale);
        ui.Draw.Rect(slab, DrawList.WithAlpha(MapPalette.CardBack, 0.85f));
        ui.Draw.Border(slab, MathF.Max(1f, MathF.Round(ui.Scale)) * (colour == Danger || emphasis ? 2 : 1), colour);
        // The glyph is centred vertically in the slab, half a line in from the left padding, in
        // the same colour as the text.
        if (glyphFamily is { } colourFamily)
            NebulaGlyphs.Draw(ui.Draw, colourFamily, new Vector2(slab.X + 16 * ui.Scale + font.LineHeight * 0.5f,
                slab.Y + (font.LineHeight + 14 * ui.Scale) / 2), font.LineHeight * 0.42f, colour, MathF.Max(1.4f, 1.6f * ui.Scale));
        ui.Draw.Text(font, slab.X + 16 * ui.Scale + marker, slab.Y + 7 * ui.Scale, line, colour);
        // The result is the sampled zone (Near or Core), not the field kind.
        return effect.Zone;
    }

    /// <summary>Outlines each null zone and, from inside one, draws a line to the nearest way out with its distance.</summary>
    public static void DrawAnomalies(UiContext ui, UiFont font, in SpaceCamera camera,
        IReadOnlyList<SpaceField> zones, Vec2 ship)
    {
        // Every null zone is outlined whether or not the ship is inside. The exit line and its
        // label appear only from inside, and only when both ends project to the screen.
        float warn = MathF.Max(1f, ui.Scale);
        foreach (var field in zones)
        {
            if (field.Kind != FieldKind.NullZone) continue;
            Ring(ui, camera, field.Centre, field.Radius, DrawList.WithAlpha(Caution, 0.75f), 1.4f * warn, true);
            if (NearestJumpPoint(field, ship) is not { } jumpPoint) continue;
            if (camera.ProjectPlane(ship.X, ship.Y) is not { } from) continue;
            if (camera.ProjectPlane(jumpPoint.X, jumpPoint.Y) is not { } to) continue;
            ui.Draw.Line(from, to, 2 * warn, DrawList.WithAlpha(MapPalette.Safe, 0.85f));
            // The label sits just right of the exit point, centred on it vertically, with the
            // distance in kilometres.
            ui.Draw.Text(font, to.X + 6 * warn, to.Y - font.LineHeight / 2,
                Loc.F("jump point {0:0.0} km", (jumpPoint - ship).Length / 1000), MapPalette.Safe);
        }
    }

    /// <summary>The nearest point just outside a null zone, straight out from the ship; null when the
    /// ship is not inside it.</summary>
    public static Vec2? NearestJumpPoint(SpaceField nullZone, Vec2 ship)
    {
        var offset = ship - nullZone.Centre;
        double distance = offset.Length;
        // On the boundary or outside it (distance ≥ Radius) there is nothing to escape from, so
        // the result is null.
        if (distance >= nullZone.Radius) return null;
        // At the exact centre every direction is equally near, so (0, 1) is used.
        var direction = distance > 1e-6 ? offset * (1 / distance) : new Vec2(0, 1);
        // The point lies one metre past the radius, so it is strictly outside. Example: with
        // Radius 5000 and the ship 3000 m from the centre along +x, the point is 5001 m along +x,
        // 2001 m from the ship.
        return nullZone.Centre + direction * (nullZone.Radius + 1);
    }
    /// <summary>
    /// One family colour serves the slab, its border and the glyph, so the HUD matches the map
    /// diamond; Notice is the second argument NebulaGlyphs.Colour receives.
    /// </summary>
    private static uint FamilyColour(NebulaVariant v) => NebulaGlyphs.Colour(v, Notice);
    // A generated nebula's effects, term by term, each read through the ship's counters.
    private static string NebulaLine(NebulaVariant v, string name, in FieldEffect e,
        HazardResist counters, string sensors, double armourAndHull = 0)
    {
        // Each effect term is listed only while it is active, in a fixed order, then joined with '
        // · '. The sensor reading is always appended last, so the detail is never empty.
        var parts = new List<string>();
        if (e.DragFor(counters) > 0.005) parts.Add(Loc.F("drag {0:0.00}/s", e.DragFor(counters)));
        // A glowing burn and a drain share the same counter-adjusted shield figure; when both are
        // present, only the burn is named.
        if (e.GlowDps > 0) parts.Add(Loc.F("shields burning {0:0.0}/s", e.ShieldDpsFor(counters)));
        else if (e.DrainDps > 0) parts.Add(Loc.F("shields drained {0:0.0}/s", e.ShieldDpsFor(counters)));
        if (e.Regen < 1) parts.Add(Loc.F("recharge {0:0}%", e.Regen * 100));
        if (e.RadDps > 0) parts.Add(Loc.F("spores {0:0.0}/s through every layer", e.RadDpsFor(counters)));
        // The corrosion clock divides the remaining armour and hull by the counter-adjusted
        // corrosion rate, with the rate floored at 1e-6 against division by zero. Example: 300
        // points at 2.5/s reads 120 s.
        if (e.CorrodeDps > 0) parts.Add(Loc.F("ARMOUR AND HULL eaten {0:0.00}/s · shields safe", e.CorrodeDpsFor(counters)));
        // The clock reads only while armour and hull are left.
        if (e.CorrodeDps > 0 && counters.CorrosionClock && armourAndHull > 0)
            parts.Add(Loc.F("armour and hull last {0:0} s", armourAndHull / Math.Max(1e-6, e.CorrodeDpsFor(counters))));
        if (e.HeatDps > 0) parts.Add(Loc.F("HEAT {0:0.0}/s, shields first", e.HeatDpsFor(counters)));
        // The term for slowed guns and recharge needs both a variant cycle below 1 and a local
        // time rate below 1.
        if (v.Effect.Cycle < 1 && e.TimeRate < 1) parts.Add(Loc.F("guns and recharge {0:0}%", e.TimeRate * 100));
        if (e.Lasers < 1) parts.Add(Loc.F("lasers {0:0}%", e.Lasers * 100));
        if (e.Misjump > 0) parts.Add(Loc.F("misjumps {0:0}%", e.Misjump * 100));
        if (e.NoJump) parts.Add(Loc.T("no jump start here"));
        if (e.Lensing > 0) parts.Add(Loc.T("ghost contacts"));
        if (e.Ink > 0) parts.Add(Loc.T("cloaks stronger"));
        parts.Add(sensors);
        string detail = string.Join(" · ", parts);
        // The header depends on the shroud form, and a full shroud also shows its sector-wide
        // strength share as a percent. The family name is localised, then uppercased.
        return v.Shroud switch
        {
            ShroudForm.Full =>
                Loc.F("SHROUDED IN {0} GAS: {1} · the whole sector, {2:0}% strength · {3}",
                    Loc.T(NebulaFamilies.Name(v.Family)).ToUpperInvariant(), name, v.ShroudShare * 100, detail),
            ShroudForm.Core =>
                Loc.F("DENSE CORE OF THE {0} SHROUD: {1} · {2}",
                    Loc.T(NebulaFamilies.Name(v.Family)).ToUpperInvariant(), name, detail),
            ShroudForm.Bank =>
                Loc.F("{0} BANK: {1} · {2}", Loc.T(NebulaFamilies.Name(v.Family)).ToUpperInvariant(), name, detail),
            _ => Loc.F("{0} NEBULA: {1} · {2}", Loc.T(NebulaFamilies.Name(v.Family)).ToUpperInvariant(), name, detail),
        };
    }

    /// <summary>What a generated nebula of each family does to a ship inside it.</summary>
    private static string FamilyHint(NebulaFamily f) => f switch
    {
        NebulaFamily.Ink => Loc.T("drag and blind sensors inside; ships hide in it"),
        NebulaFamily.Emission => Loc.T("drag and shield burn inside"),
        NebulaFamily.Static => Loc.T("shields drained and slow to recharge inside"),
        NebulaFamily.Caustic => Loc.T("eats armour and hull inside; shields hold"),
        NebulaFamily.Spore => Loc.T("spores through every layer inside"),
        NebulaFamily.Fog => Loc.T("guns fouled, jumps may misjump, no jump start at the core"),
        NebulaFamily.Veil => Loc.T("blind sensors and ghost contacts inside; no damage"),
        NebulaFamily.Pyre => Loc.T("heat through every layer inside; guns and recharge slow; heat sinks help"),
        _ => Loc.T("rings of drag inside, with clear gaps between them"),
    };

    /// <summary>One line on what a field does, for the warning before the ship reaches it.</summary>
    private static string Hint(SpaceField f) => f.Kind switch
    {
        FieldKind.Nebula when f.Variant is { Authored: false } v => FamilyHint(v.Family),
        FieldKind.Nebula => f.Phenomenon switch
        {
            "sentient_nebula" => Loc.T("a thin cloud that turns toward ships; it harms nothing"),
            "glowing_nebula" => Loc.T("drag and shield burn inside"),
            "ash_bloom" => Loc.T("spores find the hull seams inside"),
            _ => Loc.T("drag and blind sensors inside"),
        },
        FieldKind.NullZone => f.Phenomenon == "wrong_dark"
            ? Loc.T("no starlight inside: blind, no jumps")
            : Loc.T("no shield recharge, weak lasers, no jumps inside"),
        FieldKind.TimePocket => f.Phenomenon == "slow_hour"
            ? Loc.T("your clock will lose time inside")
            : Loc.T("local time runs slow inside"),
        FieldKind.Seam => f.Phenomenon switch
        {
            "polarity_line" => Loc.T("readouts flip and locks drop on the line"),
            "cosmic_string" => Loc.T("contacts doubled near the thread; a jump started soon after crossing it is shifted"),
            "dimensional_tear" => Loc.T("misjump risk near the crack, reaching farther than a seam's; glimpses of elsewhere"),
            _ => Loc.T("misjump risk near the crack"),
        },
        FieldKind.RadiationBelt => f.Phenomenon switch
        {
            "static_chorus" => Loc.T("hull charge builds in the ring and arcs between ships"),
            "black_widow" => Loc.T("stripped matter: radiation through every layer"),
            "quark_star" => Loc.T("radiation through every layer in the ring; recharge at half"),
            _ => Loc.T("radiation through every layer inside the ring"),
        },
        FieldKind.Fountain => Loc.T("a push outward that grows toward the middle: nothing gets in"),
        FieldKind.Ribs => Loc.T("old shell plates: sensor clutter; hold still beside one to cut it"),
        FieldKind.Arc => Loc.T("a landmark of the old makers"),
        FieldKind.Ring => Loc.T("a dead ring of the old gates"),
        FieldKind.Echo => Loc.T("contacts doubled; ships that passed are shown again, late"),
        FieldKind.Lattice => Loc.T("a crystal lattice: shields ring and drain, guns foul"),
        FieldKind.CometTail => Loc.T("drag inside the tail"),
        FieldKind.Eddy => Loc.T("a sideways current inside"),
        FieldKind.Magnetar => Loc.T("shields drop and electronics fail near the star"),
        FieldKind.Lens => Loc.T("contacts doubled or displaced inside"),
        FieldKind.Tube => Loc.T("radiation and a current toward the giant inside"),
        _ => "",
    };

    /// <summary>
    /// Seconds until a moving front reaches the ship, for the Near lines. A storm front uses the
    /// ship's distance along the front normal beyond the front's offset; a shell uses the radial
    /// distance beyond its radius. Both subtract the field's Length, divide by Speed and floor at
    /// zero, and a field with neither gives 0. Example: 9000 m along the normal, offset 5000,
    /// Length 1000 and Speed 200 give 15 s.
    /// </summary>
    private static double Arrival(SpaceField field, Vec2 ship, long tick)
    {
        if (field.StormFront(tick) is (var normal, var offset))
            return Math.Max(0, (ship - field.Centre).X * normal.X + (ship - field.Centre).Y * normal.Y - offset - field.Length) / field.Speed;
        return field.ShellRadius(tick) is { } r ? Math.Max(0, (ship - field.Centre).Length - r - field.Length) / field.Speed : 0;
    }

    /// <summary>Seconds until the soonest beam sweep reaches the ship; infinity with no beam here.</summary>
    public static double BeamEta(IReadOnlyList<SpaceField> zones, Vec2 ship, long tick)
    {
        // Starting at infinity means an empty list, or one without a beam, returns infinity.
        double soonest = double.PositiveInfinity;
        foreach (var f in zones)
            if (f.Kind == FieldKind.Beam) soonest = Math.Min(soonest, f.BeamEta(ship, tick));
        return soonest;
    }

    /// <summary>
    /// Worst hazard level any well, star or field here implies, 0 calm to 3 raging.
    /// Beams are the steepest; nothing here is hidden.
    /// </summary>
    public static int Level(IReadOnlyList<GravityWell> wells, IReadOnlyList<StarBody> stars,
        IReadOnlyList<SpaceField> zones, Vec2 ship, double ownAcceleration, long tick,
        IReadOnlyList<Body>? bodies = null)
    {
        // Each source can only raise the level, so the result is the maximum over the well zone,
        // its jet, the star and the field.
        int level = 0;
        var (wZone, well, _) = GravityWell.Worst(wells, ship, ownAcceleration);
        level = Math.Max(level, wZone switch { WellZone.Proximity => 1, WellZone.Tidal => 2, WellZone.NoReturn or WellZone.Horizon => 3, _ => 0 });
        // Jet timing counts only for the single worst well that Worst returned.
        if (well is not null)
        {
            double eta = well.JetEta(ship, tick);
            level = Math.Max(level, eta == 0 ? 3 : eta < 10 ? 3 : eta < 30 ? 2 : 0); // live jet or under 10 s: raging; under 30 s: danger
        }
        var (hZone, _, _) = StarBody.Worst(stars, ship);
        level = Math.Max(level, hZone switch { HeatZone.Glare => 1, HeatZone.Extreme => 2, HeatZone.Critical => 3, _ => 0 });
        // Only the one field the sampler picks is rated. The listed hazard kinds give 1 when Near
        // and 2 inside; a beam gives 2 when Near and 3 inside.
        if (zones.Count > 0)
        {
            var effect = SpaceFields.Sample(zones, ship, tick, bodies);
            if (effect.Zone != FieldZone.None && effect.Field is { } f
                && f.Kind is FieldKind.IonStorm or FieldKind.Blastwall or FieldKind.NullZone or FieldKind.Seam
                    or FieldKind.Magnetar or FieldKind.Flare or FieldKind.RadiationBelt)
                level = Math.Max(level, effect.Zone == FieldZone.Near ? 1 : 2);
            if (effect.Field is { Kind: FieldKind.Beam })
                level = Math.Max(level, effect.Zone == FieldZone.Near ? 2 : 3);
        }
        return level;
    }

    /// <summary>
    /// Where the dominant hazard's source lies, for the edge arrow: the well, star, storm point, beam or
    /// ring centre responsible, its danger level (1 notice, 2 danger, 3 raging), and its distance. Picks
    /// the worst candidate by level, the first offered on ties; null while the ship is calm.
    /// </summary>
    public static (Vec2 Origin, int Level, double Distance)? Source(
        IReadOnlyList<GravityWell> wells, IReadOnlyList<StarBody> stars, IReadOnlyList<SpaceField> zones,
        Vec2 ship, double ownAcceleration, long tick, IReadOnlyList<Body>? bodies = null)
    {
        (Vec2 Origin, int Level, double Distance)? best = null;
        // Offer keeps a candidate only when its level is above 0 and strictly above the current
        // best, so on equal levels the first offered wins: well, then jet, then star, then field.
        // The stored distance runs from the source point to the ship.
        void Offer(Vec2 from, int level) { if (level > 0 && !(best is { } b && b.Level >= level)) best = (from, level, (from - ship).Length); }
        var (wZone, well, _) = GravityWell.Worst(wells, ship, ownAcceleration);
        if (well is not null)
        {
            var from = well.Centre;
            int level = wZone switch { WellZone.Proximity => 1, WellZone.Tidal => 2, WellZone.NoReturn or WellZone.Horizon => 3, _ => 0 };
            Offer(from, level);
            // A jet due within 30 s offers the well centre again, at 2, or 3 under 10 s. Since
            // Offer needs a strictly higher level, it only matters when the jet outranks the
            // well's own zone.
            if (well.JetEta(ship, tick) is var eta && eta < 30) Offer(well.Centre, eta < 10 ? 3 : 2);
        }
        var (hZone, star, _) = StarBody.Worst(stars, ship);
        if (star is not null)
        {
            var from = star.Centre;
            int level = hZone switch { HeatZone.Glare => 1, HeatZone.Extreme => 2, HeatZone.Critical => 3, _ => 0 };
            Offer(from, level);
        }
        if (zones.Count > 0)
        {
            var effect = SpaceFields.Sample(zones, ship, tick, bodies);
            if (effect.Zone != FieldZone.None && effect.Field is { } f)
            {
                int level = f.Kind == FieldKind.Beam ? (effect.Zone == FieldZone.Near ? 2 : 3)
                    : f.Kind is FieldKind.IonStorm or FieldKind.Blastwall or FieldKind.NullZone or FieldKind.Seam or FieldKind.Magnetar or FieldKind.Flare or FieldKind.RadiationBelt
                    ? (effect.Zone == FieldZone.Near ? 1 : 2) : 0;
                // For a field, the arrow points at an origin that depends on its kind rather than
                // always at its centre.
                if (level > 0) Offer(Origin(f, ship, tick, bodies), level);
            }
        }
        return best;
    }
    private static Vec2 Origin(SpaceField f, Vec2 ship, long tick, IReadOnlyList<Body>? bodies)
    {
        switch (f.Kind)
        {
            case FieldKind.IonStorm when f.StormFront(tick) is (var normal, _):
                // For a storm, the origin is a point 2000 m from the ship against the front
                // normal; the front's offset is not used.
                return ship - normal * 2000;
            case FieldKind.Beam:
                // The beam's centre line where the ship projects onto it.
                int angle = f.BeamAngle(tick); var dir = new Vec2(FixedAngle.Cos(angle), FixedAngle.Sin(angle));
                var offset = ship - f.Centre; double along = offset.X * dir.X + offset.Y * dir.Y; return f.Centre + dir * along;
            case FieldKind.RadiationBelt:
                return f.CentreAt(bodies);
            case FieldKind.Seam:
                var rel = ship - f.Centre;
                // The ship's projection onto the seam's axis is clamped to ±Length around the
                // centre, so past an end the arrow points at that end.
                return f.Centre + f.Axis * Math.Clamp(rel.X * f.Axis.X + rel.Y * f.Axis.Y, -f.Length, f.Length);
            default:
                return f.Centre;
        }
    }

    /// <summary>
    /// An arrow at the screen edge toward the dominant hazard's source while it is off screen, sized and
    /// coloured by its level and labelled with its distance.
    /// </summary>
    public static void DrawArrow(UiContext ui, UiFont font, in SpaceCamera camera,
        (Vec2 Origin, int Level, double Distance)? source, Vec2 ship, double time)
    {
        // Nothing is drawn while calm, or when the ship itself does not project.
        if (source is not var (origin, lvl, dist)) return;
        if (camera.ProjectPlane(ship.X, ship.Y) is not { } sp) return;
        float w = ui.Width, h = ui.Height, warn = MathF.Max(1f, ui.Scale);
        float margin = 40 * warn;
        var sourceS = camera.ProjectPlane(origin.X, origin.Y);
        // The margin is 40 px at scale; a source inside that inset rectangle needs no arrow.
        if (sourceS is { } p && p.X > margin && p.X < w - margin && p.Y > margin && p.Y < h - margin)
            return; // the source is on screen: the world shows it, no edge pointer needed
        // A source at the ship's own position has no direction.
        var d = origin - ship; double len = d.Length; if (len < 1e-6) return;
        // Toward the source's own screen point when it projects, else a point 100 m along the true direction.
        if ((sourceS ?? camera.ProjectPlane(ship.X + d.X / len * 100, ship.Y + d.Y / len * 100)) is not { } targetS) return;
        var dirScreen = targetS - sp; if (dirScreen.LengthSquared() < 1e-6f) return;
        dirScreen = Vector2.Normalize(dirScreen);
        var c = new Vector2(w / 2, h / 2);
        // These are the distances from the screen centre, along the direction, to the inset
        // rectangle's side and top or bottom edges; the smaller one is where the ray leaves.
        // Example: on 1920×1080 with margin 40 and direction (0.8, 0.6), tx = 920/0.8 = 1150 and
        // ty = 500/0.6 ≈ 833. The tip then lands at about (1627, 1040) on the bottom inset. The
        // ray starts from the screen centre, not the ship's screen point.
        float tx = dirScreen.X != 0 ? (w / 2 - margin) / MathF.Abs(dirScreen.X) : float.PositiveInfinity;
        float ty = dirScreen.Y != 0 ? (h / 2 - margin) / MathF.Abs(dirScreen.Y) : float.PositiveInfinity;
        var tip = c + dirScreen * MathF.Min(tx, ty);
        // The arrow grows 6 px per level, from 20 px at level 1 to 32 px at level 3, times the
        // scale. Level 3 drops to 0.45 alpha on even quarter seconds.
        float size = (14f + 6f * lvl) * warn;
        uint col = lvl >= 3 ? Critical : lvl == 2 ? Danger : Caution;
        if (lvl >= 3 && ((int)(time * 4) & 1) == 0) col = DrawList.WithAlpha(col, 0.45f);
        var perp = new Vector2(-dirScreen.Y, dirScreen.X);
        var back = tip - dirScreen * size;
        ui.Draw.ConvexFill(stackalloc[] { tip, back + perp * (size * 0.55f), back - perp * (size * 0.55f) }, col);
        // Under 1000 m the label is whole metres; from 1000 m on it is kilometres with one
        // decimal.
        string lbl = dist >= 1000 ? Loc.F("{0:0.0} km", dist / 1000) : Loc.F("{0:0} m", dist);
        // The label sits behind the arrowhead, about a line further toward the screen centre, and
        // is centred on that point.
        var labelAt = back - dirScreen * (font.LineHeight * 0.9f);
        ui.Draw.Text(font, labelAt.X - font.Measure(lbl) / 2, labelAt.Y - font.LineHeight / 2, lbl, col);
    }

    /// <summary>Where the ship→target line exits the play area, as a screen point plus the outward unit
    /// direction there; null when the target is already on screen or coincides with the ship.</summary>
    private static (Vector2 Edge, Vector2 Direction)? EdgeToward(UiContext ui, in SpaceCamera camera, Vec2 from, Vec2 ship, float margin)
    {
        // Uses the same edge search as DrawArrow, but returns the result instead of drawing, so
        // DrawSignal can use its own margin and shape.
        if (camera.ProjectPlane(ship.X, ship.Y) is not { } sp) return null;
        float w = ui.Width, h = ui.Height;
        var target = camera.ProjectPlane(from.X, from.Y);
        if (target is { } p && p.X > margin && p.X < w - margin && p.Y > margin && p.Y < h - margin)
            return null; // the thing is on screen: the world shows it, no edge pointer needed
        var d = from - ship; double len = d.Length; if (len < 1e-6) return null;
        if ((target ?? camera.ProjectPlane(ship.X + d.X / len * 100, ship.Y + d.Y / len * 100)) is not { } t) return null;
        var dir = t - sp; if (dir.LengthSquared() < 1e-6f) return null;
        dir = Vector2.Normalize(dir);
        var c = new Vector2(w / 2, h / 2);
        float tx = dir.X != 0 ? (w / 2 - margin) / MathF.Abs(dir.X) : float.PositiveInfinity;
        float ty = dir.Y != 0 ? (h / 2 - margin) / MathF.Abs(dir.Y) : float.PositiveInfinity;
        // Returns the screen-edge point and the unit screen direction there.
        return (c + dir * MathF.Min(tx, ty), dir);
    }

    /// <summary>
    /// Point at one of this system's extra periodic signals when it is off screen, like the hazard arrow
    /// but in signal colour and with the signal's name: the reason to go looking in a direction the ship
    /// is not facing.
    /// </summary>
    public static void DrawSignal(UiContext ui, UiFont font, in SpaceCamera camera, SignalSite signal, Vec2 ship, long tick, bool scanned)
    {
        // Nothing is drawn while the signal is not pulsing at this tick.
        if (!signal.PulsingAt(tick)) return;
        var warn = MathF.Max(1f, ui.Scale);
        // This margin, 64 px at scale, is wider than the hazard arrow's 40.
        if (EdgeToward(ui, camera, signal.Position, ship, 64 * warn) is not var (edge, dir)) return;
        // Each pulse fades as it goes, so a steady arrow still reads.
        float age = (float)((tick - signal.NextPulse(tick)) / (double)signal.PulseTicks);
        uint colour = DrawList.WithAlpha(SignalColour, 1 - 0.7f * age);
        var perp = new Vector2(-dir.Y, dir.X);
        float size = 16 * warn;
        var back = edge - dir * size;
        // An open chevron: two strokes meet at the edge point, with their back ends spread 0.6 of
        // the size to each side.
        ui.Draw.Polyline(stackalloc Vector2[] { back + perp * size * 0.6f, edge, back - perp * size * 0.6f }, 2.2f * warn, colour);
        // Without a scan the signal stays unnamed.
        string named = scanned ? Loc.T("Periodic signal (\"tick\")") : Loc.T("Unknown signal");
        var at = back - dir * (font.LineHeight * 1.1f);
        ui.Draw.Text(font, at.X - font.Measure(named) / 2, at.Y - font.LineHeight / 2, named, colour);
    }

    /// <summary>
    /// The visitor from outside, when within 4 km: distance and time left, and with a deep scan whether it
    /// carries a core.
    /// </summary>
    public static void DrawStranger(UiContext ui, UiFont font, Stranger visitor, Vec2 at, Vec2 ship, long orbitTick, bool scanned, bool deep, float y)
    {
        double distance = (at - ship).Length;
        if (distance > 4000) return; // a whole other scene away: not this room's news
        // Ticks until the stranger leaves, floored at zero, become whole seconds through integer
        // division by the sim tick rate. Example: 5430 s shows as 1 h 30 m.
        long left = Math.Max(0, visitor.Leaves - orbitTick) / SimConstants.SimulationTickHz;
        var named = scanned
            ? Loc.F("A STRANGER: {0:0.0} km · from another star, tumbling, unlit · gone in {1} h {2:00} m",
                distance / 1000, left / 3600, left % 3600 / 60)
            : Loc.F("{0}: {1:0.0} km · moving slowly across the system",
                PhenomenonKnowledge.UnknownLabel(ScanCategory.SmallBodies), distance / 1000);
        // The core note is appended whenever a deep scan is present, even when the stranger itself
        // is unscanned.
        if (deep) named += " · " + (visitor.HasCore
            ? Loc.F("a Visitor Core inside, about {0:0} u", visitor.CoreUnits)
            : Loc.T("no core"));
        float width = font.Measure(named) + 32 * ui.Scale;
        var slab = new UiRect((ui.Width - width) / 2, y, width, font.LineHeight + 12 * ui.Scale);
        ui.Draw.Rect(slab, DrawList.WithAlpha(MapPalette.CardBack, 0.8f));
        ui.Draw.Border(slab, MathF.Max(1f, MathF.Round(ui.Scale)), DrawList.WithAlpha(SignalColour, 0.7f));
        ui.Draw.Text(font, slab.X + 16 * ui.Scale, slab.Y + 6 * ui.Scale, named, Theme.Text);
    }

    private static void Ring(UiContext ui, in SpaceCamera camera, Vec2 centre, double radius, uint colour, float width, bool dashed)
    {
        // 96 segments make a full turn, and the loop runs to 96 inclusive so the last point
        // repeats the first and closes the ring. Dashed mode draws only segments ending on an even
        // index, 48 of the 96. A point that fails to project clears prev, so both segments
        // touching it are skipped.
        const int segments = 96;
        Span<Vector2> points = stackalloc Vector2[2];
        Vector2? prev = null;
        for (int i = 0; i <= segments; i++)
        {
            double a = i * Math.Tau / segments;
            var p = camera.ProjectPlane(centre.X + Math.Cos(a) * radius, centre.Y + Math.Sin(a) * radius);
            if (p is { } current && prev is { } before)
                if (!dashed || i % 2 == 0) { points[0] = before; points[1] = current; ui.Draw.Polyline(points, width, colour); }
            prev = p;
        }
    }
}
