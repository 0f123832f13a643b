namespace So.Client;

/// <summary>One row of a run list: what it is, what is wrong with it and the fix offered, with the ids the fix acts on.</summary>
internal sealed record RunRow(string Key, RunKind Kind, string Title, string Detail, string Problem, RunFix Fix, string FixLabel)
{
    /// <summary>
    /// Record equality compares these ids too, not only the positional values.
    /// </summary>
    public uint FleetId { get; init; }
    public Guid OrderId { get; init; }
    public uint SystemId { get; init; }
    public uint BodyId { get; init; }
    public DockChore Chore { get; init; }
    /// <summary>
    /// Rows that never set Count count as one.
    /// </summary>
    public int Count { get; init; } = 1;
    public bool OnlineOnly { get; init; }
}
