using System.Globalization;
using System.Numerics;
using So.Contracts;
using So.ClientCore;
using So.ClientCore.Tutorial;
using So.Sim;
using So.Sim.Logistics;
using So.UI;

namespace So.Client;

//<summary>
// The escape quest's screen layer and world markers. Two modes off one flag on the wire: the
// quest card is modal, the course panel is not.
//</summary>
internal sealed class EscapePanel
{
    // How long a failure line stays on the course panel after the server reports one.
    public const double FailSeconds = 4.0;
    public Func<string, string> T { get; init; } = Loc.Translator;
    /// <summary>
    /// FailedTick of the last failure already reported, so each failure is spoken only once.
    /// </summary>
    private long _failTick;
    /// <summary>
    /// Starts at negative infinity so now minus it is never under FailSeconds: no failure line
    /// shows until TakeVoice has seen one.
    /// </summary>
    private double _failAt = double.NegativeInfinity;
    /// <summary>
    /// The scenario.step key last spoken. Repeating the same key returns null.
    /// </summary>
    private string? _said;

    //<summary>
    // Radio's line id for this frame, or null when there is nothing new to say. Scenario plus
    // step is the key; a new failure tick speaks the step's failure line first. Running going
    // false clears the latch.
    //</summary>
    public string? TakeVoice(GameClient online, double now)
    {
        EscapeView? v = online.Escape;
        if (v is not { Running: true })
        {
            // Clearing the latch lets a restarted run speak its first step again.
            _said = null;
            return null;
        }
        // A FailedTick of 0 means no failure. Both the clock and the tick are recorded even when
        // the step has no FailSay, so the tick is not looked at again.
        if (v.FailedTick != 0 && v.FailedTick != _failTick)
        {
            _failTick = v.FailedTick;
            _failAt = now;
            var def = EscapeLines.Current.Find(v.Scenario, v.StepId);
            if (def?.FailSay != null)
            {
                // The failure line wins this frame. _said is left as it was, so a new step line
                // still comes out on the next call.
                return EscapeLines.LineId(v.Scenario, v.StepId, true);
            }
        }

        // Keyed by the step index, while the line id uses StepId.
        string key = v.Scenario + "." + v.Step;
        if (key == _said)
        {
            return null;
        }
        _said = key;
        return EscapeLines.LineId(v.Scenario, v.StepId, false);
    }

    //<summary>
    // The current step's measured progress as a status line, with the course clock and the
    // engine heat warning appended when they apply. Empty for a card step.
    //</summary>
    public static string ProgressLine(EscapeView v, Func<string, string>? tr = null)
    {
        tr ??= Loc.Translator;
        EscapeScenarioDef? def = So.Sim.Logistics.EscapeQuest.Find(v.Scenario);
        // The range checks come before any Steps index. An unknown scenario or a stale step gives
        // an empty line, not an exception.
        if (def == null || v.Step < 0 || v.Step >= def.Steps.Count || def.Steps[v.Step].Card)
        {
            return "";
        }
        // Near shows metres past Needed, clamped at zero. For example, Progress 12500 and Needed
        // 2000 gives "10.5 km to go". Silent floors its seconds, because {0:0} would round 9.6 up
        // to "10 of 10" before the goal is met.
        EscapeCheck check = def.Steps[v.Step].Wait;
        string text = check.Goal switch
        {
            EscapeGoal.Near =>
                string.Format(CultureInfo.InvariantCulture, tr("{0:0.0} km to go"), Math.Max(0.0, v.Progress - v.Needed) / 1000.0),
            EscapeGoal.Far => string.Format(CultureInfo.InvariantCulture, tr("{0:0.0} of {1:0.0} km"), v.Progress / 1000.0, v.Needed / 1000.0),
            EscapeGoal.Silent => string.Format(CultureInfo.InvariantCulture,
                tr("Quiet {0:0} of {1:0} s  ·  emission {2:0.00} (at most {3:0.00})"),
                Math.Floor(v.Progress), v.Needed, v.Emission, v.Threshold),
            EscapeGoal.OreMined => string.Format(CultureInfo.InvariantCulture, tr("{0:0.0} of {1:0} t"), Math.Max(0.0, v.Progress), v.Needed),
            EscapeGoal.Turned => string.Format(CultureInfo.InvariantCulture, tr("Turned {0:0} of {1:0} degrees"), v.Progress, v.Needed),
            EscapeGoal.SpeedAbove or EscapeGoal.SpeedBelow =>
                string.Format(CultureInfo.InvariantCulture, tr("{0:0} m/s (needs {1} {2:0})"), v.Progress, check.Goal == EscapeGoal.SpeedAbove ? tr("over") : tr("under"), v.Needed),
            EscapeGoal.Time => string.Format(CultureInfo.InvariantCulture, tr("{0:0} of {1:0} s"), v.Progress, v.Needed),
            _ => "",
        };
        // The clock uses Ceiling, so 0.2 s left reads "1 s", not "0 s". The separator is added
        // only when there is goal text in front.
        string s = v.Clock > 0
            ? (text.Length > 0 ? text + "  ·  " : "") + string.Format(CultureInfo.InvariantCulture, tr("Course report in {0:0} s"), Math.Ceiling(v.Clock))
            : text;
        // The step's failure threshold, shown while the engines are above it.
        EscapeCheck? fail = def.Steps[v.Step].Fail;
        // Skipped for Silent, whose line already shows emission against the threshold.
        if (fail is { Goal: EscapeGoal.Withdraws } && check.Goal != EscapeGoal.Silent && v.Emission > v.Threshold)
        {
            s += (s.Length > 0 ? "  ·  " : "")
                + string.Format(CultureInfo.InvariantCulture, tr("Engines hot ({0:0.00})"), v.Emission);
        }
        return s;

    }

    public void Draw(UiContext ui, UiFont title, UiFont body, UiFont small, GameClient online, EscapeRecord? record, double now)
    {
        EscapeView? v = online.Escape;
        if (v is not { Running: true })
        {
            return;
        }
        float scale = ui.Scale;
        EscapeLines lines = EscapeLines.Current;
        string say = KeyBindings.Expand(lines.Say(v.Scenario, v.StepId));

        if (v.Card)
        {
            // Card: modal and centred, with Continue and, on the first step, Skip.

            float maxW = MathF.Min(620f * scale, ui.Width - 32f * scale);
            float pad = 16f * scale;
            List<string> cardRows = body.Wrap(say, maxW - pad * 2f);
            List<string> meta = [];
            // A step with no line entry counts as having a readout (?? true). Meta rows need a
            // record.
            if (v.Step == 0 && (lines.Find(v.Scenario, v.StepId)?.Readout ?? true) && record != null)
            {
                meta.AddRange(small.Wrap(record.Lines[0], maxW - pad * 2f));
                if (record.Origin == "sol")
                {
                    // Live Term and Dose win whenever they are positive; otherwise the record's
                    // values are shown.
                    meta.Add(Loc.F("Term: {0} Sv. Served: {1:0.00} Sv.", v.Term > 0 ? v.Term : record.TermSieverts, v.Dose > 0 ? v.Dose : record.ServedSieverts));
                }
            }
            float talkH = body.LineHeight + 12f * scale;
            // This sum must match the draw order below: pad, title, 8, card rows, optional meta
            // block with its 8 gap, 14, button row, pad. Any added row must be added here too, or
            // it spills past the panel.
            float height = pad * 2f + title.LineHeight + 8f * scale + cardRows.Count * body.LineHeight
                + (meta.Count > 0 ? 8f * scale + meta.Count * small.LineHeight : 0f) + 14f * scale + talkH;
            // Top edge at 26% of the screen height, but never above 60 scaled pixels.
            UiRect rect = new(float.Round((ui.Width - maxW) / 2f), float.Round(MathF.Max(60f * scale, ui.Height * 0.26f)), maxW, height);
            ui.Panel(rect, 6f * scale, Theme.Warning);
            ui.Block(rect);
            float y = rect.Y + pad;
            string cardTag;
            if (v.Step == 0)
            {
                cardTag = lines.Title(v.Scenario).ToUpperInvariant();
            }
            else
            {
                // Later cards carry the voice of the scenario's origin.
                cardTag = So.Sim.Logistics.StartingStory.OriginOfScenario(v.Scenario) switch
                {
                    "ai" => T("THE TALLY"),
                    "organic" => T("THE REEF"),
                    _ => T("THE IO PENAL WORKS"),
                };
            }
            ui.Label(title, rect.X + pad, y, cardTag, Theme.Warning);
            y += title.LineHeight + 8f * scale;
            foreach (string row in cardRows)
            {
                ui.Label(body, rect.X + pad, y, row, Theme.Text);
                y += body.LineHeight;
            }
            if (meta.Count > 0)
            {
                y += 8f * scale;
                foreach (string l in meta)
                {
                    ui.Label(small, rect.X + pad, y, l, Theme.Accent);
                    y += small.LineHeight;
                }
            }
            // Both buttons sit on one row anchored to the panel's bottom, so they follow the
            // computed height.
            float btnY = rect.Bottom - pad - talkH;
            if (ui.Named(T("Continue the escape")).Button("escape.continue", new UiRect(rect.Right - pad - 160f * scale, btnY, 160f * scale, talkH), T("Continue"), body, 4f * scale, true, Theme.Accent))
            {
                online.ContinueEscape();
            }

            // Only the first card offers a skip.
            if (v.Step == 0 && ui.Named(T("Skip the escape")).Button("escape.skip", new UiRect(rect.X + pad, btnY, 200f * scale, talkH), T("Skip the escape"), body, 4f * scale))
            {
                online.SkipEscape();
            }

            // The return keeps the course panel from drawing on a card step. That is also why both
            // modes can reuse the id "escape.skip".
            return;
        }

        // Course panel: near the top of the screen rather than centred, so the flight stays visible.

        float width = MathF.Max(300f * scale, MathF.Min(640f * scale, ui.Width - 2f * (MathF.Min(380f * scale, ui.Width * 0.32f) + 16f * scale)));
        float coursePad = 10f * scale;
        EscapeScenarioDef? def = So.Sim.Logistics.EscapeQuest.Find(v.Scenario);
        // Ordinal counts the non-card steps before this one, plus one, clamped to total. With
        // steps [card, wait, card, wait] and Step 3, that gives 2.
        int total = def == null ? 0 : So.Sim.Logistics.EscapeQuest.Playable(def);
        int ordinal = def == null ? 0 : Math.Min(total, def.Steps.Take(v.Step).Count(st => !st.Card) + 1);
        // Only the sol origin's scenario is called the escape.
        bool starter = So.Sim.Logistics.StartingStory.OriginOfScenario(v.Scenario) == "sol";
        string badge = starter ? Loc.F("THE ESCAPE  {0}/{1}", ordinal, total) : Loc.F("THE OPENING  {0}/{1}", ordinal, total);
        // No term means an empty dose label, though it is still drawn after the badge.
        string dose = v.Term > 0 ? Loc.F("Dose badge {0:0.00} / {1} Sv", v.Dose, v.Term) : "";
        string skipWord = starter ? T("Skip the escape") : T("Skip the opening");
        float skipW = small.Measure(skipWord) + 20f * scale;

        List<string> rows = body.Wrap(say, width - coursePad * 2f);
        // A failure line stays up for FailSeconds after the server reports one.
        string? failSay = now - _failAt < FailSeconds
            ? lines.Find(v.Scenario, v.StepId)?.FailSay is { } fail ? Loc.T(fail) : null
            : null;
        string progress = ProgressLine(v, T);
        // Each optional term here must match the matching draw below.
        float courseHeight = coursePad * 2f + small.LineHeight + 4f * scale           // tag row with the skip button
            + rows.Count * body.LineHeight
            + (progress.Length > 0 ? small.LineHeight + 4f * scale : 0f)
            + (failSay != null ? small.LineHeight + 4f * scale : 0f);
        UiRect courseRect = new(float.Round((ui.Width - width) / 2f), float.Round(54f * scale), width, courseHeight);
        ui.Panel(courseRect, 6f * scale, failSay != null ? Theme.Hostile : Theme.Warning);
        ui.Block(courseRect);
        float courseY = courseRect.Y + coursePad;
        ui.Label(small, courseRect.X + coursePad, courseY, badge, Theme.Warning);
        // The dose sits 14 scaled pixels after the measured badge width.
        ui.Label(small, courseRect.X + coursePad + small.Measure(badge) + 14f * scale, courseY, dose, Theme.TextDim);
        if (ui.Named(skipWord).Button("escape.skip", new UiRect(courseRect.Right - coursePad - skipW, courseY - 3f * scale, skipW, small.LineHeight + 6f * scale), skipWord, small, 4f * scale))
        {
            online.SkipEscape();
        }
        courseY += small.LineHeight + 4f * scale;
        foreach (string row in rows)
        {
            ui.Label(body, courseRect.X + coursePad, courseY, row, Theme.Text);
            courseY += body.LineHeight;
        }
        if (progress.Length > 0)
        {
            courseY += 4f * scale;
            ui.Label(small, courseRect.X + coursePad, courseY, progress, Theme.Accent);
            courseY += small.LineHeight;
        }
        if (failSay != null)
        {
            courseY += 4f * scale;
            ui.Label(small, courseRect.X + coursePad, courseY, failSay, Theme.Hostile);
        }
    }

    //<summary>World-space markers, two kinds: a beam's cone off its current facing, and a ring
    // for a trigger body's reach. Both turn hostile while emission is above the threshold.</summary>
    public static void DrawWorld(UiContext ui, GameClient online, Func<Vec2, Vector2> toScreen, double pixelsPerMetre)
    {
        EscapeView? v = online.Escape;
        // World markers draw only in course mode, never under a card.
        if (v is not { Running: true, Card: false })
        {
            return;
        }
        float scale = ui.Scale;
        // Evaluated once: every marker shares the same hot state.
        bool hot = v.Emission > v.Threshold;
        foreach (EscapeObjectInfo o in v.Objects)
        {
            // Edges derive from the object's current position.
            Vector2 Edge(double a) => toScreen(new Vec2(o.X + Math.Cos(a) * o.Reach, o.Y + Math.Sin(a) * o.Reach));
            Vector2 at = toScreen(new Vec2(o.X, o.Y));
            if (o.Kind == EscapeThingCode.Beam)
            {
                // The facing comes from the client's current estimate, not a field of o. Arc is
                // the full width, split evenly either side.
                double bearing = online.BeamFacingNow(o);
                uint colour = DrawList.WithAlpha(hot ? Theme.Hostile : Theme.Warning, 0.55f);
                double half = o.Arc / 2.0;
                ui.Draw.Line(at, Edge(bearing - half), MathF.Max(1f, 1.5f * scale), colour);
                ui.Draw.Line(at, Edge(bearing + half), MathF.Max(1f, 1.5f * scale), colour);
                // The boresight.
                ui.Draw.Line(at, Edge(bearing), MathF.Max(1f, 1.0f * scale), DrawList.WithAlpha(colour, 0.35f));
            }
            else if (o.Kind == EscapeThingCode.TriggerBody && o.Reach > 0)
            {
                // Skipped when too small on screen to read.
                float r = (float)(o.Reach * pixelsPerMetre);
                // Below 6 scaled pixels of radius the ring is dropped.
                if (r > 6f * scale)
                {
                    ui.Draw.Ring(at, r, MathF.Max(1f, 1f * scale), DrawList.WithAlpha(hot ? Theme.Hostile : Theme.Warning, 0.35f));
                }
            }
        }
    }
}
