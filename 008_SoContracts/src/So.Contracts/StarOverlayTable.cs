namespace So.Contracts;

/// <summary>The visible star sky served to every client for the starfield overlay.</summary>
/// <remarks>One replicated world row carried in a create packet. <see cref="Hash"/> names the table's
/// revision, so a receiver can tell a stale copy from the current one.</remarks>
[Message(6638)]
public sealed record StarOverlayTable
{
    /// <summary>Visible stars. Capped at 4096 rows.</summary>
    [Field(1, MaxLength = 4096)] public StarOverlayRow[] Rows { get; init; } = [];

    /// <summary>Seal over the rows, the value the receiver checks.</summary>
    [Field(2)] public ulong Hash { get; init; }
}
