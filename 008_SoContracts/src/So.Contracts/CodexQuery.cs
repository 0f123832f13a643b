/*
 * Declares message 5600, a record whose only field is the command identifier.
 */
namespace So.Contracts;

/// <summary>In, codex query.</summary>
[Message(5600u)]
public sealed record CodexQuery
{
    [Field(1)]
    public Guid CommandId { get; init; }
}
