namespace So.Client;

// Every page-Close knows where its page came from; a panel reached from
// another reads with [ « Back ]. The source of truth is this stack: a sheet
// pushes its return target the frame it opens, reads its own target from
// here, and a close that was a Back reopens the page that opened the sheet.
//
// Depth 2 is the deepest path that exists; past it the oldest entry falls off.
internal sealed class ReturnStack
{
    public sealed record Entry(string Id, string From, Func<bool> IsOpen,
                               Action Reopen) { public bool Requested { get; set; } }

    private readonly List<Entry> _entries = new();
    /// <summary>
    /// Pushing a, b, c leaves b, c; a is dropped.
    /// </summary>
    public const int Depth = 2;

    // The stack every panel shares: a sheet reaches it through its own
    // chrome without the page handing the reference down. The type keeps a
    // public constructor, so a test gets a fresh one.
    public static ReturnStack Shared { get; } = new();

    public int Count => _entries.Count;
    public Entry? Top => _entries.Count > 0 ? _entries[^1] : null;

    // A panel calls this while it is open: Esc on the sheet returns to here.
    // Re-pushing the same id replaces its entry (a re-seen superset, not a
    // new visit); past the depth the oldest falls off.
    public void Push(string id, string from, Func<bool> isOpen, Action reopen)
    {
        // Removing before adding moves a re-pushed id to the top and drops its old Requested flag,
        // since the entry is new.
        _entries.RemoveAll(e => e.Id == id);
        _entries.Add(new Entry(id, from, isOpen, reopen));
        while (_entries.Count > Depth) _entries.RemoveAt(0);
    }

    // What a panel reads for its own Back row and its own return target --
    // ignored when null (it was reached directly, no « Back» row).
    public string? FromFor(string id) => Top?.Id == id ? Top.From : null;

    // The user chose this panel's Back: on the next Update, Reopen it. The
    // panel calls it on the frame it sees the choice; the pop happens in
    // Update, so by the time the page draws, the panel is again Top.
    public void RequestBack(string id)
    {
        // Only the top entry can take a Back; a stale or lower id is ignored.
        if (Top?.Id == id) Top.Requested = true;
    }

    // Esc reached the next panel down, which doesn't know its Top was
    // popped-over by a child -- flag the parent to reopen when it checks.
    public void SteppedBack()
    {
        // A top entry that is still open is left unflagged.
        if (Top is { } t && !t.IsOpen()) t.Requested = true;
    }

    // Called once per frame, before Draw: when the top entry has closed,
    // pop it and -- if a Back was chosen -- Reopen it. Any other close
    // clears the stack (the user left that page; « Back to » no longer
    // makes sense).
    public bool Update()
    {
        if (Top is not { } t || t.IsOpen()) return false;
        // The entry is removed before Reopen runs, so if Reopen pushes again, this index still
        // removes t and not the new entry.
        _entries.RemoveAt(_entries.Count - 1);
        // This also drops the parent entries below.
        if (!t.Requested) { _entries.Clear(); return false; }
        t.Reopen();
        return true;
    }

    public void Clear() => _entries.Clear();
}
