using So.Sim;

namespace So.ClientCore;

/// <summary>The notice history: lines posted for the pilot, newest first, kept up to
/// <see cref="HistorySize"/>. It answers how many are unread, which are still shown
/// live, and which sticky lines are pinned. Parts of one incident are totalled into a
/// single line, and routine completions that come close together are merged into one.</summary>
public sealed class NoticeStack
{
    /// <summary>How many lines are kept.</summary>
    public const int HistorySize = 20;

    /// <summary>How close together the parts of one incident must come to be totalled
    /// on the same line.</summary>
    public const double IncidentSeconds = 120;

    /// <summary>How long distinct completions are watched for merging, and how many
    /// within it turn the run into one line. At three.</summary>
    public const double MergeSeconds = 8;

    public const int MergeCount = 3;

    /// <summary>How long a line is shown, by its level: an urgent line for half a
    /// minute, a check for fifteen seconds, anything else for eight.</summary>
    public static double ShowSeconds(NoticeLevel level) =>
        level switch { NoticeLevel.Urgent => 30, NoticeLevel.Check => 15, _ => 8 };

    private readonly List<Notice> _history = new();
    /// <summary>
    /// Ids start at 1 so that _readUpTo's initial 0 marks nothing as read.
    /// </summary>
    private long _next = 1;
    /// <summary>
    /// Negative infinity means that, before the panel is first opened, every line's LastAt is later
    /// than this, so every line counts as unread.
    /// </summary>
    private double _openedAt = double.NegativeInfinity;

    /// <summary>What has happened, newest first.</summary>
    public IReadOnlyList<Notice> History => _history;

    /// <summary>How many lines have not been read since the panel was last opened,
    /// plus those that have changed since then.</summary>
    public int Unread => _history.Count(n => n.Id > _readUpTo || n.LastAt > _openedAt);

    private long _readUpTo;

    /// <summary>Opening the panel is reading it all: everything there was is read,
    /// and what comes after is not - ids only go up, so one number is the line.</summary>
    public void MarkRead(double now)
    {
        // Ids are handed out from _next, so _next - 1 is the highest id issued so far. Any line
        // posted after this has a larger id and counts as unread.
        _readUpTo = _next - 1;
        _openedAt = now;
    }

    /// <summary>Post one line. Routine completions that arrive close together become
    /// one line: "3 jobs done: X, and 2 more".</summary>
    public Notice Post(NoticeLevel level, string text, double now,
        NoticeSubject subject = NoticeSubject.None, uint subjectId = 0,
        bool completion = false,
        bool sticky = false, string? subjectKey = null)
    {
        if (sticky)
        {
            // Stays pinned until it is read or dismissed, and does not merge with a run.
            var note = new Notice
            {
                Id = _next++, Level = level, Text = text,
                Subject = subject, SubjectId = subjectId, SubjectKey = subjectKey,
                FirstAt = now, LastAt = now, Sticky = true,
            };
            Add(note);
            return note;
        }

        // Only Info-level completions are merged. Other completions are posted as ordinary lines.
        if (completion && level == NoticeLevel.Info)
        {
            var head = MergeCompletion(text, now, subject, subjectId);
            if (head is not null)
                return head;
        }

        var one = new Notice
        {
            Id = _next++, Level = level, Text = text,
            Subject = subject, SubjectId = subjectId, SubjectKey = subjectKey,
            FirstAt = now, LastAt = now, Completion = completion,
        };
        Add(one);
        return one;
    }

    /// <summary>Report a countable part of an incident; the parts of one group that come
    /// within <see cref="IncidentSeconds"/> of each other are totalled on one line.</summary>
    public Notice Incident(string group, string part, NoticeLevel level,
        Func<IReadOnlyDictionary<string, int>, string> render,
        string detail, double now,
        NoticeSubject subject = NoticeSubject.None, uint subjectId = 0)
    {
        // What makes one run rather than several: the same group, recently enough.
        var entry = _history.FirstOrDefault(x => x.Group == group && now - x.LastAt <= IncidentSeconds);
        if (entry is null)
        {
            // The subject is set once, by the line that started the run.
            entry = new Notice
            {
                Id = _next++, Group = group, FirstAt = now, Render = render,
                Subject = subject, SubjectId = subjectId,
            };
            Add(entry);
        }
        else
        {
            // Moved to the top.
            _history.Remove(entry);
            // The entry keeps its old Id. It counts as unread again only because its LastAt moves
            // forward.
            Add(entry);
        }

        // A part not seen before starts from 0, so its first report gives 1.
        entry.Tally[part] = entry.Tally.GetValueOrDefault(part) + 1;

        // The biggest of them, so a run is never quieter than the worst of its parts.
        entry.Level = (NoticeLevel)Math.Max((byte)entry.Level, (byte)level);
        entry.LastAt = now;
        entry.Members.Add(detail);
        entry.Render = render;
        // The text is rebuilt from the whole tally with the latest render, not appended to.
        entry.Text = render(entry.Tally);
        return entry;
    }

    /// <summary>Post ONE summary line, replacing any earlier one.</summary>
    public Notice Recap(NoticeLevel level, string text, IEnumerable<string> members,
        bool resumeAll, double now)
    {
        // A new summary replaces rather than stacks.
        _history.RemoveAll(x => x.Recap);
        var note = new Notice
        {
            Id = _next++, Level = level, Text = text,
            FirstAt = now, LastAt = now, Recap = true, ResumeAll = resumeAll,
            Subject = NoticeSubject.Fleet,
        };
        note.Members.AddRange(members);
        Add(note);
        return note;
    }

    /// <summary>What is still shown, newest first: an unread summary, a pinned line, or
    /// a line still inside its <see cref="ShowSeconds(NoticeLevel)"/>. In combat only
    /// urgent lines are shown.</summary>
    public IReadOnlyList<Notice> Live(double now, bool inCombat, int max = 4) =>
        _history.Where(n => (n.Recap && n.Id > _readUpTo) || Pinned(n)
                || now - n.LastAt <= ShowSeconds(n.Level))
            .Where(n => !inCombat || n.Level == NoticeLevel.Urgent)
            .Take(max)
            .ToList();

    /// <summary>A sticky line that has been neither dismissed nor read.</summary>
    public bool Pinned(Notice n) => n.Sticky && !n.Dismissed && n.Id > _readUpTo;

    /// <summary>The pinned lines, newest first (see <see cref="Pinned"/>).</summary>
    public IReadOnlyList<Notice> PinnedLines(int max = 3) =>
        _history.Where(Pinned).Take(max).ToList();

    /// <summary>Unpins a line; it stays in the history.</summary>
    public void Dismiss(Notice n)
    {
        // This only clears Pinned. It does not change Unread or remove the line.
        n.Dismissed = true;
    }

    /// <summary>Takes the summary line down.</summary>
    public void DismissRecap()
    {
        // Unlike Dismiss, this removes the summary from the history altogether.
        _history.RemoveAll(x => x.Recap);
    }

    // New lines go to the top, under a summary that holds it; the oldest fall off
    // past HistorySize.
    private void Add(Notice n)
    {
        // Index 1 keeps a summary line at the top: with history [recap, A], a new line B gives
        // [recap, B, A]. Another recap, or an empty history, takes index 0.
        _history.Insert(_history.Count > 0 && _history[0].Recap && !n.Recap ? 1 : 0, n);
        // The oldest lines sit at the end. A summary at index 0 is trimmed last.
        while (_history.Count > HistorySize)
            _history.RemoveAt(_history.Count - 1);
    }

    /// <summary>If a merged line is recent, the completion joins it; otherwise, once
    /// enough routine completions are close by, they are turned into one line.</summary>
    private Notice? MergeCompletion(string text, double now, NoticeSubject subject, uint subjectId)
    {
        // History is newest first, so this finds the most recent merged line still inside
        // MergeSeconds.
        var head = _history.FirstOrDefault(x => x.Merged && now - x.LastAt <= MergeSeconds);
        if (head is not null)
        {
            head.Members.Add(text);
            head.LastAt = now;
            head.Text = MergedText(head.Members);
            _history.Remove(head);
            // Taking the line out and adding it again moves it to the top, still below any
            // summary.
            Add(head);
            return head;
        }

        var near = _history.Where(x => x.Completion && !x.Merged
            && x.Level == NoticeLevel.Info && now - x.LastAt <= MergeSeconds).ToList();
        // The incoming completion counts toward MergeCount, so with MergeCount 3, two recent
        // unmerged completions plus this one make a merged line. From here on, near holds at least
        // two entries, so the Min below has something to work on.
        if (near.Count + 1 < MergeCount)
            return null;

        foreach (var n in near)
            _history.Remove(n);
        var merged = new Notice { Id = _next++, Level = NoticeLevel.Info,
            FirstAt = near.Min(r => r.FirstAt), LastAt = now,
            Completion = true, Merged = true };
        // One subject only when all of them are that one.
        merged.Subject = near.Concat(new[] { new Notice { Subject = subject } })
            .Select(r => r.Subject).Distinct().Count() == 1 ? subject : NoticeSubject.None;
        merged.SubjectId = subjectId;
        merged.Members.AddRange(near.OrderBy(r => r.FirstAt).Select(r => r.Text));
        merged.Members.Add(text);
        merged.Text = MergedText(merged.Members);
        Add(merged);
        return merged;
    }

    /// <summary>
    /// members[0] is the oldest completion. With members A, B, C this reads "3 jobs done: A, and 2
    /// more".
    /// </summary>
    private static string MergedText(List<string> members) =>
        ClientText.F("{0} jobs done: {1}, and {2} more", members.Count, members[0], members.Count - 1);
}
