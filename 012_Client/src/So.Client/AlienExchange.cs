/*
 * Draws the client's alien-contact overlay each frame and builds the ship-log text for hazard,
 * pod, encounter and intro notices. Draw is the per-frame entry point. It compares the client's
 * event counters with its own copies to spot new hails, transmissions and gains, refreshes a
 * single shared toast, draws the Lexicons panel, then fills one hail slot below the camera HUD.
 * Only one panel goes in that slot, in this order: the steward line, the dispatcher, the encounter
 * dialog, the encounter hook, and finally the latest transmission. The static *Text helpers only
 * format strings and choose a NoticeLevel, so the overlay log and the toast share the same
 * wording.
 */
using System;
using System.Linq;
using So.ClientCore;
using Tutorial = So.ClientCore.Tutorial;
using So.Contracts;
using So.Sim.Languages;
using So.Sim.Logistics;
using So.Sim.Social;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>
/// The overlay's own side of the alien exchange: the steward line, the incoming-hail
/// panel, the encounter dialog, the world's lesson toasts and the small happenings the
/// client needs nothing from the server to know (the Big Light, tide fronts).
/// </summary>
internal sealed class AlienComms
{
    /// <summary>
    /// Last value of online.TransmissionsReceived seen by Draw. A change means a new transmission
    /// arrived, which restarts the fade timer and clears a Close.
    /// </summary>
    private int _seen;
    /// <summary>
    /// Time the latest transmission arrived. It starts at negative infinity, so an overheard
    /// transmission counts as already faded until one arrives.
    /// </summary>
    private double _shownAt = double.NegativeInfinity;
    /// <summary>
    /// Last seen values of the comprehension-gain and grazer-notice counters. Toasts raises a toast
    /// only when the client's counter moves past these.
    /// </summary>
    private int _gains, _notices;
    /// <summary>
    /// The one toast line shared by every source here: text, colour and the time it was raised. The
    /// starting time of negative infinity means nothing shows until something writes it. Draw shows
    /// it for 5 seconds after at.
    /// </summary>
    private (string text, uint color, double at) _toast = ("", 0, double.NegativeInfinity);
    /// <summary>
    /// Set by the transmission panel's Close button. Cleared when the next transmission arrives.
    /// </summary>
    private bool _hidden;

    /// <summary>
    /// How long, in the same units as Draw's now, an overheard transmission that cannot be replied
    /// to stays up after it arrives. A transmission that can be replied to ignores this limit.
    /// </summary>
    public const double ShowSeconds = 40d;

    /// <summary>The alien encounter dialog: the offers, the answer, the end.</summary>
    public EncounterDialog Encounters { get; } = new();

    /// <summary>
    /// Instance of the last hail whose voice line was played. It stops the same encounter instance
    /// from being voiced twice. It starts at -1, before any instance has been voiced.
    /// </summary>
    private long _barked = -1;

    /// <summary>Small happenings: the Big Light's steps, the tide front's first swell.</summary>
    private readonly SmallHappenings _happenings = new();

    /// <summary>
    /// Id of the dispatcher line last spoken as an accept toast. DrawDispatcher sets it when Accept
    /// is pressed and a line exists.
    /// </summary>
    public string? Said { get; set; }

    // The steward: the game's one named voice. No source on screen, ever.
    private int _encounterViews;

    /// <summary>
    /// Steward counterpart of _seen and _shownAt. A new steward hail restarts the StewardSeconds
    /// window and clears any earlier Close.
    /// </summary>
    private int _stewardSeen; private double _stewardAt = double.NegativeInfinity;
    private bool _stewardHidden;

    /// <summary>
    /// How long a steward line stays in the hail slot after it arrives, unless closed sooner.
    /// </summary>
    public const double StewardSeconds = 14d;

    // The body the lexicons were last asked for at.
    private uint? _dockedAt;

    /// <summary>
    /// Order matters here. The counters are read first, so a newly arrived hail is already marked
    /// fresh when the panels decide what to show. Toast sources run in the order Toasts, PodToasts,
    /// then happenings, and the last one to write _toast in a frame wins. The toast is drawn above
    /// hailTop, whichever panel follows. After that, the first panel that applies draws and
    /// returns.
    /// </summary>
    public void Draw(UiContext ui, UiFont body, UiFont small, GameClient online, double now)
    {
        if (online.EncounterViews != _encounterViews)
        {
            _encounterViews = online.EncounterViews;
            // An encounter reaching the Open phase pops the dialog up. Later view changes in other
            // phases leave Encounters.Open as the dialog itself left it.
            if (online.Encounter is { Phase: EncounterPhaseCode.Open }) Encounters.Show();
            // The alien's voice: one line a hail, when one is written and has arrived.
            if (online.Encounter is { Phase: EncounterPhaseCode.Hail, Closed: false } v
                && v.Instance != _barked
                && EncounterTexts.VoiceLine(v) is { } line)
            { _barked = v.Instance; AudioDirector.Current?.Voice(line); }
        }
        float S = ui.Scale;
        // Top edge of the hail slot. Every panel below, and the toast one line above it, is laid
        // out from this value.
        float hailTop = CameraHud.HailTop(ui, body, small);
        // A changed counter means a new transmission. It restarts the fade clock and reopens a
        // panel the player had closed.
        if (online.TransmissionsReceived != _seen) { _seen = online.TransmissionsReceived; _shownAt = now; _hidden = false; }
        Toasts(online, now);
        PodToasts(online, now);
        if (_happenings.Step(ui, online, now, DateTimeOffset.UtcNow.ToUnixTimeSeconds()) is { } note)
            _toast = (note, Theme.Rgba(170, 190, 215, 235), now);
        // The toast lasts 5 time units from its at value. PodToasts rewrites at every frame during
        // a countdown, so the pod line stays up until the countdown ends.
        if (_toast.text.Length > 0 && now - _toast.at < 5)
            ui.Draw.Text(small, 18 * S, hailTop - small.LineHeight - 8 * S, _toast.text, _toast.color);
        // The Lexicons panel sits on the right edge, outside the hail slot. It is drawn every
        // frame before the slot is chosen, so none of the early returns below hide it.
        DrawLexicons(ui, small, online);
        if (online.StewardHails != _stewardSeen)
        {
            _stewardSeen = online.StewardHails; _stewardAt = now; _stewardHidden = false;
            // Played once per new steward hail. It plays even if the steward line has no text to
            // show.
            AudioDirector.Current?.Voice("sovereign_breathing");
        }
        // Highest priority in the slot. While a steward line is fresh and not closed, no
        // dispatcher, encounter or transmission panel is drawn.
        if (online.StewardHail is { } steward && !_stewardHidden && now - _stewardAt < StewardSeconds)
        { DrawSteward(ui, small, steward, new UiRect(16 * S, hailTop, MathF.Min(470 * S, ui.Width * .4f), 0)); return; }
        if (online.Dispatcher is { } hail)
        { DrawDispatcher(ui, small, hail, new UiRect(16 * S, hailTop, MathF.Min(470 * S, ui.Width * .4f), 0), now,
            a => online.AnswerDispatcher(a), () => online.KnowThisGame()); return; }
        if (Encounters.Open)
        { Encounters.Draw(ui, body, small, online.Encounter, c => online.ChooseEncounter(c), 16 * S, hailTop,
            h => online.ScriptOf(h),
            (c, crew) => { online.ChooseEncounterWithCrew(c, crew); }); return; }   // <- crew-taking battle offers
        // The hook is the smaller pre-dialog panel. Its height is computed before drawing because
        // it grows when the alien's language has a known script.
        if (EncounterDialog.HookWaiting(online, Encounters))
        { Encounters.DrawHook(ui, small, online.Encounter, c => online.ChooseEncounter(c),
            new UiRect(16 * S, hailTop, MathF.Min(470 * S, ui.Width * .4f),
                EncounterDialog.HookHeight(ui, small, online.Encounter?.Alien is { } ha && online.ScriptOf(ha.Language) is not null)),
            h => online.ScriptOf(h)); return; }
        // From here down, the panel shows the latest transmission. Close hides it until a new
        // transmission arrives.
        if (_hidden || online.Transmissions.Count == 0) return;
        AlienTransmission transmission = online.Transmissions[^1];   // the latest hail is the one that fits the panel
        // A transmission without text, or in a language with no known script, draws nothing.
        if (transmission.Text is not { } text || online.ScriptOf(text.Language) is not { } script) return;
        // Example: a transmission that can't be replied to, arriving at now = 100, is drawn until
        // now = 140. A transmission that can be replied to stays up until Close or until a newer
        // one arrives.
        if (!transmission.CanReply && now - _shownAt > ShowSeconds) return;   // an overheard transmission fades; a hail waits
        var language = online.LanguageOf(text.Language);
        // Width is capped at 470 units, or 40% of the screen on narrow displays. It is the same
        // width the other hail panels use, so the slot keeps its shape when the panels take turns.
        float w = MathF.Min(470 * S, ui.Width * .4f), pad = 12 * S, glyph = 14 * S;
        // The fixed height adds up, top to bottom: padding, the header line, two script rows at
        // 1.5 glyph heights each, two reading lines, a gap, and the button row (26 units). Rows of
        // answer tiles are added below.
        float h = pad * 2 + small.LineHeight + 6 * S + glyph * 1.5f * 2 + 6 * S
                  + (small.LineHeight + 2) * 2 + 8 * S + 26 * S;
        // Acknowledge is left out of the tiles because the separate Answer button sends it. A
        // transmission that can't be replied to gets no tiles.
        var verbs = transmission.CanReply ? transmission.Actions.Where(a => a != HailActionCode.Acknowledge).ToArray()
                                   : System.Array.Empty<HailActionCode>();
        float tileW = 128 * S;
        // Tiles that fit in the inner width (panel width less 24 units of padding). The extra 8
        // units account for the last tile needing no gap after it: n tiles take n·128 + (n−1)·8.
        // With S = 1 and a 470-unit panel: (470 − 24 + 8) / 136 = 3.33, giving 3 per row. Max(1,
        // …) keeps at least one tile per row, so the division below never divides by zero.
        int perRow = Math.Max(1, (int)((MathF.Min(470 * S, ui.Width * .4f) - 24 * S + 8 * S) / (tileW + 8 * S)));
        // Rounds up. For example, 7 verbs at 3 per row take (7 + 2) / 3 = 3 rows.
        int verbRows = (verbs.Length + perRow - 1) / perRow;
        h += verbRows * 30 * S;   // each row of answer tiles
        var r = new UiRect(16 * S, hailTop, w, h);
        ui.Panel(r, 8 * S, Theme.Rgba(70, 150, 140, 170));
        // The hailing ship's portrait.
        var hailing = online.NpcEntries.FirstOrDefault(n => n.Faction == "alien" && n.Language == text.Language
            && GameArt.FamilyOfHull(n.Hull) is not null);
        // The portrait is square, beside the panel's right edge. It is never taller than the
        // panel, and never larger than 120 units.
        float size = MathF.Min(h, 120 * S);
        ArtImages.Cover(ui.Draw, "portraits",
            hailing is null ? null
                : GameArt.TrafficFace(hailing.Role, hailing.Faction, hailing.Hull, hailing.ShipId, hailing.Name),
            new UiRect(r.Right + 8 * S, r.Y, size, size), 256, 6 * S);
        float y = r.Y + pad;
        // The header is trimmed to leave 90 units for the intent label, which is right-aligned on
        // the same line.
        ui.Label(small, r.X + pad, y,
            Hud.Fit(small, Loc.F("INCOMING  ·  {0}", language?.Name ?? Loc.T("Unknown language")), w - 2 * pad - 90 * S),
            Theme.Text);
        string intent = Loc.F("Intent: {0}", transmission.Intent);
        ui.Label(small, r.Right - pad - small.Measure(intent), y, intent,
            transmission.Intent == AlienIntent.Demand ? Theme.Warning : Theme.Accent);
        y += small.LineHeight + 6 * S;
        // DrawScript and DrawReading return the height they used. y moves down by exactly what the
        // text took, so the tile rows start just below it.
        y += AlienTextView.DrawScript(ui, script, text, r.X + pad, y, w - 2 * pad, glyph, AlienTextView.Glyph);
        y += 2 * S;
        y += AlienTextView.DrawReading(ui, small, script, text, r.X + pad, y, w - 2 * pad, Theme.Text) + 8 * S;
        float rowH = 24 * S;
        for (int i = 0; i < verbs.Length; i++)
        {
            // Tile i goes to column i % perRow and row i / perRow. With 3 per row, tile 4 sits in
            // column 1, row 1: 136 units across and 30 down.
            var cell = new UiRect(r.X + pad + (i % perRow) * (tileW + 8 * S), y + (i / perRow) * 30 * S, tileW, rowH);
            // The byte value of the verb keeps each tile's button id distinct within the panel.
            if (ui.Button("alien-verb-" + (byte)verbs[i], cell, VerbLabel(verbs[i], transmission.PassagePrice),
                    small, 4 * S)) online.ReplyToHail(transmission.TransmissionId, verbs[i]);
        }
        y += verbRows * 30 * S;
        float bx = r.X + pad;
        if (transmission.CanReply
            && ui.Button("alien-answer", new UiRect(bx, y, 104 * S, rowH), Loc.T("Answer"), small, 4 * S))
            online.ReplyToHail(transmission.TransmissionId, HailActionCode.Acknowledge);
        // Answer takes 104 units plus an 8-unit gap. The Study button moves right only when Answer
        // is present.
        if (transmission.CanReply) bx += 112 * S;
        // Studying needs a lab: only a world you are docked at offers the button.
        if (online.DockedBody.HasValue && !transmission.Studied
            && ui.Button("alien-study", new UiRect(bx, y, 170 * S, rowH),
                Loc.F("Study at lab ({0} cr)", 900), small, 4 * S))
            online.StudyText(transmission.TransmissionId);
        // Close only hides the panel on this client. No reply goes to the server.
        if (ui.Button("alien-close", new UiRect(r.Right - pad - 70 * S, y, 70 * S, rowH), Loc.T("Close"), small, 4 * S))
            _hidden = true;
        // The Record button toggles. Its label and command both come from the lexicon state the
        // client last received, which counts as not recording when none has arrived.
        bool recording = online.Lexicons?.Recording ?? false;
        if (ui.Button("alien-record", new UiRect(r.Right - pad - 70 * S - 8 * S - 96 * S, y, 96 * S, rowH),
                recording ? Loc.T("Recording") : Loc.T("Record"), small, 4 * S))
            online.Lexicon(recording ? LexiconCommandCode.StopRecording : LexiconCommandCode.StartRecording);
        if (language is not null)
        {
            // Shows the language's band and effective level. The translator mark appears when the
            // gear value exceeds learned plus researched, meaning the translator is carrying the
            // reading.
            string tag = Loc.F("{0} {1:0}", language.Band, language.Effective) +
                (language.Gear > language.Learned + language.Researched ? "  " + Loc.T("(translator)") : "");
            // Positions are laid out right to left: Close (70), a gap, Record (96), another gap,
            // then the tag, right-aligned against Record.
            ui.Label(small, r.Right - pad - 70 * S - 8 * S - 96 * S - 8 * S - small.Measure(tag), y + (rowH - small.LineHeight) / 2, tag, Theme.TextDim);
        }
    }

    /// <summary>
    /// Pay shows the full passage price. Negotiate shows half of it, using integer division, so
    /// 1001 shows as 500. Any code not listed, including Acknowledge, is labelled Answer.
    /// </summary>
    private static string VerbLabel(HailActionCode a, long price) => a switch
    {
        HailActionCode.Comply => Loc.T("Comply"),
        HailActionCode.Yield => Loc.T("Yield"),
        HailActionCode.Pay => Loc.F("Pay {0:N0} cr", price),
        HailActionCode.Negotiate => Loc.F("Negotiate {0:N0} cr", price / 2),
        HailActionCode.Refuse => Loc.T("Refuse"),
        HailActionCode.RequestDocking => Loc.T("Request docking"),
        HailActionCode.RequestAid => Loc.T("Request aid"),
        HailActionCode.OfferTrade => Loc.T("Offer trade"),
        _ => Loc.T("Answer"),
    };

    /// <summary>
    /// Lays out the intro dispatcher's hail at the given slot. It uses only the slot's position and
    /// width and computes its own height from the wrapped lines. Accept and Not now report through
    /// answer. The know button is drawn only when a callback is passed.
    /// </summary>
    internal void DrawDispatcher(UiContext ui, UiFont small, IntroHail hail, UiRect at, double now,
        Action<bool> answer, Action? know = null)
    {
        float S = ui.Scale;
        float pad = 12 * S, w = at.W;
        // The contact's own dispatcher line for this job — Earth Docks for the Sol path,
        // our Deep-taster for the Ossari, the Tally clerk for the Calcine.
        var lines = Tutorial.DispatcherLines.Current.Hail(hail.Scenario, hail.Order)
            .SelectMany(l => small.Wrap(l.Item2, w - 2 * pad).Append(""))
            .ToList();
        // Removes the blank after the last paragraph, so the height below doesn't count a trailing
        // gap. An empty script stays empty.
        if (lines.Count > 0) lines.RemoveAt(lines.Count - 1);
        float buttonH = 24 * S;
        float h = pad * 2 + small.LineHeight + 6 * S + lines.Count * (small.LineHeight + 2) + 8 * S + buttonH;
        var r = new UiRect(at.X, at.Y, w, h);
        ui.Panel(r, 8 * S);
        // The contact's portrait — resolved through the mission's role and giver.
        float size = MathF.Min(h, 120 * S);
        // Origin selects the header, the portrait and the toast voice. "ai" and "organic" have
        // their own header and portrait keys. Every other origin gets the Earth Docks header and
        // the "dispatcher" portrait key.
        string origin = StartingStory.OriginOfScenario(hail.Scenario);
        string who = origin == "ai" ? Loc.T("INCOMING  ·  unlisted fork")
            : origin == "organic" ? Loc.T("INCOMING  ·  Lees, unshared")
            : Loc.T("INCOMING  ·  Earth Docks dispatch");
        // FirstFound tries the named portrait first and the mission-role portrait as a fallback.
        string portrait = GameArt.FirstFound("portraits",
            origin == "sol" ? "dispatcher" : "contact_" + origin,
            GameArt.RolePortrait("missions", origin));
        ArtImages.Cover(ui.Draw, "portraits", portrait,
            new UiRect(r.Right + 8 * S, r.Y, size, size), 256, 6 * S);
        float y = r.Y + pad;
        ui.Label(small, r.X + pad, y, who, Theme.Accent);
        y += small.LineHeight + 6 * S;
        foreach (var l in lines) { ui.Label(small, r.X + pad, y, l, Theme.Text); y += small.LineHeight + 2; }
        y += 8 * S;
        if (ui.Button("dispatch-accept", new UiRect(r.X + pad, y, 104 * S, buttonH), Loc.T("Accept"),
                small, 4 * S)) { answer(true);
            // The accepting line only a Sol-office dispatcher says; the others get it
            // when their job is given over the counter, in their own voice.
            if (Tutorial.DispatcherLines.Current.Line("accepted", origin) is { } line)
            {
                // The toast is drawn by Draw on a later frame, because Draw draws the toast before
                // it gets to this panel.
                _toast = (line, Theme.Rgba(170, 190, 215, 235), now);
                Said = Tutorial.DispatcherLines.LineId(Tutorial.DispatcherLines.Key(origin, "accepted"));
            } }
        if (ui.Button("dispatch-later", new UiRect(r.X + pad + 112 * S, y, 104 * S, buttonH), Loc.T("Not now"),
                small, 4 * S)) answer(false);
        // The short road: name this game and your record skips the catch-up jobs.
        if (know is not null
            && ui.Button("dispatch-know", new UiRect(r.X + pad + 224 * S, y,
                    MathF.Max(104 * S, small.Measure(Loc.T("I know this game")) + 24 * S), buttonH),
                Loc.T("I know this game"), small, 4 * S)) know();
    }

    /// <summary>
    /// The Stewardship's one line: dark red, between hail and toast weight, with the
    /// dim portrait still where it lived. No name, no faction, no object offered.
    /// Close-only — the line is sealed, as the Stewardship meant it.
    /// </summary>
    internal void DrawSteward(UiContext ui, UiFont small, SovereignHail hail, UiRect at)
    {
        // Same layout as the dispatcher panel, with a dark-red panel and a single Close button.
        // The text comes from GameClient.StewardLine for the hail's line code.
        float S = ui.Scale;
        float pad = 12 * S, w = at.W;
        var lines = small.Wrap(GameClient.StewardLine(hail.Line), w - 2 * pad).ToList();
        float buttonH = 24 * S;
        float h = pad * 2 + small.LineHeight + 6 * S + lines.Count * (small.LineHeight + 2) + 8 * S + buttonH;
        var r = new UiRect(at.X, at.Y, w, h);
        ui.Panel(r, 8 * S, Theme.Rgba(150, 40, 36, 190));
        // The portrait; its initials where the image is missing.
        float size = MathF.Min(h, 120 * S);
        var img = new UiRect(r.Right + 8 * S, r.Y, size, size);
        // Cover returns false when no image was drawn. A dark tile with centred initials then
        // takes the portrait's place, so the slot never shows a gap.
        if (!ArtImages.Cover(ui.Draw, "portraits", GameArt.CharacterPortrait("steward"), img, 256, 6 * S))
        {
            ui.Panel(img, 6 * S, Theme.Rgba(30, 30, 34, 220));
            string mark = EncounterDialog.Initials(Loc.T("Steward"));
            ui.Label(small, img.X + (img.W - small.Measure(mark)) / 2, img.Y + (img.H - small.LineHeight) / 2,
                mark, Theme.TextDim);
        }
        float y = r.Y + pad;
        ui.Label(small, r.X + pad, y, Loc.T("INCOMING  ·  no name  ·  no source"), Theme.Hostile);
        y += small.LineHeight + 6 * S;
        foreach (var l in lines) { ui.Label(small, r.X + pad, y, l, Theme.Text); y += small.LineHeight + 2; }
        y += 8 * S;
        // Closing lasts until the next steward hail, which clears _stewardHidden in Draw. Without
        // a close, the line still leaves after StewardSeconds.
        if (ui.Named(Loc.T("Close the hail")).Button("steward-close", new UiRect(r.Right - pad - 70 * S, y, 70 * S, buttonH), Loc.T("Close"),
                small, 4 * S)) _stewardHidden = true;
    }

    /// <summary>
    /// The Lexicons panel: what the holder can do with the words — compile recordings,
    /// sell or study lexicons, buy the Archive's texts, study the texts held.
    /// Quiet until there is something in it; Close on a text lives with the hail.
    /// </summary>
    private void DrawLexicons(UiContext ui, UiFont small, GameClient online)
    {
        uint? docked = online.DockedBody?.Id;
        // Queries again each time the docked body changes, including undocking to null. Without
        // this, a lexicon list from the last station would stay.
        if (docked != _dockedAt) { _dockedAt = docked; online.QueryLexicons(); }
        var lex = online.Lexicons;
        if (online.DockedBody is null || lex is null) return;
        var recorded = online.Languages.Where(l => l.Recorded > 0).ToList();
        // The panel stays off while nothing is listed. This means no recordings, lexicons, archive
        // texts or held texts.
        if (recorded.Count == 0 && lex.Lexicons.Length == 0 && lex.Archive.Length == 0 && lex.Texts.Length == 0) return;
        float S = ui.Scale, w = MathF.Min(420 * S, ui.Width * .36f);
        // These row counts use the same caps as the Take calls below (6 lexicons, 4 archive, 4
        // texts), so the panel height matches the rows drawn.
        int lines = recorded.Count + Math.Min(6, lex.Lexicons.Length) + Math.Min(4, lex.Archive.Length)
            + Math.Min(4, lex.Texts.Length);
        float lineH = 22 * S;
        var r = new UiRect(ui.Width - w - 16 * S, ui.Height * .30f, w, 12 * S + small.LineHeight + lines * (lineH + 4 * S) + 8 * S);
        ui.Panel(r, 8 * S, Theme.Rgba(70, 150, 140, 150));
        float x = r.X + 10 * S, y = r.Y + 8 * S;
        ui.Label(small, x, y, Loc.F("LEXICONS  ·  cartridges {0}", lex.Cartridges) + (lex.OfficeHere ? "  ·  " + Loc.T("contact office here") : ""), Theme.Text);
        if (lex.OfficeHere)   // the clerk's portrait: the office's faction in the clerk's dress
        {
            // The clerk's portrait sits to the left of the panel. It is drawn only where the
            // station has a contact office, using the current system's faction. The docked body's
            // name, or the system id, serves as the third argument.
            string faction = Factions.OfSystem(online.Galaxy.Find(online.SystemId));
            float size = MathF.Min(r.H, 96 * S);
            ArtImages.Cover(ui.Draw, "portraits", GameArt.RolePortrait("clerk", faction,
                    online.DockedBody?.Name ?? online.SystemId.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new UiRect(r.X - size - 8 * S, r.Y, size, size), 256, 6 * S);
        }
        y += small.LineHeight + 4 * S;
        // Local helper that draws one row and advances the shared y by a row height plus 4 units.
        // An empty button label gives a text-only row.
        void row(string id, string text, string button, Action act)
        {
            ui.Label(small, x, y + (lineH - small.LineHeight) / 2, Hud.Fit(small, text, w - 140 * S), Theme.TextDim);
            if (button.Length > 0 && ui.Button(id, new UiRect(r.Right - 10 * S - 120 * S, y, 120 * S, lineH), button, small, 4 * S)) act();
            y += lineH + 4 * S;
        }
        foreach (var l in recorded)
            row("lex-compile-" + l.Handle, Loc.F("{0}: {1} entries recorded", l.Name, l.Recorded), Loc.T("Compile"), () => online.Lexicon(LexiconCommandCode.Compile, default, l.Handle));
        foreach (var l in lex.Lexicons.Take(6))
        {
            // An unreadable lexicon still takes a row, but shows only its label with no action.
            if (!l.Readable) { row("lex-" + l.ItemId, l.Label, "", () => { }); continue; }
            string summary = Loc.F("{0} · {1} entries · +{2} new", l.Label, l.Entries, l.NewEntries)
                + (l.OfficeNew.Length > 0 ? " · " + Loc.F("new to offices: {0}", l.OfficeNew) : "");
            // When an office offer exists, the row offers a sale at that price. Otherwise the
            // lexicon can be studied instead.
            if (l.OfficeOffer > 0)
                row("lex-sell-" + l.ItemId, summary, Loc.F("Sell {0} cr", l.OfficeOffer), () => online.Lexicon(LexiconCommandCode.SellToOffice, l.ItemId));
            else
                row("lex-study-" + l.ItemId, summary, Loc.T("Study"), () => online.Lexicon(LexiconCommandCode.Study, l.ItemId));
        }
        foreach (var a in lex.Archive.Take(4))
            row("lex-archive-" + a.Index, Loc.F("Archive text {0}", a.Index + 1) + (a.Owned ? " " + Loc.T("(held)") : ""),
                a.Owned ? "" : Loc.F("Buy {0} cr", a.Price), () => online.Lexicon(LexiconCommandCode.BuyArchive, default, 0, "", a.Index));
        foreach (var t in lex.Texts.Take(4))
            row("lex-text-" + t.ItemId, t.Label + (t.Studied ? " " + Loc.T("(studied)") : ""),
                t.Readable && !t.Studied ? Loc.T("Study at lab") : "", () => online.Lexicon(LexiconCommandCode.StudyText, t.ItemId));
    }

    /// <summary>
    /// The toasts the overlay raises on its own: what a language gain paid, and what
    /// the grazers did.
    /// </summary>
    private void Toasts(GameClient online, double now)
    {
        // Each counter change reads only the latest gain. Several gains arriving between two
        // frames show as one toast.
        if (online.ComprehensionGains != _gains)
        {
            _gains = online.ComprehensionGains;
            if (online.LastComprehension is { } g)
            {
                var l = online.LanguageOf(g.Language)?.Name ?? Loc.T("language");
                // A positive gain reports points, source and the new band and level, in a fresh
                // colour when the band went up. Zero or less means the source had nothing more to
                // teach.
                _toast = g.Points > 0
                    ? (Loc.F("{0}: +{1:0} language points ({2}), now {3} {4:0}", l, g.Points, g.Source, g.Band, g.Effective)
                        + (g.BandUp ? "  ·  " + Loc.T("new band") : ""), g.BandUp ? AlienTextView.Fresh : Theme.Accent, now)
                    : (Loc.F("{0}: nothing more to learn from that right now", l), Theme.TextDim, now);
            }
        }
        if (online.GrazerNotices != _notices)
        {
            _notices = online.GrazerNotices;
            if (online.LastGrazerNotice is { } n)
                _toast = n.Code switch
                {
                    GrazerNoticeCode.Skimmed => (Loc.F("Skimming the grazers' wake: {0:0.00} t of Grazer Oil", n.Tonnes), Theme.Good, now),
                    GrazerNoticeCode.Hit => (Loc.T("A grazer's disruption pulse shoves the ship and drains the shield"), Theme.Warning, now),
                    GrazerNoticeCode.Hostile => (Loc.T("Grazers cannot be harmed. The herd turns on you and will not let anyone skim for a while"), Theme.Hostile, now),
                    GrazerNoticeCode.Sampled => (Loc.F("Tissue sample taken from a calm grazer, without harm: {0:0.0} t of samples held (labs at hubs buy them)", n.Tonnes), Theme.Good, now),
                    _ => (Loc.T("Hold full: no room for Grazer Oil"), Theme.Warning, now),
                };
        }
    }

    /// <summary>
    /// A hazard's ship lines, one place for the Hazards panel's log and the toast. Places
    /// come by name; a system this copy's charts lack gets the honest "somewhere".
    /// </summary>
    internal static (string Text, NoticeLevel Level) HazardText(GameClient online, HazardNotice h)
    {
        // Systems missing from the client's galaxy get a generic place instead of a name lookup.
        string where = online.Galaxy.Exists(h.SystemId) ? online.PlaceName(h.SystemId) : Loc.T("an unknown system");
        switch (h.Code)
        {
            case HazardNoticeCode.Ejected:
                return (Loc.F("The horizon threw you out, badly damaged: you are in {0}", where), NoticeLevel.Trouble);
            case HazardNoticeCode.VoidTouched:
                // The void card's first text item starts the line, and the void-touched note is
                // added after it.
                return (VoidCard.Text(h.Detail).Item1 + ". " + Loc.T("The ship came back void-touched."), NoticeLevel.Trouble);
            case HazardNoticeCode.Misjumped:
                return (Loc.F("MISJUMP: the seam bent the jump; you arrived in {0}", where), NoticeLevel.Warning);
            case HazardNoticeCode.ThroughThroat:
                return (Loc.F("Through the throat: you are in {0}", where), NoticeLevel.Info);
            case HazardNoticeCode.StrangerInbound:
                return (StrangerLine(online, h.SystemId, where), NoticeLevel.Warning);
            case HazardNoticeCode.ThroatNotLearned:
                return (Loc.T("The throat throws you back: going through a wormhole needs Wormhole Transit"), NoticeLevel.Warning);
            case HazardNoticeCode.ThroatNotIdentified:
                return (Loc.T("The throat throws you back: scan the mouth to identify it before you go through"), NoticeLevel.Warning);
            case HazardNoticeCode.HaloRising:
                return (Loc.F("The star in {0} brightens on one side: a plasma cone comes in seconds. Get a planet between you and the star", where), NoticeLevel.Trouble);
            case HazardNoticeCode.HaloBurning:
                return (Loc.T("You are in the open inside the plasma cone, and burning. Get behind a planet"), NoticeLevel.Trouble);
            case HazardNoticeCode.ChorusCharging:
                return (Loc.T("Static is crawling over the hull: the ring is charging it. Keep away from other ships"), NoticeLevel.Warning);
            case HazardNoticeCode.ChorusArc:
                return (Loc.T("Ring lightning: an arc jumped between your hull and a ship flying close"), NoticeLevel.Trouble);
            case HazardNoticeCode.SlowHour:
                return (Loc.F("Your ship's clock is {0} minutes behind the station's. It was not, before the shimmer", 11), NoticeLevel.Warning);
            case HazardNoticeCode.GateThrough:
                return (Loc.F("The gate took you to {0}, and closed behind you. There is no way back through it", where), NoticeLevel.Warning);
            case HazardNoticeCode.GateCollapsed:
                return (Loc.F("The shifting gate in {0} collapsed behind a ship. It will open somewhere else next time", where), NoticeLevel.Info);
            case HazardNoticeCode.GateTooBig:
                return (Loc.T("The shifting gate will not take a hull this big"), NoticeLevel.Warning);
            case HazardNoticeCode.KilonovaFire:
                return (Loc.F("The kilonova's fire in {0} is close: it burns through every layer. Keep to its edge", where), NoticeLevel.Trouble);
            case HazardNoticeCode.CometDebris:
                return (Loc.F("A comet is falling through {0}: its head and tail are thick with debris that strips shields", where), NoticeLevel.Trouble);
            case HazardNoticeCode.BowShock:
                return (Loc.F("The runaway star's bow shock is on you in {0}: shields draining. Get off the shell", where), NoticeLevel.Trouble);
            case HazardNoticeCode.ColdShadow:
                return (Loc.F("The cold wanderer's shadow is over you in {0}: the cold is draining the shields", where), NoticeLevel.Warning);
            case HazardNoticeCode.SupernovaLight:
                return (Loc.F("THE BIG LIGHT in {0}: the star has gone. The flash drains shields, and the shell behind it burns through every layer. Keep ahead of the shell or away from the star", where), NoticeLevel.Trouble);
            case HazardNoticeCode.BeamRising:
                return (Loc.F("The star in {0} brightens on one side: a gamma-ray beam comes in seconds, on a fixed line. Get a planet between you and the star", where), NoticeLevel.Trouble);
            case HazardNoticeCode.BeamBurning:
                return (Loc.F("You are in the gamma-ray beam in {0}: burning through every layer. Get behind a world", where), NoticeLevel.Trouble);
            case HazardNoticeCode.ChirpRipples:
                return (Loc.F("Ripples from a black-hole merger near {0} are in the instruments. For a week a jump may land somewhere else; plan for slack", where), NoticeLevel.Warning);
            case HazardNoticeCode.ChirpFlash:
                return (Loc.F("The merger near {0} ended in a flash. New seams stand where space tore; mind your jumps", where), NoticeLevel.Warning);
            case HazardNoticeCode.SignalSounding:
                return (Loc.F("THE SIGNAL near {0} is sounding: one burst of 72 seconds, once. Listen", where), NoticeLevel.Warning);
            case HazardNoticeCode.ThreadShifted:
                return (Loc.F("THE THREAD: you crossed the cosmic string just before the jump, and the lens bent it: you arrived in {0}", where), NoticeLevel.Warning);
            case HazardNoticeCode.RibCut:
                return (Loc.F("You cut a shell rib in {0}: its Old-maker Alloy is adrift beside you. Scoop it before it fades", where), NoticeLevel.Info);
            case HazardNoticeCode.AlienHail:
                return (Loc.T("Unknown anomaly detected. Power systems and unknown materials detected. Recommend avoid contact."), NoticeLevel.Trouble);
            case HazardNoticeCode.OneAiStasis:
                return (Loc.T("It lifts its hand. Every ship that fired on it is held still"), NoticeLevel.Trouble);
            case HazardNoticeCode.OneAiVanish:
                return (Loc.T("It snaps its fingers"), NoticeLevel.Trouble);
            case HazardNoticeCode.OneAiMoved:
                return (Loc.F("The anomaly has left {0}", where), NoticeLevel.Info);
            case HazardNoticeCode.StarDimmed:
                // Share is a fraction, so 0.25 prints as "25%".
                return (Loc.F("The star of {0} burns {1:0}% dimmer than the charts say. Something fed here",
                    where, h.Share * 100), NoticeLevel.Warning);
            default:
                // Every hazard code not matched above shows the hull-too-big-for-the-throat line.
                return (Loc.T("This hull is too big for the throat: it will not take you"), NoticeLevel.Warning);
        }
    }

    /// <summary>
    /// The stranger's line: the observatories see every inbound hull, so the onset reads
    /// true to the time — "38 hours out" at first sight, "crossing now, gone in about 3
    /// hours" once it is there — never a vague distance.
    /// </summary>
    private static string StrangerLine(GameClient online, uint system, string where)
    {
        // Looks up the Stranger passing this system at the client's orbit clock. With no match,
        // the line gives no timing.
        long now = online.OrbitNow;
        if (Strangers.Around(online.Galaxy, now).FirstOrDefault(x => x.System == system) is not { } f)
            return Loc.F("Observatories report a Stranger inbound to {0}", where);
        // Both spans are divided by 30, and the formatting below treats the result as seconds.
        // Arrival is clamped at zero once it is past. Stay runs from arrival, or from now if it is
        // already crossing, until it leaves.
        long away = Math.Max(0, f.Arrives - now) / 30;
        long stay = (f.Leaves - Math.Max(now, f.Arrives)) / 30;
        // Example: away = 9000 gives "2 h 30 m". Hours and minutes use integer division, so
        // leftover minutes are dropped from both hours values.
        return away <= 0
            ? Loc.F("A Stranger is crossing {0}: something from another star, gone in about {1} h", where, stay / 3600)
            : Loc.F("Observatories report a Stranger inbound to {0} in {1} h {2:00} m: something from another star, crossing for about {3} h before it is gone",
                where, away / 3600, away % 3600 / 60, stay / 3600);
    }

    /// <summary>
    /// The signal reading lines, one place for the docked panel and the toast: each
    /// exposure and the cost-opinion verdict. Lines that said nothing are skipped up
    /// there; here every line is one worth showing.
    /// </summary>
    internal static string ReadingText(GameClient online, SignalReading r)
    {
        // The lines come already filtered by the client. Joining them with ". " gives one
        // sentence-style log entry, with the first-reader remark added at the end.
        var lines = online.ReadingLines(r);
        return string.Join(". ", lines) + (r.First ? ". " + Loc.T("No one has read it before you") : "");
    }

    /// <summary>
    /// The escape pod's ship lines, one place for the overlay's log and the toast:
    /// name the place by name where the client's charts know it, else the hangar.
    /// </summary>
    internal static (string Text, NoticeLevel Level) PodText(GameClient online, PodNotice p)
    {
        // A system the galaxy doesn't contain falls back to naming the hangar.
        string where = online.Galaxy.Exists(p.SystemId) ? online.PlaceName(p.SystemId) : Loc.T("your hangar");
        switch (p.Kind)
        {
            case PodNoticeCode.Ejected:
                string ejected = Loc.F("You ejected. Your escape pod cannot be harmed and docks at {0} in {1} s", where, p.Seconds);
                // A resolved claim takes precedence over the insurance-replacement note. The
                // rare-wreck note is added independently of both.
                string? resolution = GameClient.ClaimText(online.PodClaim);
                return (ejected + (resolution is not null ? "  ·  " + resolution
                    : p.Replaced ? "  ·  " + Loc.T("insurance paid: your replacement waits there") : "")
                    + (p.RareWreck ? "  ·  " + Loc.T("the wreck left sections you can recover (Fleet)") : ""), NoticeLevel.Trouble);
            case PodNoticeCode.Diverted:
                return (Loc.F("Your hangar refused the pod: it docked at {0}, a neutral refuge. Services offers Return home", where), NoticeLevel.Warning);
            default:
                // Any kind other than Ejected or Diverted is treated as the docked message. It
                // names the boarded ship, or the starter Workboat when none was boarded.
                return (p.Boarded.Length > 0
                    ? Loc.F("Your pod docked at {0}: you boarded {1}", where, p.Boarded)
                    : Loc.F("Your pod docked at {0}: a starter Workboat waits for you", where), NoticeLevel.Warning);
        }
    }

    /// <summary>The pod countdown, one line a second, the timer never stopping.</summary>
    private void PodToasts(GameClient online, double now)
    {
        // Runs every frame while the pod counts down, resetting the toast's time each frame. This
        // keeps the countdown on screen and overrides other toast sources except happenings. Once
        // seconds reach zero, the last line fades after 5 units.
        if (!online.InPod || online.LastPodNotice is not { } p || online.PodSecondsLeft <= 0) return;
        _toast = (Loc.F("Escape pod: docking at {0} in {1} s",
            online.Galaxy.Exists(p.SystemId) ? online.PlaceName(p.SystemId) : Loc.T("your hangar"),
            online.PodSecondsLeft), Theme.Warning, now);
    }

    /// <summary>
    /// The encounter's later ships as a ship log line: the outcome plus the extra lines
    /// past the one each hail showed, one place for the toast and the panel's log.
    /// </summary>
    internal static (string Text, NoticeLevel Level) EncounterLaterText(EncounterView v)
    {
        // The outcome line comes first. Every encounter line with non-empty text follows, joined
        // by "  ·  ".
        string outcome = EncounterTexts.Outcome(v.Scenario, v.Outcome, v.Vars, v.Lines);
        string extra = string.Join("  ·  ", v.Lines.Select(EncounterTexts.Line).Where(t => t.Length > 0));
        return (Loc.F("{0}: {1}", EncounterTexts.Title(v.Scenario), outcome) + (extra.Length > 0 ? "  ·  " + extra : ""),
            v.Result == EncounterResultCode.Destroyed ? NoticeLevel.Trouble : NoticeLevel.Warning);
    }

    /// <summary>
    /// Builds the intro progress notice for the player's origin. The level is Warning in both the
    /// step and the finished case.
    /// </summary>
    internal static (string Text, NoticeLevel Level) IntroText(IntroNotice n, string origin = "sol")
    {
        // Done values 1 to 5 are cast to IntroVerb, and the lowercased name forms a "done_<verb>"
        // key for the origin's dispatcher. Anything outside that range gives no done text.
        string? shipped = n.Done is >= 1 and <= 5 ? ((IntroVerb)(byte)n.Done).ToString().ToLowerInvariant() : null;
        string done = shipped is null ? "" : (Tutorial.DispatcherLines.Current.Line("done_" + shipped, origin) ?? Loc.T("Done.")) + " ";
        // Zero or negative lesson counts add nothing. A single lesson gets an origin-specific
        // sentence. Two or more get a count.
        string lessons = n.Lessons <= 0 ? "" : " " + (n.Lessons == 1
            ? (origin == "ai" ? Loc.T("A lesson is entered in your jobs too.")
              : origin == "organic" ? Loc.T("A lesson waits in your jobs too.")
              : Loc.T("A lesson is in your jobs too."))
            : Loc.F("{0} lessons are in your jobs too.", n.Lessons));
        // A finished intro reports the standing gained with the origin's faction, and Tier 1 hull
        // training. Otherwise the current step out of the total is reported.
        if (n.Finished)
            return (done + (origin == "ai"
                ? Loc.F("Intake complete: +{0:0} Calcine standing and Tier 1 hull training. The Tally's boards will take your seat now.", n.Standing)
                : origin == "organic"
                    ? Loc.F("Feeding complete: +{0:0} Ossari standing and Tier 1 hull training. The reef's boards will feed you now.", n.Standing)
                    : Loc.F("Intro complete: +{0:0} Sol standing and Tier 1 hull training. The job boards are yours now.", n.Standing)) + lessons, NoticeLevel.Warning);
        return (done + (origin == "ai"
            ? Loc.F("The Tally clerk: entry {0} of {1} is in your jobs.", n.Step, n.Steps)
            : origin == "organic"
                ? Loc.F("The Deep-taster: feeding {0} of {1} is in your jobs.", n.Step, n.Steps)
                : Loc.F("Training office: intro step {0} of {1} is in your jobs.", n.Step, n.Steps)) + lessons, NoticeLevel.Warning);
    }
}
