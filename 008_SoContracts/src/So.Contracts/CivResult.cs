namespace So.Contracts;

/// <summary>Out, civ overlay answer for one site: the rows.</summary>
[Message(2204u)]
public sealed record CivResult
{
    [Field(1)]
    public Guid CommandId { get; init; }

    [Field(2)]
    public CivCommandCode Code { get; init; }

    [Field(3)]
    public bool Preview { get; init; }

    [Field(4)]
    public uint SiteId { get; init; }

    /// <summary>
    /// Lines holds at most eight rows and defaults to an empty array, not null.
    /// </summary>
    [Field(5, MaxLength = 8)]
    public string[] Lines { get; init; } = [];
}
