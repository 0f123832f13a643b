namespace So.Sim.History;

/// <summary>
/// The installed showcase catalog. A host may install its own before
/// anything reads it.
/// </summary>
public static class ShowcaseRecords
{
    private static readonly object Gate = new();
    private static IReadOnlyList<ShowcaseRecord>? _records = [];

    /// <summary>The deferred source, if InstallLazy was used. Cleared on Records set.</summary>
    private static Func<string>? _loader;

    /// <summary>
    /// The catalog. A lazily installed source is parsed on first read.
    /// </summary>
    public static IReadOnlyList<ShowcaseRecord> Records
    {
        get
        {
            // Fast path without the lock once loaded; null means a lazy source is pending.
            IReadOnlyList<ShowcaseRecord>? records = Volatile.Read(ref _records);
            if (records is not null)
            {
                return records;
            }
            lock (Gate)
            {
                // Under the lock only one thread parses; ??= skips it if another already did.
                return _records ??= ShowcaseSource.Load(_loader!.Invoke());
            }
        }
        set
        {
            lock (Gate)
            {
                _records = value;
                // Dropping the loader keeps a later read from reparsing an old source.
                _loader = null;
            }
        }
    }

    /// <summary>
    /// Installs a catalog from its JSON text.
    /// </summary>
    public static void InstallJson(string json) => Records = ShowcaseSource.Load(json);

    /// <summary>
    /// Installs a catalog to be parsed on first read rather than at install
    /// time.
    /// </summary>
    public static void InstallLazy(Func<string> readJson)
    {
        lock (Gate)
        {
            _loader = readJson;
            // Null is the marker that triggers the parse on next read.
            _records = null;
        }
    }
}
