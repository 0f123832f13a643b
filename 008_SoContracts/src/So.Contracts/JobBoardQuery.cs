using System;

namespace So.Contracts;

/// <summary>
/// Client → server: fetch the calling player's job board. Answered with a <see cref="JobBoard"/>.
/// </summary>
[Message(534)]
public sealed record JobBoardQuery
{
    /// <summary>
    /// With no other field, the query cannot ask for another player's board.
    /// </summary>
    [Field(1)]
    public Guid CommandId { get; init; }
}
