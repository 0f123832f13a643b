/*
 * Draws the logout checklist and the short notices shown during play. When opened, the checklist
 * sorts the fleet's ships by how exposed they are and draws the riskier ones as rows with Keep and
 * Recall buttons. Routine ships are folded into a single count line. Draw does nothing until Show
 * sets Open, and it returns true only on the frame the confirm button is clicked. DrawNotices is
 * separate: it turns client flags and counters into timestamps on this panel and lists the notes
 * that are still live. DrawNoteBoxes then stacks those notes as boxes.
 */
using So.ClientCore;
using So.Contracts;
using So.Sim.Fitting;
using So.UI;

namespace So.Client;

/// <summary>The checklist before you leave for real: what is still out there after the safe window - held, waiting, or fighting.</summary>
internal sealed class LogoutList : IFullPanel
{
    /// <summary>
    /// FleetIds the player pressed Keep on during this showing, cleared by Show; in the shown code
    /// it only switches that row's button to "Kept" with the accent colour.
    /// </summary>
    private readonly HashSet<uint> _kept = [];

    // The "came back to your ship still fighting" note - a private line, so it lives on the panel, not the shared client.
    private long _rejoinedAt;
    /// <summary>
    /// Moment, from Environment.TickCount64, when a new killswitch refusal was noticed; 0 means
    /// none yet.
    /// </summary>
    private long _killSwitchedAt;
    /// <summary>
    /// Last refusal count read from the client; any change from it, up or down, counts as a new
    /// refusal.
    /// </summary>
    private int _killSwitchedSeen;

    /// <summary>Whether the panel is up.</summary>
    public bool Open { get; private set; }

    /// <summary>Shows the checklist.</summary>
    public void Show()
    {
        Open = true;
        _kept.Clear();
    }

    /// <summary>Closes the panel.</summary>
    public void Close() => Open = false;

    void IFullPanel.Close(UiContext ui) => Close();

    #region Drawing

    /// <summary>Draws the checklist. Returns true once the player has confirmed to log out.</summary>
    public bool Draw(UiContext ui, UiFont title, UiFont body, UiFont small, GameClient online)
    {
        if (!Open) return false;
        var scale = ui.Scale;
        var pad = 18f * scale;
        // Ascending Exposure puts fighting ships first; a missing fleet gives an empty list.
        FleetShipInfo[] out_ = [.. (online.Fleet?.Ships ?? []).OrderBy(Exposure)];

        var pw = MathF.Min(820f * scale, ui.Width - 32f * scale);
        // The height gives every ship 52 units, including routine ones later folded into one line,
        // adds a line when the ship will stay, and is capped at the screen height minus a 32-unit
        // margin.
        var ph = MathF.Min(pad * 2f + title.LineHeight + 60f * scale + (online.LogoutKeepsShip ? small.LineHeight + 8f * scale : 0f)
            + (out_.Length * 52f * scale) + 50f * scale, ui.Height - 32f * scale);
        var panel = new UiRect(MathF.Round((ui.Width - pw) / 2f), MathF.Round((ui.Height - ph) / 2f), pw, ph);
        using var window = PanelChrome.Window(ui, "logout", ref panel, title, pad);
        ui.Panel(panel, 10f * scale);
        ui.Label(title, panel.X + pad, panel.Y + pad, Loc.T("Logging out"), Theme.Text);
        var y = panel.Y + pad + title.LineHeight + 10f * scale;
        var keeps = online.LogoutKeepsShip;
        if (keeps)
        {
            // Comparing with true treats a missing Logout as not disabled, so the fight wording is
            // used.
            var why = online.Logout?.Disabled == true
                ? Loc.T("Your ship is disabled. If you leave, it stays in space, boardable, until it works again and 30 seconds pass without an attack.")
                : Loc.F("Your ship is in a fight. If you leave, it stays in space under its own AI for {0} s more (30 s without an attack).", online.LogoutSecondsLeft);
            ui.Label(small, panel.X + pad, y, Hud.Fit(small, why, pw - pad * 2f), Theme.Fuel);
            y += small.LineHeight + 8f * scale;
        }
        var click = ui.Button("logout.ok", new UiRect(panel.X + pad, y, pw - pad * 2f, 40f * scale),
            keeps ? Loc.T("Log out (the ship stays)") : Loc.T("All good, log out"), body, 8f * scale);
        y += 52f * scale;

        // Rank 3 ships get no row of their own, only the summary count drawn after the rows.
        FleetShipInfo[] routine = [.. out_.Where(x => Exposure(x) >= 3)];
        foreach (var s in out_.Where(x => Exposure(x) < 3))
        {
            ui.Label(body, panel.X + pad, y, s.Name, Theme.Text);
            ui.Label(small, panel.X + pad, y + body.LineHeight + 2f * scale,
                FleetPanel.StatusText(online, s) + "  ·  " + FleetPanel.OrderText(online, s.Order),
                Theme.TextDim);
            // Ships waiting on a handover acceptance are listed without Keep or Recall buttons.
            if (s.Status is not (FleetStatusCode.PendingHandoverAccept or FleetStatusCode.PendingHandoverAcceptClearing))
            {
                var alive = _kept.Contains(s.FleetId);
                // Keep only ever adds, so a second click leaves the ship kept.
                if (ui.Button($"logout.keep.{s.FleetId}", new UiRect(panel.Right - pad - 190f * scale, y, 90f * scale, 28f * scale), alive ? Loc.T("Kept") : Loc.T("Keep"), small, 5f * scale, true, alive ? Theme.Accent : null)) _kept.Add(s.FleetId);
                if (ui.Button($"logout.recall.{s.FleetId}", new UiRect(panel.Right - pad - 90f * scale, y, 90f * scale, 28f * scale), Loc.T("Recall"), small, 5f * scale)) online.RecallShip(s.FleetId);
            }
            y += 52f * scale;
        }

        if (routine.Length != 0) ui.Label(small, panel.X + pad, y, routine.Length == 1 ? Loc.F("{0} routine ship waiting or holding docked.", routine.Length) : Loc.F("{0} routine ships waiting or holding docked.", routine.Length), Theme.TextDim);

        if (ui.Button("logout.cancel", new UiRect(panel.Right - pad - 100f * scale, panel.Y + pad, 100f * scale, 28f * scale), Loc.T("Back"), small, 5f * scale)) Open = false;
        return click;
    }

    /// <summary>How much it matters to go to sleep with this ship out: fighting first, then a protected handoff, then routine work.</summary>
    private static int Exposure(FleetShipInfo s) =>
        s.Fighting ? 0 : s.Status is FleetStatusCode.Ready or FleetStatusCode.Waiting ? 1 : s.Status == FleetStatusCode.RunningEscortSetting ? 2 : 3;

    #endregion

    #region Notices

    /// <summary>Draws the short-lived notices the mechanics raise: arrival protection, being tackled, power bias, the killswitch.</summary>
    public void DrawNotices(UiContext ui, UiFont small, GameClient online)
    {
        var now = Environment.TickCount64;
        // The client flag is cleared as soon as it is read, so the time is stamped once and the
        // note then lasts 8,000 ms from that moment.
        if (online.RejoinedHeldShip) { _rejoinedAt = now; online.ClearRejoined(); }

        var notes = new List<(string Text, uint Color)>();
        if (_rejoinedAt > 0 && now - _rejoinedAt < 8_000) notes.Add((Loc.T("You are back in control of your ship where it is. It stayed in the fight while you were gone."), Theme.Fuel));
        if (online.ArrivalProtected) notes.Add((Loc.T("Arrival protection: firing ends it."), Theme.Good));
        // The remaining ticks are divided by 30, so with 90 ticks left the note reads "3 s".
        if (online.EmpAffected) notes.Add((Loc.F("EMP: energy weapons, scanners and jump drive offline, thrust cut ({0:0} s)", (online.EmpUntilTick - online.Tick) / 30d), Theme.Hostile));
        foreach (var (text, roots) in TackleView.OwnLines(online)) notes.Add((text, roots ? Theme.Hostile : Theme.Fuel));
        if (online.PowerBias != PowerBias.Auto) notes.Add((online.PowerBias switch { PowerBias.Weapons => Loc.T("Power bias: weapons first"), PowerBias.Shields => Loc.T("Power bias: shields first"), _ => Loc.T("Power bias: engines first") }, Theme.Fuel));
        // A new refusal restarts the 6,000 ms window even while an earlier note is still showing.
        if (online.KillSwitchedRefusals != _killSwitchedSeen) { _killSwitchedSeen = online.KillSwitchedRefusals; _killSwitchedAt = now; }
        if (_killSwitchedAt > 0 && now - _killSwitchedAt < 6_000)
            notes.Add((online.HeldReason switch
            {
                ReasonCode.ClientRolloutHold => Loc.T("Trading and transfers are paused for a moment while the server catches up. Flying is not affected."),
                ReasonCode.AccountHeldForReview => Loc.T("Trading and transfers on this account are on hold while staff check something. Flying is not affected."),
                _ => Loc.T("That is switched off on the server for now. Try again later.")
            }, Theme.Fuel));

        DrawNoteBoxes(ui, small, notes);
    }

    /// <summary>Boxes lines centred near the top of the screen, each in its own backing.</summary>
    internal static void DrawNoteBoxes(UiContext ui, UiFont small, IReadOnlyList<(string Text, uint Color)> notes)
    {
        var scale = ui.Scale;
        // Boxes start 54 units down and stack downward, each as wide as its text plus 24 units,
        // with a 4-unit gap between them.
        var y = 54f * scale;
        foreach (var (text, color) in notes)
        {
            var w = small.Measure(text) + 24f * scale;
            var r = new UiRect((ui.Width - w) / 2f, y, w, small.LineHeight + 10f * scale);
            ui.Draw.Rect(r, Theme.Backing(217));
            ui.Draw.Text(small, r.X + 12f * scale, r.Y + 5f * scale, text, color);
            y += r.H + 4f * scale;
        }
    }

    #endregion
}
