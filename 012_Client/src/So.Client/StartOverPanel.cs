using System;
using System.Collections.Generic;
using System.Linq;
using So.ClientCore;
using So.Contracts;
using So.UI;

namespace So.Client;

/// <summary>
/// Start over: the pilot is wiped and begins again as a brand-new pilot. Four steps warn of everything it
/// costs, the last one behind a typed phrase, before the confirm reaches the server. Ships, money, skills,
/// standing, holdings, jobs, research and everything else the pilot learned go with it.
/// </summary>
internal sealed class StartOverPanel : IFullPanel
{
    /// The warning steps; the last one holds the typed phrase and the confirm.
    public const int StepCount = 4;

    /// <summary>
    /// The id prefixes the step widget ids, e.g. "startover.next".
    /// </summary>
    private readonly StampedSteps _steps = new("startover", StepCount);

    /// The clock the sent timeout is measured against.
    internal Func<long> NowMs { get; init; } = () => Environment.TickCount64;
    private long _sentAt;

    /// How long the panel sits on "Starting over..." before it admits the answer may have been lost.
    public const int SentTimeoutSeconds = 30;

    public bool Open { get; private set; }
    public Request Pending { get; set; }
    public int Step => _steps.Step;
    public long ConfirmStamp => _steps.Stamp;

    // Spelled out so it can be typed: no punctuation, no confusable characters.
    public static string Phrase => Loc.T("START OVER");

    /// <summary>
    /// Puts the update mark at the current count and asks for a fresh manifest, so nothing received
    /// before opening is drawn as the answer.
    /// </summary>
    public void Show(int updates)
    {
        Open = true;
        Sent = false;
        _steps.Start(updates);
        Pending = Request.Preview;
    }

    public void Close()
    {
        Open = false;
        Sent = false;
        _steps.Cancel();
    }

    /// <summary>The confirm is out: the gate locks while the server answers.</summary>
    public bool Sent { get; private set; }

    void IFullPanel.Close(UiContext ui) => Close();

    public static bool PhraseMatches(string typed) => StampedSteps.Matches(typed, Phrase);

    /// <summary>
    /// Any step other than 1, 2 or 3 gets the last-step text. Lines whose count is zero are left
    /// out, except standings and jobs, which fall back to a general line.
    /// </summary>
    public static (string Heading, string[] Lines) StepText(int step, StartOverManifest m) => step switch
    {
        1 => (Loc.T("Start over"),
            new[]
            {
                Loc.T("Your pilot is wiped and you begin again as a brand-new pilot. You choose your people again: Sol, the Calcine or the Ossari."),
                Loc.T("You lose everything this pilot has. It cannot be undone."),
                Loc.T("You will be signed out, then asked where to begin."),
            }),
        2 => (Loc.T("Ships and money"),
            new List<string>
            {
                Loc.F("{0} ships, the one you fly included, and everything fitted to them or in their holds.", m.Ships),
                Loc.F("{0:N0} cr in the bank.", m.Bank),
            }.Concat(m.Carried > 0 ? new[] { Loc.F("{0:N0} cr carried aboard.", m.Carried) } : Array.Empty<string>()).ToArray()),
        3 => (Loc.T("Skills, standing and holdings"),
            new List<string>
            {
                Loc.F("{0} skills and the {1:N0} XP in them.", m.Skills, m.SkillXp),
                m.Standings > 0 ? Loc.F("Your standing with {0} peoples and factions.", m.Standings) : Loc.T("Every standing you have earned."),
            }.Concat(m.Memberships.Length > 0
                ? new[] { Loc.F("Your place in {0}.", string.Join(", ", m.Memberships.Select(GameClient.FactionName))) }
                : Array.Empty<string>())
            .Concat(m.Alliance.Length > 0 ? new[] { Loc.F("Your membership of the alliance {0}.", m.Alliance) } : Array.Empty<string>())
            .Concat(m.Holdings > 0 ? new[] { Loc.F("{0} holdings: planets and stations you hold go back to the galaxy.", m.Holdings) } : Array.Empty<string>())
            .Concat(new[]
            {
                m.Jobs > 0 ? Loc.F("{0} running jobs, which fail.", m.Jobs) : Loc.T("Every job, order and plan."),
                Loc.T("Research, licences, charts, known systems and everything else this pilot learned."),
            })
            .ToArray()),
        _ => (Loc.T("Last step"),
            new[] { Loc.T("You keep your Something Online account, your name and portrait, and everything bought in the store.") }
                .Concat(m.InFight ? new[] { Loc.T("You are in a fight or held right now: the server will refuse until you are clear.") } : Array.Empty<string>())
                .Concat(new[] { Loc.F("Type {0} to wipe this pilot.", Phrase) })
                .ToArray()),
    };

    /// Draws the panel and sets <see cref="Pending"/> to what the shell must send on the loop thread:
    /// <c>Preview</c> for the server's manifest, <c>Confirm</c> with the last stamp for the gated wipe.
    public void Draw(UiContext ui, UiFont title, UiFont body, UiFont small, StartOverManifest? manifest, int updates, ReasonCode? refused)
    {
        if (!Open) return;
        float scale = ui.Scale, pad = 20f * scale;
        float width = MathF.Min(620f * scale, ui.Width - 32f * scale);
        float height = MathF.Min(420f * scale, ui.Height - 32f * scale);
        var r = new UiRect(MathF.Round((ui.Width - width) / 2f), MathF.Round((ui.Height - height) / 2f), width, height);
        using var window = PanelChrome.Window(ui, "startover", ref r, title, pad);
        ui.Scrim(true);
        ui.WindowPanel(r, 10f * scale);
        float x = r.X + pad, y = r.Y + pad, cw = width - 2 * pad;
        ui.Label(title, x, y, Loc.T("Start over"), Theme.Text);
        y += title.LineHeight + 12f * scale;

        float row = small.LineHeight + 10f * scale;
        if (Sent)
        {
            // A lost answer would leave the panel waiting forever; after the timeout it admits the answer may be gone.
            bool slow = refused is null && (NowMs() - _sentAt) > SentTimeoutSeconds * 1000L;
            // Refusal text wins, then the timeout message, then the waiting message. Only the
            // waiting message is drawn in the normal text colour.
            foreach (var line in small.Wrap(refused is { } sr ? RefusalText(sr)
                : slow ? Loc.T("No answer from the server. Your pilot may not have been wiped: go through the steps again, or cancel.")
                : Loc.T("Starting over: your pilot is being wiped. You will be signed out, then asked where to begin."), cw))
            { ui.Label(small, x, y, line, refused is null && !slow ? Theme.Text : Theme.Hostile); y += small.LineHeight; }
            y += 8f * scale;
            // After a refusal or the timeout, the steps can be started again.
            if (refused is not null || slow)
            {
                if (ui.Button("startover.again", new UiRect(x, y, 160 * scale, row), Loc.T("Start the steps again"), small, 4 * scale, true, Theme.Warning))
                    Show(updates);
                if (ui.Button("startover.cancel", new UiRect(x + 168 * scale, y, 100 * scale, row), Loc.T("Cancel"), small, 4 * scale, true, default)) Close();
            }
            return;
        }
        // A refusal while nothing has been sent leaves only Cancel, and the steps are not drawn.
        if (refused is { } reason)
        {
            foreach (var line in small.Wrap(RefusalText(reason), cw))
            { ui.Label(small, x, y, line, Theme.Hostile); y += small.LineHeight; }
            if (ui.Button("startover.cancel", new UiRect(x, y + 8f * scale, 120 * scale, row), Loc.T("Cancel"), small, 4 * scale, true, default)) Close();
            return;
        }
        // Waits for both a manifest and an update newer than the mark. Neither the first step nor
        // the last is shown on a manifest read before it was asked for.
        if (manifest is not { } m || !_steps.Fresh(updates))
        {
            ui.Label(small, x, y, Loc.T("Reading what starting over takes..."), Theme.TextDim);
            if (ui.Button("startover.cancel", new UiRect(x, y + small.LineHeight + 6 * scale, 120 * scale, row), Loc.T("Cancel"), small, 4 * scale, true, default)) Close();
            return;
        }
        var (heading, lines) = StepText(_steps.Step, m);
        switch (_steps.Draw(ui, small, x, y, cw, r.Bottom - pad, heading, lines, Phrase, Loc.T("Type START OVER to confirm"),
                Loc.T("Start over"), m.Stamp, updates))
        {
            case StampedSteps.Act.Reread: Pending = Request.Preview; break;
            // The stamp to send is ConfirmStamp, taken from the manifest on screen when confirm
            // was pressed. The send time starts the timeout.
            case StampedSteps.Act.Confirm: Pending = Request.Confirm; Sent = true; _sentAt = NowMs(); break;
            // StampedSteps has already reset its step and phrase, and Sent stays false.
            case StampedSteps.Act.Cancel: Open = false; break;
        }
    }

    /// <summary>
    /// Codes not listed fall back to a generic message that shows the code itself.
    /// </summary>
    public static string RefusalText(ReasonCode reason) => reason switch
    {
        ReasonCode.InCombat => Loc.T("Refused: you are in a fight, disabled or held, or busy with a trade. Try again when you are clear."),
        ReasonCode.Stale => Loc.T("Refused: the confirmation was out of date. Go through the steps again."),
        ReasonCode.Moderated => Loc.T("Refused: staff are looking into this account, and start over waits until they have finished."),
        ReasonCode.MaintenanceLockout => Loc.T("Refused: the server is in safe mode while its database catches up. Try again in a few minutes."),
        ReasonCode.FaultGated => Loc.T("Refused: staff have switched start over off for now. Try again later."),
        _ => Loc.F("Refused by the server ({0}).", reason),
    };

    public enum Request { None, Preview, Confirm }
}
