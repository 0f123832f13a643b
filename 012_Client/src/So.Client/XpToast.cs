using So.Sim.Skills;
using So.UI;

namespace So.Client;

/// <summary>
/// Training feedback: a little "+X XP" line each time a skill gains experience, and a note
/// when it reaches a new rank. Small, newest at the bottom, fading out.
/// </summary>
internal sealed class XpToast
{
    /// <summary>How long a line stays (with a fade over its last 0.6 s).</summary>
    public const double ShowSeconds = 3.5;

    /// <summary>Visible lines at once; older ones are dropped when more arrive.</summary>
    private const int MaxLines = 4;

    /// <summary>
    /// Translator, applied to the template before the skill name is dropped into it.
    /// </summary>
    public Func<string, string> T { get; init; } = Loc.Translator;

    /// <summary>
    /// Expires holds the time the line was added; a line's age is now minus this value.
    /// </summary>
    private readonly List<(string Text, bool Rank, double Expires)> _lines = [];

    public void Add(SkillCatalog catalog, string skill, long xp, int newRank, double now)
    {
        string name = T(catalog.Find(skill)?.Name ?? skill);
        // One call can add two lines, an XP line and a rank line; zero XP or rank 0 adds nothing.
        if (xp > 0) _lines.Add((string.Format(T("+{0:N0} XP  {1}"), xp, name), false, now));
        if (newRank > 0) _lines.Add((string.Format(T("{0} reached rank {1}"), name, newRank), true, now));
        while (_lines.Count > MaxLines) _lines.RemoveAt(0);
    }

    /// <summary>Draw the fresh lines as a stack centred on <paramref name="centerX"/>, the newest at
    /// <paramref name="bottom"/>.</summary>
    public void Draw(UiContext ui, UiFont small, float centerX, float bottom, double now)
    {
        // Lines older than 3.5 s are dropped here, so the list only shrinks while drawing.
        _lines.RemoveAll(l => now - l.Expires > ShowSeconds);
        float scale = ui.Scale;
        float y = bottom;
        // The stack is walked newest first, so each older line goes above the one before it.
        for (int i = _lines.Count - 1; i >= 0; i--)
        {
            var (text, rank, expires) = _lines[i];
            // Alpha is 1 up to an age of 2.9 s, then fades: at 3.2 s it is 0.5.
            float alpha = (float)Math.Clamp((ShowSeconds - (now - expires)) / 0.6, 0, 1);
            float w = small.Measure(text);
            var r = new UiRect(MathF.Round(centerX - w / 2 - 10 * scale),
                               y - small.LineHeight - 8 * scale, w + 20 * scale, small.LineHeight + 8 * scale);
            ui.Draw.RoundRect(r, 5 * scale, DrawList.WithAlpha(Theme.Panel, alpha));
            ui.Draw.Text(small, r.X + 10 * scale, r.Y + 4 * scale, text, DrawList.WithAlpha(rank ? Theme.Good : Theme.Accent, alpha));
            // Consecutive boxes sit 4 scaled pixels apart.
            y = r.Y - 4 * scale;
        }
    }
}
