using System.Numerics;
using So.ClientCore;
using So.Sim;
using So.Sim.Flight;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>
/// The screen-space heads-up display. Every element is routed through a <see cref="UiContext"/>
/// so it shares the settings layer's scale and text-visibility options — the HUD is resizable and
/// can hide its text like any other panel.
///
/// The HUD is pure presentation: it reads the simulation and the near-ship catalogue and draws.
/// Anything the player can act on (currently the flight-tuning widget) reports an intent the client
/// then applies, so the renderer never mutates simulation state.
/// </summary>
internal sealed partial class Hud
{
    /// <summary>
    /// Each waypoint is marked where it is: a spot gets a diamond and its name while in view, an
    /// approach ring pulses about it when asked for, and while off screen it points, so its marker
    /// can be found again.
    /// </summary>
    private void DrawWaypoints(UiContext ui, HudFrame f)
    {
        // Nothing is drawn when there are no waypoints or when the radar is hidden.
        if (f.Waypoints.Count == 0 || f.Flags.HasFlag(HudFlags.HideRadar)) return;

        float s = ui.Scale;
        Vector2 ship = f.ToScreen(f.Position);
        uint colour = WaypointColour;
        foreach (HudWaypoint point in f.Waypoints)
        {
            Vector2 where = f.ToScreen(point.Position);
            // The waypoint's radius in screen pixels.
            float half = (float)(point.Radius * f.PixelsPerMetre);
            if (point.Body != 0)
            {
                // A body is placed and sized by what the player sees of it on screen, not by
                // its raw position and radius.
                Body? planet = StationBody(f.Bodies, point.Body);
                (Vector2, float)? seen = planet is { } p ? f.BodyOnScreen?.Invoke(p) : null;
                // The raw placement stays if the body is not found, BodyOnScreen is unset, or it
                // returns null.
                if (seen is var (where2, half2)) { where = where2; half = half2; }
            }

            // True when any part of the marker's box overlaps the screen, not only its centre.
            bool within = where.X + half > 0 && where.X - half < ui.Width
                       && where.Y + half > 0 && where.Y - half < ui.Height;

            /// <summary>
            /// An approach ring pulsing about the marker, so the player sees both the point and the
            /// window around it.
            /// </summary>
            if (point.Ring && half > 4f * s)
            {
                // Opacity swings between 0.2 and 0.9 at 3 radians per second.
                float beat = 0.55f + 0.35f * MathF.Sin((float)f.Time * 3f);
                ui.Draw.Ring(where, half, 2f * s, DrawList.WithAlpha(colour, beat));
                ui.Draw.Ring(where, half + 6f * s, 1f * s, DrawList.WithAlpha(colour, beat * 0.4f));
            }

            if (within)
            {
                /// <summary>
                /// A body names itself elsewhere; only a bare spot gets a diamond and its name here.
                /// </summary>
                if (point.Body == 0)
                {
                    Diamond(ui, where, 6f * s, colour);

                    string text = point.Name.ToUpperInvariant();
                    ui.Label(_tiny, where.X - _tiny.Measure(text) / 2f, where.Y + 9f * s, text, colour);
                }
            }
            else if (point.Arrow)
            {
                // Distance is to the rim, clamped at zero, so it reads 0 once inside the radius.
                EdgeArrow(ui, ship, where, 58f * s, colour,
                          FormatDistance(Math.Max(0, (point.Position - f.Position).Length - point.Radius)), diamond: true);
            }
        }
    }

    /// <summary>The colour the scope gives the system's edge, and the one its arrow is drawn in.</summary>
    public static uint EdgeColour => Theme.Rgba(120, 214, 236, 255);

    /// <summary>
    /// The system's edge: a notice while the ship is near it, and while its target is off screen an
    /// arrow with a caption, so an arrow that means something also says what.
    /// </summary>
    /// <remarks>
    /// The arrow points from wherever the ship is on screen, clamped in to the frame.
    /// </remarks>
    private HudAction DrawEdgeGuide(UiContext ui, HudFrame f)
    {
        if (f.EdgeGuide is not { } guide || f.Flags.HasFlag(HudFlags.HideRadar)) return HudAction.None;

        float s = ui.Scale;
        uint colour = EdgeColour;

        /// <summary>
        /// The notice first, while the ship is near the edge, because it is the one thing here
        /// that says why an arrow has appeared at all — and once it has, the arrow says where.
        /// </summary>
        if (guide.NearEdge)
        {
            string near = Loc.T("Edge of the system");
            float beat = 0.65f + 0.35f * MathF.Sin((float)f.Time * 3f);
            // Sits at the radar's radius from the top, just below the radar.
            float top = Hud.RadarRadius * s;
            ui.Label(small, ui.Width / 2f - small.Measure(near) / 2f, top, near,
                     DrawList.WithAlpha(Theme.Warning, beat));
        }

        Vector2 ship = f.ToScreen(f.Position);
        Vector2 target = f.ToScreen(guide.Position);
        Vector2 off = target - ship;

        /// <summary>
        /// A target beneath the ship has no direction to point in at all.
        /// </summary>
        if (off.LengthSquared() < 1f) return HudAction.None;
        // A target on screen can be seen directly, so no arrow is drawn and there is nothing to
        // click.
        if (target.X > 0 && target.X < ui.Width && target.Y > 0 && target.Y < ui.Height) return HudAction.None;

        /// <summary>
        /// Called the star rather than named when the guide has no body of its own.
        /// </summary>
        string what = guide.Body == 0 ? Loc.T("The star") : guide.Name;
        // Distance is measured to the guide's stop point, never below zero.
        string gap = what + "  " + FormatDistance(Math.Max(0, (guide.Position - f.Position).Length - guide.Stop));
        EdgeArrow(ui, ship, target, 84f * s, colour, gap, diamond: false);

        /// <summary>
        /// Pressing it travels there; it is armed at the arrow's rim, and says so, because a control
        /// people cannot tell has a target gets left alone.
        /// </summary>
        Vector2 dir = Vector2.Normalize(off);
        float tip = 84f * s;
        // Distance along dir to the frame's side edges, inset by the arrow length. A zero
        // component never limits.
        float along = dir.X > 0 ? (ui.Width - tip - ship.X) / dir.X :
                      dir.X < 0 ? (tip - ship.X) / dir.X : float.MaxValue;
        float across = dir.Y > 0 ? (ui.Height - tip - ship.Y) / dir.Y :
                       dir.Y < 0 ? (tip - ship.Y) / dir.Y : float.MaxValue;
        // The nearer exit wins, stepped 14 scaled pixels back toward the ship. Ship (500,300), dir
        // (1,0), width 1000, s 1 gives along 416 and a point at (902,300).
        Vector2 at = ship + dir * MathF.Min(along, across) - dir * 14f * s;
        // The zone is at least 72 scaled pixels wide and always covers the caption.
        float width = MathF.Max(36f * s, _tiny.Measure(gap) / 2f + 6f * s);
        var zone = new UiRect(at.X - width, at.Y - 22f * s, width * 2f, 44f * s);

        return ui.Named(Loc.F("Travel to {0}", what)).ClickArea("hud.edge", zone)
            ? HudAction.EdgeTravel : HudAction.None;
    }

    /// <summary>a stable 0..1 value for a given id and time step, so clutter jitters but never resets</summary>
    private static double Static(uint id, double time)
    {
        // Time is cut to tenths, so a value holds for 0.1 s. The low 16 bits over 65536 give 0 up
        // to just under 1.
        uint h = id * 2654435761u ^ (uint)(time * 10) * 40503u;
        h = (h ^ (h >> 13)) * 1540483477u;
        return ((h ^ (h >> 15)) & 0xFFFF) / 65536.0;
    }

    private static Vector2 Jitter(uint id, HudFrame f, float scale)
    {
        if (f.Clutter <= 0) return Vector2.Zero;
        float amp = (float)(f.Clutter * 14 * scale);
        // Offsets stay within ±amp/2 per axis. The second id is shifted so x and y do not move
        // together. Clutter 0.5 at scale 1 gives ±3.5 px.
        return new Vector2((float)(Static(id, f.Time) - 0.5), (float)(Static(id + 7919, f.Time) - 0.5)) * amp;
    }

    public bool DrawDocking(UiContext ui, Body? docked, Body? dockable, Body? tooFast, string sector)
    {
        // Tile picks are discarded; only a launch press is reported.
        return DrawDocking(ui, docked, dockable, tooFast, sector, trade: false, out _);
    }

    public static string DockHeader(Body docked, bool shelter, bool shipBound, string sector)
        => shelter ? Loc.F("Landed  ·  {0}", sector)
                   : docked.Kind == BodyKind.Station ? Loc.F("Docked  ·  {0}", sector)
                   : shipBound ? Loc.F("Docked  ·  ship-bound  ·  {0}", sector)
                   : Loc.F("Landed  ·  {0}", sector);

    /// <summary>a name as shown: the live catalogue's re-namings laid on top; the built-in name while
    /// nothing is connected</summary>
    public static string BodyShown(string? name)
        => (Hud.Names is { } names && name is not null ? names.BodyName(names.SystemId, name) : name) ?? "";

    /// <summary>The live client whose catalogue names bodies; null while nothing is connected.</summary>
    public static GameClient? Names { get; set; }

    public static string DockPrompt(Body dockable, string key)
        => dockable.Kind == BodyKind.Station ? Loc.F("{0}   Dock at {1}", key, BodyShown(dockable.Name))
                                             : Loc.F("{0}   Land on {1}", key, BodyShown(dockable.Name));

    public static string SlowPrompt(Body body)
        => body.Kind == BodyKind.Station
            ? Loc.F("Slow below {0:0} m/s to dock at {1}", 30.0, BodyShown(body.Name))
            : Loc.F("Slow below {0:0} m/s to land on {1}", 30.0, BodyShown(body.Name));

    /// <summary>The settled port panel's rectangle, for click-away; null while none is showing.</summary>
    public UiRect? PortPanel { get; private set; }

    public bool DrawDocking(UiContext ui, Body? docked, Body? dockable, Body? tooFast, string sector, bool trade, out string? tile,
                            bool crafting = false, IReadOnlySet<string>? live = null, bool store = false, string? picture = null,
                            string? faction = null, IReadOnlyList<string>? notices = null, string? hall = null, bool craftingTile = true,
                            string? lit = null, string? litLine = null, bool restricted = false, bool shelter = false,
                            string? bar = null, bool barBuild = false, int pictureImage = 0,
                            bool shipBound = false)
    {
        // Outputs reset at the start of every call, so a stale tile or panel from an earlier frame
        // never survives.
        tile = null;
        float s = ui.Scale;
        PortPanel = null;

        /// <summary>
        /// A port tile is what the port HAS, and which ones show is a fact about the place.
        /// </summary>
        if (docked is null)
        {
            /// <summary>
            /// What there is to do with the world goes where the player can see it: one light
            /// line in front of them.
            /// </summary>
            var prompt = dockable is { } ready ? DockPrompt(ready, KeyBindings.Key(GameAction.Interact))
                       : tooFast is { } fast ? SlowPrompt(fast)
                       : null;
            if (prompt is { } line)
            {
                const float pad = 14f;
                // A pill at 62% of the height, sized to the text plus MinTitleRoom, with a corner
                // radius of half its height.
                var at = new UiRect((ui.Width - (body.Measure(line) + MinTitleRoom * s)) / 2, ui.Height * 0.62f,
                    body.Measure(line) + MinTitleRoom * s, body.LineHeight + 10f * s);
                // Only a dock that can happen gets the accent; the too-fast prompt is dimmed.
                ui.Panel(at, at.H / 2, dockable is not null ? Theme.Accent : null);
                ui.Label(body, at.X + pad * s, at.Y + 5f * s, line, dockable is not null ? Theme.Text : Theme.TextDim);
            }
            // There is nothing to launch from while undocked.
            return false;
        }
        // A shelter offers a fixed set of services in place of the live ones.
        var services = shelter ? new HashSet<string> { "Ship", "Services" } : live;
        var tiles = PortTiles.For(new PortOffer(restricted, trade, craftingTile, crafting, services, shelter, bar, barBuild));
        float gap = 16f * s;
        // Tile width is the larger of a third of the base width and the widest label or note plus
        // padding.
        float cw = MathF.Max((560f * s - gap * 4f) / 3f,
            tiles.Count == 0 ? 0f : tiles.Max(t => MathF.Max(small.Measure(t.Note ?? ""), title.Measure(t.Label ?? "")) + 16f * s)); // tiles share one width and lie three across
        const int cols = 3;
        // The panel is capped at the screen width minus margins, and 550 shrinks the tiles back to
        // fit. At scale 1 with narrow text, cw = (560 − 64) / 3 ≈ 165.3 and pw = 560.
        float pw = MathF.Min(ui.Width - 32 * s, MathF.Max(560f * s, cols * cw + 4f * gap));
        cw = MathF.Min(cw, (pw - gap * (cols + 1)) / cols);
        float ch = MathF.Max(80f * s, title.LineHeight + small.LineHeight + MinTitleRoom * s);
        int rows = (tiles.Count + cols - 1) / cols;
        // A picture band appears only when an image id resolves above 0. It is 9/32 of the inner
        // width: 528 × 9/32 = 148.5, rounded to 148.
        float picBand = (pictureImage > 0 ? pictureImage
            : picture is null ? 0 : ArtImages.Texture("pictures", picture, 1024).Id)
            > 0
            ? MathF.Round((pw - 32 * s) * 9f / 32f)
            : 0;
        float noticeBand = notices is { Count: > 0 } ? small.LineHeight * (notices.Count + 1) + 10f * s : 0;
        float buttonHeight = Em.Row(ui, body, 36, 1, 12);
        float guardBand = restricted ? body.LineHeight + 8f * s : 0f; // a living fact in the body, not a tile
        // Room for at least two tile rows is always kept, matching the notice offset at 617.
        float ph = gap + (picBand > 0 ? picBand + 10f * s : 0) + title.LineHeight + small.LineHeight + gap + guardBand
            + MathF.Max(2, rows) * (ch + gap * 0.75f) + noticeBand + 8f * s + buttonHeight + gap;
        // When the screen is short, the 52-pixel top margin wins over the bottom clearance.
        var panel = new UiRect((ui.Width - pw) / 2f, MathF.Max(52f * s, MathF.Min((ui.Height - ph) / 2f, ui.Height - ph - 150 * s)), pw, ph); // centred, but kept clear of the bottom of the screen
        ui.Panel(panel, 6 * s);
        PortPanel = panel;

        var pictureZone = new UiRect(panel.X + gap, panel.Y + gap, pw - gap * 2, picBand);
        // A numbered image takes precedence over a named picture.
        if (picBand > 0 && pictureImage > 0)
        {
            ui.Draw.Image(pictureImage, pictureZone, 0, 0, 1, 1, 0xFFFFFFFF);
            ui.Draw.RoundBorder(pictureZone, 4 * s, 1f, Theme.Rgba(90, 120, 150, 140));
        }
        else if (picBand > 0) ArtImages.Cover(ui.Draw, "pictures", picture!, pictureZone, 1024, 4 * s, 0xFFFFFFFF);
        float head = panel.Y + gap + (picBand > 0 ? picBand + 10f * s : 0);

        /// <summary>
        /// The faction's thumbnail sits at the head's right edge, square, with its name just before
        /// it, and the station name takes what's left — so the operator stays visible regardless of
        /// a long station name.
        /// </summary>
        var rep = Sim.Social.Factions.Find(faction);
        float lozenge = title.LineHeight + small.LineHeight;
        float headRight = panel.Right - gap;
        if (rep is not null)
        {
            var faceZone = new UiRect(panel.Right - gap - lozenge, head, lozenge, lozenge);
            // When no portrait art is drawn, the faction name moves to the panel's right edge.
            float textRight = ArtImages.Cover(ui.Draw, "portraits", GameArt.RolePortrait("rep", rep.Id), faceZone, 256, 3 * s, 0xFFFFFFFF)
                ? faceZone.X - 8 * s : panel.Right - gap;
            // The faction name gets at most 40% of the inner width.
            string repName = Fit(small, rep.Name, (pw - 2 * gap) * 0.4f);
            ui.Label(small, textRight - small.Measure(repName), head + (lozenge - small.LineHeight) / 2, repName, Theme.TextDim);
            headRight = textRight - small.Measure(repName) - 12 * s;
        }
        ui.Label(title, panel.X + gap, head, Fit(title, BodyShown(docked.Value.Name).ToUpperInvariant(), headRight - panel.X - gap), Theme.Text);
        ui.Label(small, panel.X + gap, head + title.LineHeight, Fit(small, DockHeader(docked.Value, shelter, shipBound, sector), headRight - panel.X - gap), Theme.Accent);
        float y = head + gap + title.LineHeight + small.LineHeight;
        if (restricted) // the state's meaning shows up as its own living fact, not a generic footer
        {
            ui.Label(body, panel.X + gap, y, Fit(body, Loc.T("Restricted. Compact Penal Board. No services, no questions."), pw - 2 * gap), Theme.Warning);
            y += guardBand;
        }

        for (int i = 0; i < tiles.Count; i++)
        {
            var t = tiles[i];
            // Row-major grid, three across. The highlight at 647 uses the same formula and must
            // stay in step.
            var r = new UiRect(panel.X + gap + (i % cols) * (cw + gap), y + (i / cols) * (ch + gap * 0.75f), cw, ch);

            // The button carries no text because the labels are drawn over it. A press only counts
            // for a live tile.
            if (ui.Named(t.Label).Button("tile-" + t.Id, r, "", title, 5 * s, edge: t.Live ? Theme.Accent : null) && t.Live)
                tile = t.Id;
            float ty = r.Y + (r.H - (title.LineHeight + 4f * s + small.LineHeight)) / 2;
            string top = Fit(title, t.Label, r.W - 12 * s);
            ui.Label(title, r.X + (r.W - title.Measure(top)) / 2, ty, top, Theme.Text);
            string sub = Fit(small, t.Note, r.W - 12 * s);
            ui.Label(small, r.X + (r.W - small.Measure(sub)) / 2, ty + title.LineHeight + 4 * s, sub, t.Live ? Theme.Accent : Theme.TextDim);
        }
        if (notices is { Count: > 0 })
        {
            // Starts below the full reserved tile band, even when only one row of tiles exists.
            float by = y + MathF.Max(2, rows) * (ch + gap * 0.75f) + 4 * s;
            ui.Label(small, panel.X + gap, by, Loc.T("STATION NOTICES"), Theme.Warning);
            by += small.LineHeight;
            foreach (var n in notices)
            {
                ui.Label(small, panel.X + gap, by, Fit(small, n, pw - gap * 2), Theme.Text);
                by += small.LineHeight;
            }
        }
        float footTop = panel.Bottom - gap - buttonHeight;

        /// <summary>
        /// Same footprint as Launch, so the two read as a pair.
        /// </summary>
        float storeW = Em.ButtonW(ui, body, Loc.T("Store"), ShipLabelWidth, 24f);
        if (store && !restricted && ui.Button("tile-Store", new UiRect(panel.X + gap, footTop, storeW, buttonHeight), Loc.T("Store"), body, 4 * s))
            tile = "Store";
        // Store and Hall are checked after the tiles, so a press on either overrides a tile picked
        // in the same frame.
        if (hall is not null && ui.Button("tile-Hall", new UiRect(panel.X + gap + (store ? storeW + 12 * s : 0), footTop,
                Em.ButtonW(ui, body, hall, ShipLabelWidth, 24f), buttonHeight), hall, body, 4 * s, edge: Theme.Warning))
            tile = "Hall"; // the faction's hall, parked at the board's foot
        string launchLabel = Loc.F("Launch ({0})", KeyBindings.Key(GameAction.Interact));
        float launchWidth = Em.ButtonW(ui, body, launchLabel, ShipLabelWidth, 24f);
        var launch = new UiRect(panel.Right - gap - launchWidth, footTop, launchWidth, buttonHeight);
        bool launched = ui.Button("launch", launch, launchLabel, body, 4 * s, edge: Theme.Accent);
        // Reset on every call, so it is true only on the frame Got it was pressed.
        LitDismissed = false;
        // -1 when nothing is lit or the lit id is not among this port's tiles.
        int litIndex = lit is null ? -1 : tiles.Select(t => t.Id).ToList().IndexOf(lit);
        if (litIndex >= 0 && litLine is { Length: > 0 })
        {
            // The highlighted tile gets a note saying what it is for. Ringed in the game's one
            // colour for "look here", so the eye goes from the words to the thing they point at.
            var picked = new UiRect(panel.X + gap + (litIndex % cols) * (cw + gap), y + (litIndex / cols) * (ch + gap * 0.75f), cw, ch);
            uint ring = WaypointColour;
            ui.Draw.Border(new UiRect(picked.X - 3 * s, picked.Y - 3 * s, picked.W + 6 * s, picked.H + 6 * s), MathF.Max(2, MathF.Round(2f * s)), ring);

            // a dismiss button inside this panel, so the player who already knows the spot can say so
            string dismissLabel = Loc.T("Got it");
            float dismissW = small.Measure(dismissLabel) + ThumbW * s;
            float textRight = panel.W - gap * 2;
            var wrapped = small.Wrap(KeyBindings.Expand(litLine), textRight - dismissW - 30 * s);
            float bandHeight = MathF.Max(wrapped.Count * small.LineHeight, small.LineHeight + 10 * s) + 16 * s;
            // Sits under the lit tile but is pulled up so it stays above the footer buttons.
            float stripTop = MathF.Min(picked.Bottom + 8 * s, panel.Bottom - gap - buttonHeight - bandHeight - 6 * s);
            var strip = new UiRect(panel.X + gap, stripTop, textRight, bandHeight);
            ui.Panel(strip, 6 * s, ring);
            ui.Block(strip); // its Got it button must still be clickable above the tour's ring
            float textY = strip.Y + 8 * s;
            foreach (string line in wrapped)
            {
                ui.Label(small, strip.X + 12 * s, textY, line, Theme.Text);
                textY += small.LineHeight;
            }
            var dismiss = new UiRect(strip.Right - 8 * s - dismissW, strip.Y + (bandHeight - small.LineHeight - 10 * s) / 2, dismissW, small.LineHeight + 10 * s);
            if (ui.Named(Loc.T("End the port tour")).Button("guide.port.dismiss", dismiss, dismissLabel, small, 4 * s))
                LitDismissed = true;
        }
        return launched;
    }

    /// <summary>whether the player pressed Got it on the highlighted tile this frame</summary>
    public bool LitDismissed { get; private set; }

    /// <summary>
    /// The settings layer's deployed-hull panel, as a live tool: each value is shown in the units
    /// a player thinks in and nudged one step at a time. The widget edits its own copies of the
    /// hull and the ship and reports them back — it holds neither, and applies nothing.
    /// </summary>
    private void DrawTuning(UiContext ui, ref HullStats hull, ref ShipState state)
    {
        float s = ui.Scale;
        const int pad = 10, rowH = 30, gap = 4;
        // Eight Row calls plus the button row. The panel height depends on this count, so change
        // it when adding a row.
        int rows = 9;
        var panel = new UiRect(ui.Width - 400 * s - 16 * s,
                               48 * s + _tiny.LineHeight + 128 * s + ThumbW * s, 400 * s,
                               pad * 2 * s + title.LineHeight + 8 * s + (rowH + gap) * s * rows + small.LineHeight + 6 * s); // below the indicator circles
        ui.Panel(panel, 5 * s);
        float y = panel.Y + pad * s;
        ui.Label(title, panel.X + pad * s, y, Loc.T("Flight tuning"), Theme.Accent); y += title.LineHeight + 8 * s;

        double mass = state.CargoMass;
        int step = Row(ui, panel, y, "thrust", Loc.T("Thrust"),
                       Loc.F("{0:0} m/s² · 63% in {1:0.00} s", hull.Acceleration(mass), hull.SpeedTimeConstant(mass)));
        // Steps are not symmetric: one up then one down leaves 1.1 × 0.9 = 0.99 of the value.
        if (step != 0) hull = hull with { Thrust = hull.Thrust * Factor(step) };
        y += (rowH + gap) * s;

        step = Row(ui, panel, y, "max", Loc.T("Max speed"), Loc.F("{0:0} m/s", hull.MaxSpeed));
        if (step != 0) hull = hull with { MaxSpeed = hull.MaxSpeed * Factor(step) };
        y += (rowH + gap) * s;

        step = Row(ui, panel, y, "spoolup", Loc.T("Spool up"), Loc.F("{0:0.00} s", hull.SpoolUpSeconds));
        // Spool times never drop below 0.05 s.
        if (step != 0) hull = hull with { SpoolUpSeconds = Math.Max(0.05, hull.SpoolUpSeconds * Factor(step)) };
        y += (rowH + gap) * s;

        step = Row(ui, panel, y, "spooldown", Loc.T("Spool down"), Loc.F("{0:0.00} s", hull.SpoolDownSeconds));
        if (step != 0) hull = hull with { SpoolDownSeconds = Math.Max(0.05, hull.SpoolDownSeconds * Factor(step)) };
        y += (rowH + gap) * s;

        step = Row(ui, panel, y, "turncap", Loc.T("Turn rate"),
                   Loc.F("{0:0} °/s · 180° {1:0.00} s", hull.TurnRateDegrees(mass), FlightModel.FlipSeconds(hull, mass)));
        if (step != 0) hull = hull with { MaxTurnDegrees = hull.MaxTurnDegrees * Factor(step) };
        y += (rowH + gap) * s;

        step = Row(ui, panel, y, "turn", Loc.T("Turn torque"),
                   Loc.F("ramp {0:0.00} s", hull.TurnRampSeconds(mass)));
        if (step != 0) hull = hull with { TurnTorque = hull.TurnTorque * Factor(step) };
        y += (rowH + gap) * s;

        step = Row(ui, panel, y, "brake", Loc.T("Brake thrust"), $"{hull.BrakeThrust * 100:0}%");
        // Brake thrust stays between 5% and 100%.
        if (step != 0) hull = hull with { BrakeThrust = Math.Clamp(hull.BrakeThrust * Factor(step), 0.05, 1.0) };
        y += (rowH + gap) * s;

        int index = -1; // an unknown hull steps on from the second class
        for (int i = 0; i < HullStats.Classes.Count; i++)
            if (HullStats.Classes[i].Item2.Id == hull.Id) index = i;
        step = Row(ui, panel, y, "class", Loc.T("Class"), index >= 0 ? HullStats.Classes[index].Item1 : Loc.T("Custom"));
        if (step != 0)
        {
            // Wraps around both ways. With four classes, index 0 and a step of -1 gives (0 − 1 +
            // 4) % 4 = 3. An unknown hull starts from index 1, so + lands on class 2 and − on
            // class 0.
            int j = ((index < 0 ? 1 : index) + step + HullStats.Classes.Count) % HullStats.Classes.Count;
            hull = HullStats.Classes[j].Item2;
            // The hold is clamped to the new hull's capacity, so a smaller class cannot carry too
            // much cargo.
            state = state with { CargoMass = Math.Min(state.CargoMass, hull.CargoCapacity) };
        }
        y += (rowH + gap) * s;

        // the ship's live speed, thrust and turn, so the effect of a step shows where the player tunes
        ui.Label(small, panel.X + pad * s, y, Loc.F("speed {0:0} m/s · thrust {1:0}% · turn {2:0} °/s", state.Speed, state.ThrustLevel * 100, state.SpinDegrees), Theme.TextDim);
        y += small.LineHeight + 6 * s;

        // Two buttons split the panel's padded width in half: reset the hull, and fill or empty the hold.
        float half = (panel.W - pad * 3 * s) / 2f;
        if (ui.Button("reset", new UiRect(panel.X + pad * s, y, half, rowH * s), Loc.T("Reset hull"), body, 4 * s)) hull = HullStats.Starter;
        if (ui.Button("cargo", new UiRect(panel.X + pad * 2 * s + half, y, half, rowH * s),
                      state.CargoMass > 0 ? Loc.T("Empty hold") : Loc.T("Fill hold"), body, 4 * s))
            state = state with { CargoMass = state.CargoMass > 0 ? 0 : hull.CargoCapacity };
    }

    /// <summary>
    /// ±10% per press.
    /// </summary>
    private static double Factor(int step) => step > 0 ? 1.1 : 0.9;

    /// <summary>-1/0/+1 for a value's [-]/[+] buttons, which live on its readout row's right.</summary>
    private int Row(UiContext ui, UiRect panel, float y, string id, string label, string value)
    {
        float s = ui.Scale;
        const int pad = 10, rowH = 30;
        const float values = 120; // a value's column, from the panel's edge
        const float step = 34;

        float mid = y + (rowH * s - body.LineHeight) / 2;
        ui.Label(body, panel.X + pad * s, mid, label, Theme.TextDim);
        ui.Label(body, panel.X + pad * s + values * s, mid, value, Theme.Text);

        // Minus sits left of plus with a 6-pixel gap, both at the panel's right edge.
        bool down = ui.Named(Loc.F("Decrease {0}", label)).Button(id + "-", new UiRect(panel.Right - pad * s - step * 2 * s - 6 * s, y, step * s, rowH * s), "-", body, 4 * s);
        bool up = ui.Named(Loc.F("Increase {0}", label)).Button(id + "+", new UiRect(panel.Right - pad * s - step * s, y, step * s, rowH * s), "+", body, 4 * s);
        // If both report a press, increase wins.
        return up ? 1 : down ? -1 : 0;
    }

    /// <summary>The button the player pressed this frame, for HudAction.Hack to act on next</summary>
    public HudHackButton? PickedHack { get; private set; }

    /// <summary>
    /// What the cracker is holding, as text and as buttons, drawn down the left of the screen.
    /// Returns the action when a button was pressed, because a press is picked rather than raised.
    /// </summary>
    private HudAction DrawHacks(UiContext ui, HudFrame f)
    {
        var hacks = f.Hacks;
        // Nothing is drawn without lines or buttons, and nothing is picked.
        if (hacks is null || hacks.Lines.Count + hacks.Buttons.Count == 0) return HudAction.None;

        float s = ui.Scale;
        float pad = 16 * s;
        float top = 9 * s + small.LineHeight + 14 * s + body.LineHeight + 6 * s + 2 * (_tiny.LineHeight + 10 * s); // under the readouts above it
        float y = top + ((f.Cloak is not null && f.Docked is null) ? small.LineHeight + 12 * s : 0); // the cloak readout takes a line while flying; the hack readout shifts down below it
        foreach (var (_, text, veto) in hacks.Lines)
        {
            ui.Label(_tiny, pad, y, text, veto ? Theme.Hostile : Theme.Accent);
            y += _tiny.LineHeight + 3 * s;
        }

        HudAction action = HudAction.None;
        float x = pad;
        for (int i = 0; i < hacks.Buttons.Count; i++)
        {
            var button = hacks.Buttons[i];
            float width = small.Measure(button.Label) + ThumbW * s;
            /// <summary>
            /// Each button is named by its own tip, so it can be reached and read aloud by name.
            /// </summary>
            if (ui.Named(button.Tip).Button($"hud.hack.{i}", new UiRect(x, y, width, small.LineHeight + 6 * s), button.Label, small, 4 * s, edge: Theme.Hostile))
            {
                // Not cleared when nothing is pressed, so read it only when HudAction.Hack is
                // returned.
                PickedHack = button;
                // If more than one button reports a press, the last one wins.
                action = HudAction.Hack;
            }
            // Buttons run in one row to the right and never wrap.
            x += width + 6 * s;
        }
        return action;
    }

    // Tint multipliers for the radar's placeholder art, one per class of body, so the classes
    // can be told apart on the dark space background.
    private static readonly uint PlanetFill = Theme.Rgba(52, 104, 158, 255),
                                  MoonFill  = Theme.Rgba(130, 128, 124, 255),
                                  StationFill = Theme.Rgba(170, 176, 186, 255),
                                  ZoneRing  = Theme.Rgba(110, 220, 130, 48),
                                  IconInk   = Theme.Rgba(200, 230, 255, 255);

    /// <summary>the traffic's own default pirate security line, so a settings drift cannot move it</summary>
    private static readonly double PirateLine = new Sim.Traffic.TrafficConfig().PirateSecurity;
    /// <summary>
    /// The dock tile's power dot colour.
    /// </summary>
    internal static readonly uint SovereignArc = Theme.Rgba(225, 228, 236, 255);
}
