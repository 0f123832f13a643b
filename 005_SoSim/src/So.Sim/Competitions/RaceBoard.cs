namespace So.Sim.Competitions;

public sealed record BoardEntry(Guid Account, string Pilot, long Score, long At);

/// <summary>
/// The ladder: one table per course, one row per pilot, the better run keeping it.
/// Ranked per course as the course counts — for score when it does, for time when it doesn't.
/// </summary>
public sealed class RaceBoard
{
    /// <summary>
    /// Keys are ordinal, so course ids differing only by case are separate tables.
    /// </summary>
    readonly Dictionary<string, Dictionary<Guid, BoardEntry>> _courses =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Never removed from, so once a counting result is offered, Standing ranks the course by score
    /// for good.
    /// </summary>
    readonly HashSet<string> _counting = new(StringComparer.Ordinal);

    public IEnumerable<string> Courses =>
        _courses.Keys.OrderBy(k => k, StringComparer.Ordinal);

    /// <summary>
    /// Enter a result; a run no better than the pilot's own is no result at all, and the
    /// pilot keeps the one it has. On a course that counts a higher score is the
    /// better, on one that doesn't the lower. false if the run doesn't enter.
    /// </summary>
    public bool Offer(string course, bool counts, Guid account, string pilot, long score, long at)
    {
        // Runs before any rejection, so even an offer that doesn't enter marks the course as
        // counting.
        if (counts) _counting.Add(course);
        if (!_courses.TryGetValue(course, out var table))
            _courses[course] = table = new();
        // A tie is not better: offering 500 against an own 500 returns false and keeps the older
        // row, along with its earlier At.
        if (table.TryGetValue(account, out var own) && !Better(counts, score, own.Score))
            return false;
        // Replaces the whole row, so the pilot name and At both come from the new run.
        table[account] = new(account, pilot, score, at);
        return true;
    }

    /// <summary>Is this result the better of that?</summary>
    public static bool Better(bool counts, long score, long than) =>
        counts ? score > than : score < than;

    /// <summary>Whether the course's ranks read as score. False until a counting result is offered on it.</summary>
    public bool Counts(string course) => _counting.Contains(course);

    /// <summary>
    /// The course's rows in the order they stand: highest score first on a course
    /// that counts, lowest first on one that doesn't, the earlier run and then the
    /// account on a tie, so it is the same list every time it is asked.
    /// </summary>
    public IReadOnlyList<BoardEntry> Standing(string course)
    {
        if (!_courses.TryGetValue(course, out var table))
            return Array.Empty<BoardEntry>();
        // Typed as IOrderedEnumerable so either branch can take the ThenBy tie-breaks.
        IOrderedEnumerable<BoardEntry> rows = Counts(course)
            ? table.Values.OrderByDescending(e => e.Score)
            : table.Values.OrderBy(e => e.Score);
        // Dictionary order is not stable, so At and then Account settle every tie the same way.
        return rows.ThenBy(e => e.At)
                   .ThenBy(e => e.Account).ToArray();
    }

    /// <summary>The pilot's place in the course's table, one from the top; 0 if they have no run there.</summary>
    public int Place(string course, Guid account)
    {
        var rows = Standing(course);
        for (var i = 0; i < rows.Count; i++)
            if (rows[i].Account == account) return i + 1;
        return 0;
    }

    /// <summary>The pilot's own row on the course, or none where they have not run it.</summary>
    public BoardEntry? Of(string course, Guid account) =>
        _courses.TryGetValue(course, out var table) ? table.GetValueOrDefault(account) : null;

    /// <summary>Take the pilot off every course.</summary>
    public void Forget(Guid account)
    {
        // Empty tables are left in place, so the course still shows in Courses and keeps its
        // counting flag.
        foreach (var table in _courses.Values) table.Remove(account);
    }
}
