using System;
using So.UI;

namespace So.Client;

/// <summary>
/// The shape a dangerous panel shares: step through warnings, re-read the manifest on reaching the last step,
/// and only hand back the manifest stamp once the last step has been confirmed with the typed phrase.
/// </summary>
internal sealed class StampedSteps
{
    /// <summary>
    /// Starts closed at step 1. Start must be called to open it and to set the update mark that
    /// Fresh compares against.
    /// </summary>
    public StampedSteps(string id, int count) { Id = id; Count = count; Step = 1; _typed = ""; }

    public string Id { get; }
    public int Count { get; }
    public bool Open { get; private set; }
    public int Step { get; private set; }
    public long Stamp { get; private set; }
    private int _from;
    private string _typed;

    /// Opens at warning 1, counting the updates that have already arrived so older ones never count as answers.
    public void Start(int updates) { Open = true; _from = updates; Step = 1; _typed = ""; }

    public void Cancel() { Open = false; Step = 1; _typed = ""; }

    /// Closes without resetting the step or the typed phrase.
    public void Hide() => Open = false;

    /// <summary>
    /// True only once an update newer than the mark has arrived. The mark is set by Start or by
    /// stepping onto the last step, and callers hold off drawing the steps until then.
    /// </summary>
    public bool Fresh(int updates) => updates > _from;

    /// <summary>
    /// Only the typed side is trimmed, and case is ignored ordinally, so " start over " matches
    /// "START OVER".
    /// </summary>
    public static bool Matches(string typed, string phrase) => typed.Trim().Equals(phrase, StringComparison.OrdinalIgnoreCase);

    /// One step of the shared flow: confirmations on the way, the phrase and the confirm at the end, Back and
    /// Cancel besides. Returns what the caller must do — <c>Reread</c> is returned only on stepping onto the end
    /// step, so the caller reloads the manifest exactly once per entry.
    public Act Draw(UiContext ui, UiFont small, float x, float y, float cw, float bottom,
        string title, string[] lines, string phrase, string phraseName, string confirmLabel, long manifestStamp, int updates)
    {
        float scale = ui.Scale, row = small.LineHeight + 10 * scale;
        ui.Label(small, x, y, Loc.F("Step {0} of {1}: {2}", Step, Count, title), Theme.Warning); y += small.LineHeight + 4 * scale;
        foreach (var line in lines)
        {
            // Stops before a line that would leave no room for the two button rows below. Later
            // lines are simply not drawn.
            if (y + small.LineHeight + row * 2 + 10 * scale > bottom) break;
            foreach (var wrapped in small.Wrap(line, cw)) { ui.Label(small, x, y, wrapped, Theme.Text); y += small.LineHeight; }
            y += 3 * scale;
        }
        y += 6 * scale;
        var act = Act.None;
        if (Step == Count)
        {
            ui.Named(phraseName).TextBox($"{Id}.phrase", new UiRect(x, y, MathF.Min(cw, 260 * scale), row), ref _typed, small, 32);
            y += row + 6 * scale;
            bool ok = Matches(_typed, phrase);
            // The button is drawn even without a match but acts only when the phrase matches. The
            // stamp kept is that of the manifest on screen, and Cancel then clears the step and
            // the phrase for the next entry.
            if (ui.Button($"{Id}.confirm", new UiRect(x, y, 120 * scale, row), confirmLabel, small, 4 * scale, true,
                    ok ? Theme.Hostile : Theme.PanelEdge) && ok)
            { Stamp = manifestStamp; Cancel(); return Act.Confirm; }
        }
        else if (ui.Button($"{Id}.next", new UiRect(x, y, 120 * scale, row), Loc.T("I understand"), small, 4 * scale, true, Theme.Warning))
            if (++Step == Count) { _from = updates; act = Act.Reread; }
        // Going back from the end step and forward again returns Reread a second time.
        if (Step > 1 && ui.Button($"{Id}.back", new UiRect(x + 128 * scale, y, 90 * scale, row), Loc.T("Back"), small, 4 * scale, true, default)) Step--;
        if (ui.Button($"{Id}.cancel", new UiRect(x + 226 * scale, y, 100 * scale, row), Loc.T("Cancel"), small, 4 * scale, true, default)) { Cancel(); return Act.Cancel; }
        return act;
    }

    public enum Act { None, Reread, Confirm, Cancel }
}
