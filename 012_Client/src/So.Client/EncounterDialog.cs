/*
 * Draws one encounter in two forms and turns keys and clicks into choices. DrawHook paints a
 * compact box with a heading, the hook text, an optional alien line, a progress line and Open and
 * Leave buttons. Draw paints the full panel only while Open is set: the outcome of a resolved
 * play, the step text, one button per choice with an odds chip, optional crew and cost rows, and a
 * Leave button. Keys, Show, Close and the panels' own Open and Close buttons all share the Open
 * flag. Choices go out through the caller's callbacks or GameClient.ChooseEncounter, and index 0
 * means leaving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using So.ClientCore;
using So.Contracts;
using So.Sim.Languages;
using So.Sim.Skills;
using So.UI;

namespace So.Client;

// The encounter, in two shapes: a small HAIL box in the corner of the map, and
// the full dialog with the choices, the crew rows and the outcome.
internal sealed class EncounterDialog : IFullPanel
{
    /// <summary>
    /// Set by Show, the open key and the hook's Open button. Cleared by Close, the close key and
    /// button, a null client or view in Keys, and a null view in Draw.
    /// </summary>
    public bool Open { get; private set; }

    public void Close() => Open = false;

    void IFullPanel.Close(UiContext ui) => Close();

    public void Show() => Open = true;

    /// <summary>
    /// True when the client reports an open encounter that the full dialog is not showing.
    /// </summary>
    public static bool HookWaiting(GameClient online, EncounterDialog dialog) =>
        online.EncounterOpen && !dialog.Open;

    // The dialog's keys. Closed: the open key opens it. A resolved play: the
    // first choice key closes it. Otherwise the four choice keys choose.
    public bool Keys(GameClient online, Func<GameAction, bool> hit)
    {
        // With no client the dialog closes and the key is left unhandled.
        if (online is null) { Open = false; return false; }
        if (!Open)                                     // the open key
        {
            // The open key only opens the dialog while the client reports an encounter.
            if (online.EncounterOpen && hit(GameAction.Interact)) { Open = true; return true; }
            return false;
        }
        var v = online.Encounter;
        // The encounter view has gone, so the dialog shuts rather than draw stale choices.
        if (v is null) { Open = false; return false; }
        if (v.Closed)
        {
            // Close(true) runs only when Slot1 was hit, because of the short-circuit; every other
            // key is ignored while the result shows.
            return hit(GameAction.Slot1) && Close(true);
        }
        for (int i = 0; i < 4; i++)
        {
            // Slot1 to Slot4 map to choice indexes 1 to 4. A key whose number no offered choice
            // carries sends nothing.
            if (hit(GameAction.Slot1 + i)
                && v.Choices.Any(c => c.Index == i + 1)) { online.ChooseEncounter(i + 1); return true; }
        }
        // A slot key with no matching choice is still reported as handled.
        return Enumerable.Range(0, 4).Any(i => hit(GameAction.Slot1 + i));
    }

    /// <summary>
    /// Lets Keys clear Open inside a boolean expression and return the given value.
    /// </summary>
    private bool Close(bool result) { Open = false; return result; }

    // A choice that puts a crew member at it gets a row of its own.
    private static bool CrewRow(EncounterChoiceInfo c) =>
        c.CrewRole.Length > 0 && c.Crew.Length > 0 && !c.CrewNeeded;

    /// <summary>
    /// Lays out one line of runs left to right from x. Each run is either readable text or
    /// untranslated glyphs, and the line is cut with an ellipsis when the runs overflow width.
    /// </summary>
    private static void ReadingLine(UiContext ui, UiFont font, AlienScript script,
                             AlienText text, float x, float y, float width)
    {
        // Glyphs are drawn at 72% of the line height; a 20-unit line gives 14.4-unit glyphs.
        float size = font.LineHeight * 0.72f;
        float space = font.Measure(" ");
        // Room for the ellipsis is held back. With x 0, width 200 and a 10-wide ellipsis, a run
        // that would end past 190 is replaced by the ellipsis and drawing stops.
        float dot = font.Measure("…");
        float cx = x;
        foreach (var run in text.Runs)
        {
            bool said = run.Text.Length > 0;
            // A run with text is measured as text; otherwise its width comes from its glyph count
            // at the glyph size.
            float w = said ? font.Measure(run.Text) : AlienTextView.RunWidth(script, run.Glyphs.Length, size);

            // A WordStart run, unless it is first, takes back the gap added after the previous
            // run, so it abuts it.
            if (run.Kind == AlienRunKind.WordStart && cx > x) { cx -= space; }

            // A line too long to fit ends in an ellipsis.
            if (cx + w > x + width - dot) { ui.Label(font, cx, y, "…", Theme.TextDim); return; }

            // Fresh text gets its own colour. Glyph runs are centred vertically in the text line.
            if (said) { ui.Label(font, cx, y, run.Text, run.Fresh ? AlienTextView.Fresh : Theme.Text); }
            else { AlienTextView.DrawRun(ui, script, run.Glyphs, cx, y + (font.LineHeight - size) / 2f, size, AlienTextView.GlyphDim); }
            // Every run advances by its width plus one space.
            cx += w + space;
        }
    }

    // The hail box's height.
    public static float HookHeight(UiContext ui, UiFont small, bool alien = false) {
        // The 24 scaled units cover DrawHook's 12-unit padding at top and bottom, added to the
        // heading line.
        float reading = 24f * ui.Scale + small.LineHeight;
        // Example at scale 1 with 16-unit lines and no alien line: 40 for the heading, 6 + 3 × 18
        // = 60 for the reading, and 32 for the buttons, giving 132.
        return reading                                        // the heading
            + 6f * ui.Scale + (small.LineHeight + 2f * ui.Scale) * (alien ? 4 : 3)   // the reading
            + 8f * ui.Scale + 24f * ui.Scale;                 // the button row
    }

    public void DrawHook(UiContext ui, UiFont small, EncounterView view, Action<int> choose,
                         UiRect box, Func<uint, AlienScript?>? scripts = null) {
        // A resolved play draws no hail box.
        if (view is null || view.Closed) return;
        float s = ui.Scale, pad = 12f * s;
        ui.Panel(box, 8f * s, Theme.Rgba(200, 160, 80, 170));
        // The portrait sits 8 units right of the box, as a square no taller than the box and at
        // most 110 units.
        Face(ui, small, view, new UiRect(box.Right + 8f * s, box.Y, MathF.Min(box.H, 110f * s), MathF.Min(box.H, 110f * s)));

        float y = box.Y + pad;
        string heading = Loc.F("{0}  ·  {1}", HookWord(view.Hook), EncounterTexts.Speaker(view));
        ui.Label(small, box.X + pad, y, Hud.Fit(small, heading, box.W - 2f * pad), Theme.Warning);
        y += small.LineHeight + 6f * s;

        var progress = EncounterTexts.Progress(view);
        // The text takes three lines, or two when a progress line needs the third slot that
        // HookHeight counts.
        foreach (var line in small.Wrap(EncounterTexts.Hook(view), box.W - 2f * pad).Take(progress.Length > 0 ? 2 : 3)) {
            ui.Label(small, box.X + pad, y, line, Theme.Text);
            y += small.LineHeight + 2f * s;
        }
        // The alien's words, drawn only in a script the client knows.
        var alien = view.Alien;
        // The alien line is drawn only when the caller supplies a lookup and it returns a script
        // for the language.
        AlienScript? script = alien is not null && scripts is not null ? scripts(alien.Language) : null;
        if (script is not null) { ReadingLine(ui, small, script, alien!, box.X + pad, y, box.W - 2f * pad); y += small.LineHeight + 2f * s; }
        // The progress line is accent-coloured while AwaitChoice is positive and dim otherwise.
        if (progress.Length > 0) ui.Label(small, box.X + pad, y, Hud.Fit(small, progress, box.W - 2f * pad),
            // accent, while a choice is awaited
            view.AwaitChoice > 0 ? Theme.Accent : Theme.TextDim);

        // aw is the button height and bw the Leave button width; the button row sits on the box's
        // bottom padding.
        float aw = 24f * s, bw = 90f * s, by = box.Bottom - pad - aw;
        // For a watcher, a line naming the chooser is drawn above the button row.
        if (view.Watching)
            ui.Label(small, box.X + pad, box.Bottom - pad - small.LineHeight - 30f * s,
                Hud.Fit(small, Loc.F("{0} chooses for the party.", view.Chooser), box.W - 2f * pad), Theme.TextDim);
        string openName = Loc.F("Open ({0})", KeyBindings.Key(GameAction.Interact));
        // Opening only sets Open; the full panel appears on Draw's next call.
        if (ui.Named(Loc.T("Open the encounter")).Button("enc-open", new UiRect(box.X + pad, by, 150f * s, aw),
                                       openName, small, 4f * s)) Open = true;
        // Watchers get no Leave button. Leaving sends choice 0.
        if (!view.Watching &&
            ui.Named(Loc.T("Leave the encounter")).Button("enc-hook-leave", new UiRect(box.Right - pad - bw, by, bw, aw),
                          Loc.T("Leave"), small, 4f * s)) choose(0);
    }

    public void Draw(UiContext ui, UiFont body, UiFont small, EncounterView view,
                     Action<int> choose, float x, float y, Func<uint, AlienScript?>? scripts = null,
                     Action<int, string[]>? chooseWithCrew = null) {
        // A null view also closes the dialog; a closed dialog draws nothing.
        if (!Open || view is null) { if (view is null) Open = false; return; }
        // The panel is at most 520 scaled units wide and at most 44% of the screen.
        float s = ui.Scale, w = MathF.Min(520f * s, ui.Width * 0.44f);
        float pad = 14f * s, cw = w - 2f * pad, rowH = 26f * s;

        // The engine's own outcome text when a play has resolved.
        bool resolved = view.Phase == EncounterPhaseCode.Result;
        // Outcome text exists only in the Result phase and is capped at five wrapped lines.
        string outcome = resolved ? EncounterTexts.Outcome(view.Scenario, view.Outcome, view.Vars, view.Lines) : "";
        var outcomeLines = small.Wrap(outcome, cw).Take(5).ToList();
        var stepLines = small.Wrap(EncounterTexts.StepText(view), cw).Take(4).ToList();
        string progress = view.Closed ? "" : EncounterTexts.Progress(view);
        var progressLines = progress.Length == 0 ? new List<string>() : small.Wrap(progress, cw).Take(2).ToList();
        var sayLines = view.Lines.Select(EncounterTexts.Line).Where(t => t.Length > 0).Take(6).ToList();
        // A closed view offers no choices; only the Close row is drawn.
        var choices = view.Closed ? Array.Empty<EncounterChoiceInfo>() : view.Choices;

        // One panel height covers the close row or every choice's row + outcome.
        int choiceRows = choices.Sum(c => (EncounterTexts.Consequence(view, c.Index).Length > 0
                                           ? 2 : 1) + (CrewRow(c) && chooseWithCrew is not null ? 1 : 0)) + 1;
        var lang = view.Closed ? null : view.Alien;
        AlienScript? script = lang is not null && scripts is not null ? scripts(lang.Language) : null;
        // The height is computed ahead of drawing and must follow the same order and counts as the
        // code below. For example, two choices where one has a cost line and one a crew row give 1
        // + 2 + 1 + 1 = 5 rows, plus one row for Leave.
        float totalH = 2 * pad + body.LineHeight + 6f * s
            + (resolved ? outcomeLines.Count * (small.LineHeight + 2f * s) + sayLines.Count * (small.LineHeight + 2f * s) + 8f * s : 0f)
            + (view.Closed ? 0f : (stepLines.Count + progressLines.Count + (script is null ? 0 : 1))    // the alien line
               * (small.LineHeight + 2f * s) + 8f * s + choiceRows * (rowH + 6f * s))
            + (view.Closed ? rowH + 6f * s : 0f);

        // The portrait stands beside the words; the window widens to hold it.
        var rect = new UiRect(x, y, w + 128f * s, MathF.Max(totalH, 120f * s));
        // The window takes rect by reference, so the panel is placed from rect after this call.
        using var window = PanelChrome.Window(ui, "encounter", ref rect, pad + body.LineHeight);
        // The panel keeps width w and the computed height; the extra 128 units hold the 120-unit
        // portrait and its 8-unit gap.
        var panel = new UiRect(rect.X, rect.Y, w, totalH);
        ui.Panel(panel, 8f * s, Theme.Rgba(200, 160, 80, 190));
        Face(ui, small, view, new UiRect(panel.Right + 8f * s, panel.Y, 120f * s, 120f * s));
        float cy = panel.Y + pad;
        string heading = Loc.F("{0}  ·  {1}", EncounterTexts.Title(view.Scenario), EncounterTexts.Speaker(view));
        ui.Label(body, panel.X + pad, cy, Hud.Fit(body, heading, cw), Theme.Text);
        cy += body.LineHeight + 6f * s;

        if (resolved) {
            // The outcome is green for good, hostile for bad, warning for mixed, and plain text
            // otherwise.
            uint rc = view.Result switch {
                EncounterResultCode.Good => Theme.Good,
                EncounterResultCode.Bad => Theme.Hostile,
                EncounterResultCode.Mixed => Theme.Warning,
                _ => Theme.Text,
            };
            foreach (var line in outcomeLines) { ui.Label(small, panel.X + pad, cy, line, rc); cy += small.LineHeight + 2f * s; }
            foreach (var t in sayLines) { ui.Label(small, panel.X + pad + 10f * s, cy, Hud.Fit(small, t, cw - 10f * s), Theme.Accent); cy += small.LineHeight + 2f * s; }
            cy += 8f * s;
        }

        // A closed view shows only the Close button, which uses the same Slot1 key that Keys
        // treats as close.
        if (view.Closed) {
            // Close carries its key chip.
            string closeName = Loc.F("Close ({0})", KeyBindings.PrimaryKey(GameAction.Slot1));
            // The button clears Open directly.
            if (ui.Named(Loc.T("Close the encounter")).Button("enc-close", new UiRect(panel.Right - pad - 140f * s, cy, 140f * s, rowH),
                               closeName, small, 4f * s)) Open = false;
            return;
        }

        foreach (var line in stepLines) { ui.Label(small, panel.X + pad, cy, line, Theme.Text); cy += small.LineHeight + 2f * s; }
        if (script is not null) { ReadingLine(ui, small, script, lang!, panel.X + pad, cy, cw); cy += small.LineHeight + 2f * s; }
        foreach (var line in progressLines) { ui.Label(small, panel.X + pad, cy, line,
            // accent, while a choice is awaited
            view.AwaitChoice > 0 ? Theme.Accent : Theme.TextDim); cy += small.LineHeight + 2f * s; }
        cy += 8f * s;

        foreach (var c in choices) {
            string label = EncounterTexts.ChoiceLabel(view, c.Index);
            // Choice n shows the key for Slot1 + n − 1, matching the keys Keys accepts.
            string key = KeyBindings.PrimaryKey(GameAction.Slot1 + (c.Index - 1));
            // The odds chip sits at the row's right end; the label is fitted to
            // the width the chip leaves.
            string chip = EncounterTexts.Chip(c);
            // The chip never takes more than 45% of the row.
            float chipW = chip.Length > 0 ? MathF.Min(small.Measure(chip) + 8f * s, cw * 0.45f) : 0f;
            // With cw 492, the chip is capped at 221.4 units; the button takes cw − chipW, and its
            // label is fitted 12 units narrower.
            string text = key.Length > 0 ? $"{key}  {label}" : label;
            // A choice that needs crew sends its crew through the main button when crew and a
            // callback exist; otherwise only the index is sent.
            if (ui.Named(chip.Length > 0 ? $"{label} ({chip})" : label).Button($"enc-choice-{c.Index}", new UiRect(panel.X + pad, cy, cw - chipW, rowH),
                               Hud.Fit(small, text, cw - chipW - 12f * s), small, 4f * s)) {
                // A choice that needs crew hands the crew to the host when it can
                if (c.CrewNeeded && c.Crew.Length > 0 && chooseWithCrew is not null) chooseWithCrew(c.Index, c.Crew);
                else choose(c.Index);
            }
            // The chip is drawn in the good colour only for easy odds.
            if (chip.Length > 0) ui.Label(small, panel.Right - pad - chipW + 6f * s, cy + (rowH - small.LineHeight) / 2f,
                Hud.Fit(small, chip, chipW - 6f * s), c.Odds == EncounterOddsCode.Easy ? Theme.Good : Theme.TextDim);
            // Clicking the chip opens its skill in the skills window.
            if (chip.Length > 0 && c.Skill.Length > 0 && EncounterTexts.SkillShown(c) &&
                ui.Named(Loc.F("Open {0} in Skills", Loc.Name(SkillCatalog.Default.Find(c.Skill)?.Name ?? c.Skill)))
                    .ClickArea($"enc-skill-{c.Index}", new UiRect(panel.Right - pad - chipW, cy, chipW, rowH))) SkillLinks.RequestOpen(c.Skill);
            // A click area over the chip opens the skill when it has a skill shown. The row then
            // advances by one row plus a 6-unit gap.
            cy += rowH + 6f * s;
            // The crew row: who is sent, in what role, their odds and the risk.
            if (CrewRow(c) && chooseWithCrew is not null)
            {

                    // The crew names are joined with a localised "and".
                    string who = string.Join(Loc.T(" and "), c.Crew.Select(CrewTexts.NameOf));
                    string odds = EncounterTexts.Odds(c.CrewOdds);
                    string bonus = c.CrewPoints > 0 ? Loc.F(" (+{0})", c.CrewPoints) : "";
                    string act = Loc.F("Send {0} ({1}): {2}{3}  ·  {4}", who, CrewTexts.Role(c.CrewRole), odds, bonus, CrewTexts.Band(c.CrewRisk));
                    // Deadly or grave risk gets the warning colour.
                    uint hc = c.CrewRisk is "deadly" or "grave" ? Theme.Warning : Theme.Accent;
                    if (ui.Named(act).Button($"enc-crew-{c.Index}", new UiRect(panel.X + pad + 18f * s, cy, cw - 18f * s, rowH),
                                   Hud.Fit(small, act, cw - 30f * s), small, 4f * s, true, hc)) chooseWithCrew(c.Index, c.Crew);
                    cy += rowH + 6f * s;

            }
            // What the choice costs, named where it is chosen.
            string cost = EncounterTexts.Consequence(view, c.Index);
            // The cost line is nudged up 2 units but still takes a full row, as totalH counts two
            // rows for such a choice.
            if (cost is not null && cost.Length > 0) { ui.Label(small, panel.X + pad + 12f * s, cy - 2f * s, Hud.Fit(small, cost, cw - 12f * s), Theme.Warning); cy += rowH + 6f * s; }
        }

        // This row is the extra one that choiceRows adds after the choices.
        if (view.Watching)
        {
            // A watcher is told who chooses.
            ui.Label(small, panel.X + pad, cy + (rowH - small.LineHeight) / 2f,
                Hud.Fit(small, Loc.F("{0} chooses for the party.", view.Chooser), cw), Theme.TextDim);
        }
        else
        {
            // Leaving sends choice 0, as the hail box does.
            if (ui.Named(Loc.T("Leave the encounter")).Button("enc-leave", new UiRect(panel.X + pad, cy, 120f * s, rowH),
                               Loc.T("Leave"), small, 4f * s)) choose(0);
            // The hint is right-aligned against the panel's padding.
            string leaveHint = Loc.T("Esc closes; it waits in the hail box");
            ui.Label(small, panel.Right - pad - small.Measure(leaveHint), cy + (rowH - small.LineHeight) / 2f,
                     leaveHint, Theme.TextDim);
        }
    }

    // The speaker's portrait, or their initials on a plain tile.
    private static void Face(UiContext ui, UiFont small, EncounterView view, UiRect r)
    {
        // With no character, no portrait or tile is drawn.
        string character = EncounterTexts.Character(view);
        if (character is null || character.Length <= 0) return;
        // When the portrait art draws, the initials tile is skipped.
        if (ArtImages.Cover(ui.Draw, "portraits", GameArt.CharacterPortrait(character), r, 256, 6f * ui.Scale, uint.MaxValue)) return;
        // The fallback tile shows the speaker's initials centred.
        ui.Panel(r, 6f * ui.Scale, Theme.Rgba(90, 120, 150, 140));
        string initials = Initials(EncounterTexts.Speaker(view));
        ui.Label(small, r.X + (r.W - small.Measure(initials)) / 2f, r.Y + (r.H - small.LineHeight) / 2f, initials, Theme.TextDim);
    }

    /// <summary>
    /// Takes the first letters of the first two capitalised words. "the Grey Warden" gives "GW"; an
    /// empty speaker gives "".
    /// </summary>
    internal static string Initials(string speaker) =>
        string.Concat(speaker.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsUpper(w[0]))
            .Take(2)
            .Select(w => w[0]));

    /// <summary>
    /// Any hook code not listed reads as HAIL.
    /// </summary>
    private static string HookWord(EncounterHookCode hook) => hook switch
    {
        EncounterHookCode.Beacon => Loc.T("BEACON"),
        EncounterHookCode.Reading => Loc.T("STRANGE READING"),
        EncounterHookCode.Visual => Loc.T("SIGHTED"),
        EncounterHookCode.Dockside => Loc.T("AT THE DOCK"),
        _ => Loc.T("HAIL"),
    };
}
