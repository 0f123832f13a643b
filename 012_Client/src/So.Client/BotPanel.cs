/*
 * Draws a side-panel window that shows either the bot's progress or its filed reports as a
 * scrollable list of coloured text lines. Draw returns at once while the panel is closed. When
 * open, it rebuilds the whole line list for the selected page on every call, clamps the scroll
 * offset to how many lines fit, and paints only that slice. ProgressLines turns a stats object and
 * a status string into lines, and ReportLines refreshes the report store before listing it. The
 * page flag and scroll offset are the only state kept between frames, and both Toggle and the tab
 * buttons reset the scroll to the first line.
 */
using So.ClientCore.Bot;
using So.UI;

namespace So.Client;

/// <summary>
/// F12 — what the bot is doing and what it has done.
///
/// Two pages: Progress (figures, goal, training plan, milestones, the protocol's own log) and Reports (what the
/// watch files against whoever shouts for help).
/// </summary>
internal sealed class BotPanel : IFullPanel
{
    private bool _reports;
    private int  _scroll;

    public bool Open { get; private set; }

    public void Toggle()
    {
        Open    = !Open;
        // The reset happens on every toggle, whether opening or closing, so the panel always
        // reopens at its first line.
        _scroll = 0;
    }
    /// <summary>Escape / the window's own close button (<see cref="IFullPanel"/>).</summary>
    public void Close() => Open = false;
    void IFullPanel.Close(UiContext ui) => Close();

    public bool CoversHud => false;

    public void Draw(UiContext ui, UiFont title, UiFont body, UiFont small,
                     BotProgress progress, BotReports reports, double now)
    {
        if (!Open) return;
        float s = ui.Scale, pad = 16f * s;

        // The width is 560 scaled units, capped at 45% of the window, e.g. scale 1 on a 1000-wide
        // window gives min(560, 450) = 450.
        UiRect rect = HudChrome.SidePanel(ui, MathF.Min(560f * s, ui.Width * 0.45f));
        using PanelWindow win = PanelChrome.Window(ui, "botwindow", ref rect, title, pad);
        PanelHead head = PanelChrome.Begin(ui, rect, title, body, Loc.T("Automation"), "botwindow", pad);
        // Returning straight after closing skips the tabs and lines for this frame.
        if (head.Closed) { Close(); return; }
        float tabW = 110f * s, tabL = head.TitleRight + 20f * s;
        if (ui.Button("botwindow.progress", new UiRect(tabL, head.Top, tabW, 28f * s),
                      Loc.T("Progress"), small, 4f * s, cornerRadius: 4f * s,
                      background: _reports ? null : Theme.Accent)) { _reports = false; _scroll = 0; }
        if (ui.Button("botwindow.reports", new UiRect(tabL + tabW + 8f * s, head.Top, tabW, 28f * s),
                      Loc.T("Reports"), small, 4f * s, cornerRadius: 4f * s,
                      background: _reports ? Theme.Accent : null)) { _reports = true; _scroll = 0; }
        PanelChrome.Hint(ui, ref head, small, default, tabL + 2 * tabW + 8f * s,
            Loc.F("Shift+{0} or Esc to close", KeyBindings.KeyName(69)));

        // Text, not buttons: the log is read by a human, so it scrolls with the wheel.
        float x = rect.X + pad;
        float top = head.Below + 8f * s;
        float w = rect.W - 2f * pad;
        var lines = _reports ? ReportLines(reports, now) : ProgressLines(progress.Stats, progress.Status, now);
        float step = body.LineHeight + 2f * s;
        // This counts the rows that fit between the content top and the bottom padding, with at
        // least one, e.g. 410 units of space with a step of 20 gives 20 rows.
        int visible = Math.Max(1, (int)((rect.Bottom - pad - top) / step));
        // Each wheel unit moves three lines. A positive wheel value lowers the offset, so the view
        // moves toward the start.
        if (ui.Hovered(rect) && ui.Wheel != 0) _scroll -= (int)MathF.Round(ui.Wheel * 3f);
        // With 50 lines and 20 visible, the offset stays within 0 to 30. If there are fewer lines
        // than rows, it is pinned at 0.
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, lines.Count - visible));
        for (int i = _scroll; i < lines.Count && i < _scroll + visible; i++)
        {
            var (text, colour) = lines[i];
            // Accent lines (the headings and the first line of each page) use the body font, and
            // all other lines use the small one.
            var f = colour == Theme.Accent ? body : small;
            ui.Label(f, x, top, Hud.Fit(f, text, w), colour);
            top += step;
        }
    }

    internal static List<(string, uint)> ProgressLines(BotStats st, string step, double now)
    {
        var dim = Theme.TextDim;
        // TimeSpan's hh shows only the hour within the day, so 3725 seconds reads 01:02:05. With
        // an empty status string, the progress row is left blank rather than dropped.
        var lines = new List<(string, uint)>
        {
            (Loc.F("Played {0:hh\\:mm\\:ss}", TimeSpan.FromSeconds(now)), Theme.Accent),
            (st.Task,                                          Theme.Text),
            (step.Length > 0 ? Loc.F("Progress: {0}", step) : "", dim),
            (Loc.F("Credits {0:N0}  ·  earned {1:N0}  ·  spent {2:N0}", st.Credits, st.Earned, st.Spent), Theme.Text),
            (Loc.F("Ore mined {0:0.#} t  ·  sold {1:0.#} t in {2} sales", st.TonnesMined, st.TonnesSold, st.Sales), Theme.Text),
            (Loc.F("Jumps {0}  ·  docks {1}", st.Jumps, st.Docks),       Theme.Text),
            (Loc.F("Ship: {0}", st.Ship),                                Theme.Text),
            (Loc.F("Goal: {0}", st.Goal.Length > 0 ? st.Goal : Loc.T("the built-in path")), Theme.Text),
            (Loc.F("Training: {0}", st.Training.Length > 0 ? st.Training : Loc.T("nothing selected")), Theme.Text),
            (Loc.F("Skills trained {0}  ·  modules fitted {1}  ·  ships bought {2}",
                   st.SkillsTrained, st.ModulesFitted, st.ShipsBought), Theme.Text),
            (Loc.F("Modules bought {0}  ·  sold {1}  ·  hulls sold to the yard {2}",
                   st.ModulesBought, st.ModulesSold, st.HullsSold), Theme.Text),
            ("", dim),
            (Loc.T("Milestones"), Theme.Accent),
        };
        bool any = false;
        // Milestones keep their stored order. The flag records whether at least one was listed.
        foreach (var (text, time) in st.Milestones) { lines.Add((BotStats.Stamp(time) + "  " + text, Theme.Text)); any = true; }
        if (!any) lines.Add((Loc.T("none yet"), dim));

        lines.Add(("", dim));
        lines.Add((Loc.T("Progress log"), Theme.Accent));
        // Newest first.
        for (int i = st.Events.Count - 1; i >= 0; i--)
        {
            var e = st.Events[i];
            // Events whose kind is "refused" stand out in the warning colour, and the rest are
            // dimmed.
            lines.Add((BotStats.Stamp(e.At) + "  " + e.Text, e.Kind == "refused" ? Theme.Warning : dim));
        }
        if (st.Events.Count == 0) lines.Add((Loc.T("nothing yet"), dim));
        return lines;
    }

    private static List<(string, uint)> ReportLines(BotReports reports, double now)
    {
        // Refresh runs with the current time before any count or entry is read.
        reports.Refresh(now);
        var lines = new List<(string, uint)>
        {
            (Loc.F("Reports filed {0}  ·  duplicates skipped {1}  ·  held back by limits {2}",
                   reports.Filed.Count, reports.DuplicatesSkipped, reports.LimitSkipped), Theme.Accent),
        };
        // With nothing filed, the page is just the header line plus one placeholder.
        if (reports.Filed.Count == 0)
        {
            lines.Add((Loc.T("No reports yet."), Theme.TextDim));
            return lines;
        }
        foreach (var r in reports.Filed)
        {
            lines.Add(("", Theme.TextDim));
            // Each report takes four lines after a blank separator, or five when it has a
            // screenshot.
            lines.Add(($"{r.Time}  [{r.Detector}]  {r.Window}", Theme.Text));
            lines.Add(($"{r.Situation}  ·  seen {r.Seen}", Theme.TextDim));
            lines.Add((r.Message, Theme.Text));
            if (r.Screenshot is { } shot) lines.Add((Loc.F("Screenshot: {0}", shot), Theme.TextDim));
        }
        return lines;
    }
}
