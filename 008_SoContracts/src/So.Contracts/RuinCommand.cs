namespace So.Contracts;

/// <summary>In, ruin rummage intent for one site.</summary>
[Message(2205u)]
public sealed record RuinCommand
{
    [Field(1)]
    public Guid CommandId { get; init; }

    [Field(2)]
    public RuinCommandCode Code { get; init; }

    /// <summary>
    /// SiteId is unsigned, so it can never be negative.
    /// </summary>
    [Field(3)]
    public uint SiteId { get; init; }
}
