
/*
 * Message records for requesting job boards and returning them with a system id and a timestamp,
 * plus an odds breakdown for a board action.
 */
namespace So.Contracts;

[Message(549)]
public sealed record BoardsQuery
{
    [Field(1)] public Guid CommandId { get; init; }
}

[Message(550)]
public sealed record BoardsView
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public uint SystemId { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    [Field(3, MaxLength = 16)] public JobBoard[] Boards { get; init; } = [];
    [Field(4)] public long AtUnixSeconds { get; init; }
}

[Message(830)]
public sealed record BoardOddsInfo
{
    [Field(1)] public BoardActionCode Action { get; init; }
    [Field(2)] public int Percent { get; init; }
    [Field(3)] public int Base { get; init; }
    [Field(4)] public int Skill { get; init; }
    [Field(5)] public int Size { get; init; }
    [Field(6)] public int Risk { get; init; }
}
