/*
 * Draws the flight screen's overlay each frame. DrawFlight finds the targeted contact and the
 * nearest body in the frame, then draws the world markers, top bar, banners, radar, trace, cloak
 * and hack rows, the target or body card, the action bar, the status block, the objective, the
 * goal and the hint. Every click is folded into one HudAction, and a later check overwrites an
 * earlier one. Rows are stacked from the screen edges in ui.Scale units so that elements sharing a
 * column do not overlap. Fonts live in fields that SetFonts can swap. DrawFlight leaves
 * ColonyRect, ObjectiveBox, RightColumnTop and the intrude and hack labels set for the rest of the
 * class.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using So.Catalog;
using So.ClientCore;
using So.Sim;
using So.Sim.World;
using Flight = So.Sim.Flight;
using So.UI;

namespace So.Client;

/// <summary>Draws the play-screen overlay: read-outs and the target markers.</summary>
internal sealed partial class Hud
{
    /// <summary>
    /// With no tiny font given, the small font stands in, so _tiny is never null. The tuning hull
    /// starts from the starter stats.
    /// </summary>
    public Hud(UiFont title, UiFont body, UiFont small, UiFont? tinyFont = null)
    {
        this.title = title; this.body = body; this.small = small;
        this._tiny = tinyFont ?? small;
        this.TuningHull = Flight.HullStats.Starter;
    }

    /// <summary>The fonts made again at the sizes the player chose: the HUD draws with them from the next frame.</summary>
    public void SetFonts(UiFont title, UiFont body, UiFont small, UiFont tiny) => (this.title, this.body, this.small, this._tiny) = (title, body, small, tiny);

    /// <summary>
    /// When set, DrawFlight ends with the tuning panel, drawn last so it sits over everything else.
    /// </summary>
    public bool ShowTuning { get; set; }
    /// <summary>
    /// These two are fields rather than properties because DrawFlight passes them by ref, so the
    /// tuning panel edits them in place.
    /// </summary>
    public Flight.HullStats TuningHull;
    public Flight.ShipState TuningState;
    public uint PickedAbandon { get; private set; }

    private const float RadarRadius = 64f;

    private UiFont title, body, small;
    private UiFont _tiny;
    private string? _banAsk;
    /// <summary>
    /// Copied from the frame on every DrawFlight call, just before DrawStatus, so they always hold
    /// the current frame's fuel read-out.
    /// </summary>
    private string? FuelText;
    private bool FuelLow;

    private const float MinTitleRoom = 28f;
    internal const float TrackButtonsWidth = 96f;
    /// <summary>
    /// Padding added to a label's measured width to size a button, scaled by ui.Scale. The trace,
    /// cloak and action-bar buttons all use it.
    /// </summary>
    private const float ThumbW = 20f;

    /// <summary>A cached truncation; the same strings are measured hundreds of times a frame.</summary>
    internal const int FitMemoSize = 4096;
    /// <summary>
    /// These are ThreadStatic, so each thread sees its own tables, and they are null on every
    /// thread until they are assigned there. The keys are a font, a string and an int.
    /// </summary>
    [ThreadStatic] private static Dictionary<(UiFont, string, int), string>? _fitMemo;
    [ThreadStatic] private static Dictionary<(UiFont, string, int), string>? _fitMemoOld;
    [ThreadStatic] private static Dictionary<string, string>? _upperMemo;
    /// <summary>
    /// 0.18039216 is 46/255, so this equals AccentAt(46).
    /// </summary>
    private static uint SlotActive => DrawList.WithAlpha(Theme.Accent, 0.18039216f);
    /// <summary>
    /// Maps a 0–255 byte to the 0–1 alpha that WithAlpha takes: 255 gives full opacity and 51 gives
    /// 0.2.
    /// </summary>
    private static uint AccentAt(byte alpha) => DrawList.WithAlpha(Theme.Accent, alpha / 255f);


    /// <summary>One frame. Returns which overlay, if any, a click asked for.</summary>
    public HudAction DrawFlight(UiContext ui, HudFrame f)
    {
        // A target id of 0 means no target, so nothing matches it. If several contacts share the
        // id, the last one wins.
        HudContact? targeted = null;
        foreach (var c in f.Contacts) if (c.Id == f.Target && f.Target != 0) targeted = c;

        // The nearest body is chosen by surface distance, not centre distance. A body 1000 m away
        // with radius 800 scores 200, which beats a body 300 m away with radius 10, which scores
        // 290. On a tie the earlier body stays.
        Body? nearby = null;
        foreach (var b in f.Bodies)
            if (nearby is null || Distance(f.Position, b) < Distance(f.Position, nearby.Value)) nearby = b;

        // Markers on the world, drawn first so the read-outs sit over them.
        DrawBodyMarks(ui, f, targeted is null ? nearby : null);
        DrawShipMarks(ui, f, targeted);
        // Waypoints, shelter marks, found sites and the edge guide are all hidden while docked.
        if (f.Docked is null) DrawWaypoints(ui, f);
        if (f.Docked is null) DrawShelterMarks(ui, f);
        if (f.Docked is null) DrawFoundSites(ui, f);
        var place = f.Docked is null ? DrawEdgeGuide(ui, f) : HudAction.None;
        var draw = DrawTopBar(ui, f);
        DrawLockWarning(ui, f);
        if (f.Docked is null)
        {
            DrawBlast(ui, f);
        }
        DrawRadar(ui, f);

        // From here on, detail collects the frame's click, and each later non-None result replaces
        // it.
        var detail = DrawTrace(ui, f);
        // ColonyRect was set by DrawTopBar earlier in this same frame, so this check must stay
        // after that call.
        if (ColonyRect is { } colonies && ui.Named(Loc.T("Open your colony list")).ClickArea("hud.colonies", colonies)) detail = HudAction.Colonies;
        var cloak = DrawCloak(ui, f);
        if (cloak != HudAction.None) detail = cloak;
        var hacks = DrawHacks(ui, f);
        if (hacks != HudAction.None) detail = hacks;
        // Stored in fields because DrawShipCard is not passed the frame.
        _intrudeLabel = f.IntrudeLabel; _hackPickLabel = f.HackPickLabel;
        // Reset to 6 scaled pixels above the bottom at the start of every frame.
        RightColumnTop = ui.Height - 6f * ui.Scale;
        // No card is drawn while docked or when the target is a rock.
        if (f.Docked is null && !f.TargetIsRock)
        {
            // The card's detail lines are ordered as the lock state first, then the hold, then the
            // analysis, then the scan lines. The neutral-fire warning only shows when the warning
            // names this ship and the id is non-zero. The card's result replaces detail only when
            // it is not None.
            if (targeted is { } ship)
                detail = DrawShipCard(ui, ship, (ship.Position - f.Position).Length, true,
                    f.Boarding, f.BoardLine, f.AbandonPick, f.ShipBars,
                    LockLines(f, ship.Id, Join(f.TargetHold?.Invoke(ship.Id), Join(
                        f.TargetAnalysis?.Invoke(ship.Id, ship.Combat), f.ShipScanLines?.Invoke(ship.Id)))),
                    f.ShipScanProgress?.Invoke(ship.Id),
                    f.CanScanShips, f.CanLock, f.CanIntrude,
                    f.NeutralWarningFor == ship.Id && ship.Id != 0 ? NeutralFire.Line : null,
                    f.CanHose, f.ShipScanLines?.Invoke(ship.Id) is not null) is var card and not HudAction.None ? card : detail;
            else if (nearby is { } body)
                detail = DrawBodyCard(ui, f, body) is var bodyCard and not HudAction.None ? bodyCard : detail;
        }
        // An edge-guide click outranks a card click, and a top-bar click, two lines down, outranks
        // both.
        if (place != HudAction.None) detail = place;

        if (draw != HudAction.None) detail = draw;
        string? objective = f.Objective;
        // While docked with a hand-in objective, the DONE line replaces the JOB line. An empty
        // objective shows neither.
        string? job = (f.Docked is not null && f.HandInObjective is { Length: > 0 }) ? null :
            objective is null || objective.Length == 0 ? null : Loc.F("JOB  {0}", objective);
        string? doneLine = f.Docked is not null && f.HandInObjective is { Length: > 0 } done ? Loc.F("DONE  {0}", done) : null;
        // In a portrait window, a line too wide to fit between the side panels is lifted to sit
        // just above the action bar.
        bool stacked = (job is not null || doneLine is not null) && Portrait(ui) && !FitsBetweenPanels(ui, body.Measure((job ?? doneLine)!));
        // Cleared every frame so that a rect from an earlier frame never survives once the line is
        // gone.
        ObjectiveBox = default;
        if (f.Docked is null)
        {
            var pick = DrawAbilityBar(ui, f);
            if (pick != HudAction.None) detail = pick;
            // When the objective is stacked, the auto-mine line rises by one body line plus 6
            // scaled pixels so the two do not overlap.
            DrawAutoMineLine(ui, f, lift: stacked ? body.LineHeight + 6f * ui.Scale : 0f);
        }
        // The frame's hull overrides the fit's own stats. Acceleration is taken at the current
        // cargo mass.
        var h = f.Hull ?? f.Fit.Stats;
        string loadout = Loc.F("{0:N0} kN · {1:0} m/s²   HOLD {2:0.#} / {3:0} t",
            f.Fit.ThrustKn, h.Acceleration(f.CargoUsed), f.CargoUsed, h.CargoCapacity);
        FuelText = f.FuelText; FuelLow = f.FuelLow;
        DrawStatus(ui, f.Own, f.Stats, f.OwnFlags, f.ProtectedBy, f.Fuel,
            Loc.F("{0:0} m/s   HDG {1:000}°   {2:0} fps", f.Speed, f.HeadingDegrees, f.Fps), loadout,
            f.ArrivalTimer, f.WantedTimer, f.SovereignTimer);

        if (doneLine is not null || job is not null)
        {
            string line = doneLine ?? job!;
            float w = body.Measure(line);
            // A stacked line sits one body line plus 6 scaled pixels above the bar top. Otherwise
            // it takes its fixed slot under the bar.
            float y = stacked ? BarTop(ui) - body.LineHeight - 6f * ui.Scale
                : JobLineTopFor(ui.Height, ui.Scale, _tiny.LineHeight, body.LineHeight);
            string handIn = Loc.T("Hand in");
            float handInW = doneLine is not null ? small.Measure(handIn) + 24f * ui.Scale : 0f;
            float gap = doneLine is not null ? 10f * ui.Scale : 0f;
            // The line, the gap and the button are centred as one group. With a width of 1000, w
            // 300, a button of 100 and a gap of 10, x is (1000-300-100-10)/2 = 295.
            ObjectiveBox = new UiRect((ui.Width - w - handInW - gap) / 2f, y, w, body.LineHeight);
            ui.ShadowLabel(body, ObjectiveBox.X, y, line, doneLine is not null ? Theme.Good : Theme.Accent);
            if (ui.Named(Loc.F("Open the quest: {0}", line)).ClickArea("hud.job", ObjectiveBox))
                detail = HudAction.OpenQuest;
            // The hand-in button sits to the right of the line and is checked second, so its press
            // is the one returned.
            if (doneLine is not null && ui.Named(Loc.F("Hand in: {0}", f.HandInObjective))
                .Button("hud.handin", new UiRect(ObjectiveBox.Right + gap, y - 4f * ui.Scale,
                    handInW, body.LineHeight + 8f * ui.Scale), handIn, small, 4f * ui.Scale, true, Theme.Good))
                detail = HudAction.HandIn;
        }

        // The goal is right-aligned 16 scaled pixels from the edge, padded by 4 on each side, and
        // hidden while docked.
        if (f.Goal is { Length: > 0 } g && f.Docked is null)
        {
            float w = _tiny.Measure(g);
            var rect = new UiRect(ui.Width - 16f * ui.Scale - w - 8f * ui.Scale,
                GoalTop(ui), w + 8f * ui.Scale, _tiny.LineHeight + 4f * ui.Scale);
            ui.Label(_tiny, rect.X + 4f * ui.Scale, rect.Y + 2f * ui.Scale, g, Theme.Good);
            if (ui.Named(Loc.T("Open the skills screen on your goal")).ClickArea("hud.goal", rect))
                detail = HudAction.Goal;
        }

        // The hint is dropped in portrait when it would run into the side panels.
        if (f.Hint.Length > 0 && (!Portrait(ui) || FitsBetweenPanels(ui, _tiny.Measure(f.Hint))))
            ui.ShadowLabel(_tiny, (ui.Width - _tiny.Measure(f.Hint)) / 2f,
                ui.Height - _tiny.LineHeight - 8f * ui.Scale, f.Hint, Theme.TextDim);
        if (ShowTuning) DrawTuning(ui, ref TuningHull, ref TuningState);
        return detail;
    }

    /// <summary>The goal line's top edge on the right of the screen.</summary>
    public float GoalTop(UiContext ui) => 48f * ui.Scale + _tiny.LineHeight + 128f * ui.Scale + 16f * ui.Scale;


    /// <summary>
    /// Zero when the goal is hidden, under the same test that DrawFlight uses to draw it.
    /// </summary>
    public float GoalHeight(UiContext ui, HudFrame f) =>
        f.Goal is { Length: > 0 } && f.Docked is null ? _tiny.LineHeight + 10f * ui.Scale : 0f;

    /// <summary>The target lock warning, centred under the top bar.</summary>
    private void DrawLockWarning(UiContext ui, in HudFrame f)
    {
        if (f.LockWarning is not { Length: > 0 } line) return;
        float s = ui.Scale;
        // Its y is the top bar's text row plus 14 scaled pixels, which is the row that DrawTrace
        // and DrawCloak stack below.
        ui.Label(body, (ui.Width - body.Measure(line)) / 2f,
            9f * s + small.LineHeight + 14f * s, line, Theme.Hostile);
    }

    /// <summary>
    /// The alarm banner: centred lines, its edge coloured by the alarm, and a warning mark
    /// before each headline when the law is involved.
    /// </summary>
    private void DrawBlast(UiContext ui, in HudFrame f)
    {
        var blast = f.Blast;
        if (blast is null) return;
        float s = ui.Scale;
        float pad = 8f * s;
        float width = 0f;
        float height = pad * 2f;
        // The first pass only measures. Width is the widest line, and a headline with the law mark
        // gets 22 scaled pixels more for the triangle.
        foreach (var line in blast.Lines)
        {
            var font = line.Headline ? body : small;
            width = MathF.Max(width, font.Measure(line.Text) + (line.Headline && blast.LawMark ? 22f * s : 0f));
            height += font.LineHeight;
        }
        width += pad * 2f;
        // Centred horizontally, with its top at 20% of the screen height, rounded to a whole
        // pixel.
        var rect = new UiRect((ui.Width - width) / 2f, MathF.Round(ui.Height * 0.2f), width, height);
        uint edge = blast.Alarm switch { BlastAlarm.Amber => Theme.Warning, BlastAlarm.Red => Theme.Hostile, _ => Theme.PanelEdge };
        ui.Draw.Rect(rect, Theme.Panel);
        // A red alarm gets a border twice as thick as the others.
        ui.Draw.Border(rect, blast.Alarm == BlastAlarm.Red ? 2f * s : s, edge);
        float y = rect.Y + pad;
        foreach (var line in blast.Lines)
        {
            var font = line.Headline ? body : small;
            float x = rect.X + pad;
            // The triangle takes the same 22 scaled pixels that the measuring pass reserved, so
            // the text still fits.
            if (line.Headline && blast.LawMark)
            {
                WarningTriangle(ui.Draw, new Vector2(x + 7f * s, y + font.LineHeight / 2f), 7f * s, Theme.Warning);
                x += 22f * s;
            }
            ui.Label(font, x, y, line.Text, BlastBanner.Colour(line.Tone));
            y += font.LineHeight;
        }
    }


    /// <summary>Jump tracing: its progress, or the jump seen with its trace button, then the trace line.</summary>
    private HudAction DrawTrace(UiContext ui, in HudFrame f)
    {
        float s = ui.Scale;
        // This is one body line plus 6 scaled pixels below the lock-warning row.
        float top = 9f * s + small.LineHeight + 14f * s + body.LineHeight + 6f * s;
        // While a trace runs, only its percentage shows, and the return skips the jump-seen row
        // and the trace line. A progress of 0.42 shows as 42%.
        if (f.TraceProgress is { } progress)
        {
            var text = Loc.F("Tracing the jump… {0:0}%", progress * 100d);
            ui.Label(_tiny, (ui.Width - _tiny.Measure(text)) / 2f, top, text, Theme.Accent);
            return HudAction.None;
        }
        if (f.JumpSeen is { } seen)
        {
            string heard = seen.Traced ? Loc.F("Jump seen: {0} · wake fades in {1:0} s", seen.Origin, seen.Seconds)
                : Loc.F("Jump seen: {0} · FTL Analysis traces where it went", seen.Origin);
            float heardW = _tiny.Measure(heard);
            // The button only exists once the jump is traced. Otherwise btn is 0 and the text
            // alone is centred.
            float btn = seen.Traced ? small.Measure(Loc.T("Trace")) + ThumbW * s : 0f;
            float heardX = (ui.Width - heardW - btn - 8f * s) / 2f;
            // Centres the tiny text vertically within the button's height.
            ui.Label(_tiny, heardX, top + (small.LineHeight + 6f * s - _tiny.LineHeight) / 2f, heard, Theme.Text);
            if (seen.Traced && ui.Named(Loc.T("Trace the jump")).Button("hud.trace",
                    new UiRect(heardX + heardW + 8f * s, top, btn, small.LineHeight + 6f * s),
                    Loc.T("Trace"), small, 4f * s, true, Theme.Accent))
                return HudAction.TrackJump;
            // Pushes the trace line below the button row.
            top += small.LineHeight + 10f * s;
        }
        if (f.TraceLine is { Length: > 0 } line)
            ui.Label(_tiny, (ui.Width - _tiny.Measure(line)) / 2f, top, line, Theme.Accent);
        return HudAction.None;
    }

    /// <summary>The lock state, placed first: the lock outranks the scan it may be built from.</summary>
    private static IReadOnlyList<string>? LockLines(in HudFrame f, uint ship, IReadOnlyList<string>? scan)
    {
        // A null from Locked means there is no lock state, and the scan lines are returned
        // unchanged.
        if (f.Locked?.Invoke(ship) is not { } locked) return scan;
        string head = locked ? Loc.T("LOCKED · turrets take it when the target does not bear") : Loc.T("Locking…");
        // The lock line is always put before any scan lines.
        return scan is null ? [head] : [head, .. scan];
    }

    /// <summary>The cloak toggle with its state beside it; hidden while docked.</summary>
    private HudAction DrawCloak(UiContext ui, in HudFrame f)
    {
        if (f.Cloak is not { } c || f.Docked is not null) return HudAction.None;
        float s = ui.Scale;
        // This sits two tiny rows, each with 10 scaled pixels of padding, below the trace row.
        float top = 9f * s + small.LineHeight + 14f * s + body.LineHeight + 6f * s
            + 2f * (_tiny.LineHeight + 10f * s);
        string text = c.On ? Loc.T("Decloak") : Loc.T("Cloak");
        float btnW = small.Measure(text) + ThumbW * s;
        float left = 16f * s;
        bool press = ui.Named(c.On ? Loc.T("Turn the cloak off") : Loc.T("Turn the cloak on")).Button("hud.cloak",
            new UiRect(left, top, btnW, small.LineHeight + 6f * s), text, small, 4f * s, true,
            c.On ? Theme.Accent : null);
        // When the cloak is off, the frame's report shows instead, in the warning colour, and an
        // empty report shows nothing.
        string? state = c.On ? Loc.T("CLOAKED") : c.Report;
        if (state is { Length: > 0 })
            ui.Label(_tiny, left + btnW + 8f * s, top + (small.LineHeight + 6f * s - _tiny.LineHeight) / 2f, state,
                c.On ? Theme.Accent : Theme.Warning);
        return press ? HudAction.Cloak : HudAction.None;
    }

    /// <summary>The auto-mine line above the action bar: running, or the notice on why it is not.</summary>
    private void DrawAutoMineLine(UiContext ui, in HudFrame f, float lift = 0f)
    {
        // Either the running line with the current mine key, or the notice translated with its key
        // names expanded.
        string? text = f.AutoMineOn
            ? Loc.F("AUTO-MINE  ·  {0} or any flight key to stop", KeyBindings.Key(GameAction.Mine))
            : f.AutoMineNotice is { } note ? KeyBindings.Expand(Loc.T(note)) : null;
        if (text is null) return;
        float s = ui.Scale;
        uint tone = f.AutoMineOn ? Theme.Accent
            : text.Contains("HOSTILE", StringComparison.Ordinal) ? Theme.Hostile : Theme.Warning;
        ui.Label(body, (ui.Width - body.Measure(text)) / 2f,
            BarTop(ui) - body.LineHeight - 8f * s - lift, text, tone);
    }

    /// <summary>The action bar over the flight column: the auto-mine toggle once it is unlocked and the
    /// craft bay's launch and recall; returns the action pressed.</summary>
    private HudAction DrawAbilityBar(UiContext ui, in HudFrame f)
    {
        var buttons = new List<(string Id, string Label, string Hint, HudAction Action, bool On)>();
        if (f.AutoMineUnlocked)
            buttons.Add(("hud.automine", Loc.T("Auto-mine"), f.AutoMineOn ? Loc.T("Stop auto-mining") : Loc.T("Mine the nearest rock by itself"),
                HudAction.AutoMine, f.AutoMineOn));
        if (f.Bays is { } bays)
        {
            // Launch only appears while some craft are stored, and Recall only while some are out.
            if (BayStored(f) > 0) buttons.Add(("hud.launch", Loc.T("Launch"), Loc.T("Launch the craft in your bays"), HudAction.LaunchCraft, false));
            if (bays.InFlight > 0) buttons.Add(("hud.recall", Loc.T("Recall"), Loc.T("Call your craft home"), HudAction.RecallCraft, false));
        }
        if (buttons.Count == 0) return HudAction.None;
        // total starts at minus one gap, so n buttons add n-1 gaps. Widths of 60 and 80 with a gap
        // of 6 give -6+66+86 = 146.
        float s = ui.Scale, h = small.LineHeight + 6f * s, gap = 6f * s, total = -gap;
        foreach (var b in buttons) total += small.Measure(b.Label) + ThumbW * s + gap;
        float x = (ui.Width - total) / 2f, top = BarTop(ui);
        var pick = HudAction.None;
        foreach (var b in buttons)
        {
            float w = small.Measure(b.Label) + ThumbW * s;
            // If more than one button reports a press, the last one in the list is returned.
            if (ui.Named(b.Hint).Button(b.Id, new UiRect(x, top, w, h), b.Label, small, 4f * s, true, b.On ? Theme.Accent : null))
                pick = b.Action;
            x += w + gap;
        }
        return pick;
    }

    internal float BarTop(UiContext ui) => BarTopFor(ui.Height, ui.Scale, _tiny.LineHeight, body.LineHeight);

    /// <summary>The action bar's top edge, stacked up from the bottom of the screen.</summary>
    internal static float BarTopFor(float height, float scale, float tinyLine, float bodyLine) =>
        height - 16f * scale - tinyLine - bodyLine - 6f * scale - tinyLine * 2f - 4f * scale - 42f * scale;

    /// <summary>The objective's slot in the flight column: right under the action bar, free of both columns.</summary>
    internal static float JobLineTopFor(float height, float scale, float tinyLine, float bodyLine) =>
        height - tinyLine - bodyLine - 16f * scale;

    /// <summary>A window taller than it is wide.</summary>
    private static bool Portrait(UiContext ui) => ui.Width < ui.Height;

    /// <summary>Whether a centred line of this width fits between the side columns.</summary>
    private bool FitsBetweenPanels(UiContext ui, float width)
    {
        float s = ui.Scale;
        // room is the smaller half-gap: past the left status column and its gap, or past a
        // 316-scaled right column plus 8. At a width of 1280 and scale 1, the right side allows
        // 640-324 = 316, so lines up to 632 wide fit unless the left side is tighter.
        float room = MathF.Min(ui.Width / 2f - (16f * s + StatusWidth(s) + 8f * s), ui.Width / 2f - (316f * s + 8f * s));
        return width <= 2f * room;
    }


    /// <summary>
    /// Centre distance minus radius, so the result is negative inside a body.
    /// </summary>
    private static double Distance(Vec2 p, Body b) => (b.Position - p).Length - b.Radius;

    /// <summary>
    /// 1500 m prints as 1.5 km. Below 1000, a negative distance is clamped to 0 m.
    /// </summary>
    private static string FormatDistance(double metres) => metres >= 1000.0
        ? Loc.F("{0:0.0} km", metres / 1000.0) : Loc.F("{0:0} m", Math.Max(0.0, metres));

    /// <summary>
    /// Null when there is no colony income. DrawTopBar sets it and DrawFlight checks it for clicks.
    /// </summary>
    public UiRect? ColonyRect { get; private set; }

    /// <summary>
    /// A negative week is shown with a minus sign and its magnitude, so -1200 prints as -1,200. The
    /// trouble count is only added when it is above zero.
    /// </summary>
    internal static string ColonyLine(ColonyIncome c) =>
        (c.Week >= 0 ? Loc.F("Colonies +{0:N0} Cr/wk", c.Week) : Loc.F("Colonies -{0:N0} Cr/wk", -c.Week))
        + (c.Problems > 0 ? "  ·  " + Loc.F("{0} in trouble", c.Problems) : "");

    /// <summary>The top bar: sector and security in the middle, counters and credits on the right, the ship on the left.</summary>
    private HudAction DrawTopBar(UiContext ui, in HudFrame f)
    {
        float s = ui.Scale;
        float top = 9f * s;
        string sector = f.Sector.ToUpperInvariant();
        var (securityWord, securityValue, pirates) = SecurityReadout(f.Security, f.LawSpace);
        string security = Loc.T(securityWord).ToUpperInvariant() + " ";
        string warning = pirates ? "  ·  " + Loc.T("pirates reported") : "";
        // The total width of the centred sector and security text, used both to centre it and to
        // size the rule.
        float width = small.Measure(sector) + small.Measure("  ·  ") + small.Measure(security) + small.Measure(securityValue)
            + (warning.Length > 0 ? small.Measure(warning) : 0f);
        // The pirate note gives way when the player beside the ship name would be squeezed.
        if (warning.Length > 0 && f.NowPlaying is not null)
        {
            float left = 16f * s + MathF.Max(_tiny.Measure(f.ShipName), f.Connection is null ? 0f : _tiny.Measure(f.Connection)) + 24f * s;
            // The pirate note is dropped when the room left between the ship-name column and the
            // rule's reach falls under 124 scaled pixels.
            if (ui.Width / 2f - MathF.Max(width / 2f + 70f * s, 190f * s) - 16f * s - left < 124f * s)
            {
                width -= small.Measure(warning);
                warning = "";
            }
        }
        float x = (ui.Width - width) / 2f;
        float rule = MathF.Round(top + small.LineHeight + 5f * s);
        // The rule reaches 70 scaled pixels past the text on each side, but never less than 190.
        float reach = MathF.Max(width / 2f + 70f * s, 190f * s);
        // Twelve segments fade outward on both sides, from alpha 170 at the centre down to
        // 170-11*13 = 27 at the ends.
        for (int i = 0; i < 12; i++)
        {
            byte alpha = (byte)(170 - i * 13);
            float from = reach * i / 12f;
            float to = reach * (i + 1) / 12f;
            ui.Draw.Rect(new UiRect(ui.Width / 2f + from, rule, to - from, 1f), Theme.Rgba(80, 130, 180, alpha));
            ui.Draw.Rect(new UiRect(ui.Width / 2f - to, rule, to - from, 1f), Theme.Rgba(80, 130, 180, alpha));
        }
        // Label returns the drawn width, so x advances to the next piece.
        x += ui.Label(small, x, top, sector, Theme.Text);
        x += ui.Label(small, x, top, "  ·  ", Theme.Accent);
        x += ui.Label(small, x, top, security, Theme.TextDim);
        x += ui.Label(small, x, top, securityValue, SecurityColour(f.Security));
        if (warning.Length > 0) ui.Label(small, x, top, warning, Theme.Warning);

        // Each Counter is drawn leftward from right and returns the new right edge, so the
        // counters pack from the screen edge inward.
        float right = ui.Width - 16f * s;
        if (f.Mail is { } mail)
            right = Counter(ui, right, top, mail, Theme.TextDim, (c, k) => Envelope(ui.Draw, c, k, Theme.Neutral));
        // The urgent counter is always drawn, and turns hostile-coloured when it is above zero.
        right = Counter(ui, right, top, f.Urgent, f.Urgent > 0 ? Theme.Hostile : Theme.TextDim,
            (c, k) => WarningTriangle(ui.Draw, c, k, Theme.Hostile));
        if (f.Notices is { } notices)
            right = Counter(ui, right, top, notices, Theme.TextDim, (c, k) => Diamond(ui.Draw, c, k, Theme.Warning));

        if (f.Credits is { } credits)
        {
            string text = Loc.F("{0:N0} Cr", credits);
            // The credits are right-aligned 14 scaled pixels left of the last counter, and raised
            // 2 pixels to match the small text's row.
            ui.Label(body, right - 14f * s - body.Measure(text), top - 2f * s, text, Theme.Text);
        }
        else
        {
            // An unknown balance: a dash where the figure would stand.
            string unit = " " + Loc.T("Cr");
            float unitX = right - 14f * s - body.Measure(unit);
            ui.Label(body, unitX, top - 2f * s, unit, Theme.Text);
            float dash = 11f * s;
            // The dash is 11 scaled pixels long and at least 1 pixel thick, set at 55% of the body
            // line's height, just left of the unit.
            ui.Draw.Rect(new UiRect(MathF.Round(unitX - dash - 3f * s), MathF.Round(top - 2f * s + body.LineHeight * 0.55f),
                MathF.Round(dash), MathF.Max(1f, MathF.Round(1.2f * s))), Theme.Text);
        }

        // Cleared every frame so a click area never stays after the colony income is gone.
        ColonyRect = null;
        if (f.ColonyIncome is { } income)
        {
            string line = ColonyLine(income);
            float w = _tiny.Measure(line);
            // Placed just under the credits line.
            float y = MathF.Round(top - 2f * s + body.LineHeight + 1f * s);
            var rect = new UiRect(ui.Width - 16f * s - w, y, w, _tiny.LineHeight);
            ui.Label(_tiny, rect.X, rect.Y, line,
                income.Problems > 0 ? Theme.Warning : income.Week < 0 ? Theme.Hostile : Theme.TextDim);
            ColonyRect = rect;
        }

        ui.ShadowLabel(_tiny, 16f * s, top, f.ShipName, Theme.TextDim);
        if (f.Connection is not null)
            ui.ShadowLabel(_tiny, 16f * s, top + _tiny.LineHeight, f.Connection, Theme.TextDim);
        float nameRight = 16f * s + MathF.Max(_tiny.Measure(f.ShipName), f.Connection is null ? 0f : _tiny.Measure(f.Connection));
        // The track player and the song offer get the same span, from past the name column to the
        // rule's left end. An offer's action wins over the track's.
        var track = DrawTrackPlayer(ui, f, nameRight + 24f * s, ui.Width / 2f - reach - 16f * s);
        var offer = DrawSongOffer(ui, f, nameRight + 24f * s, ui.Width / 2f - reach - 16f * s);
        return offer != HudAction.None ? offer : track;
    }

    public UiRect? SongOfferRect { get; private set; }

    private Func<uint, string?>? _intrudeLabel;
    private string? _hackPickLabel;

    internal const float ShipLabelWidth = 160f;

    readonly LabelClaims _shipLabelClaims = new();
    double[] _shipLabelKeys = new double[32];
    int[] _shipLabelOrder = new int[32];
}
