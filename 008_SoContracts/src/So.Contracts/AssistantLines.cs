
namespace So.Contracts;

// Assistant voice line: tells the recipient's client to play the matching
// localized line, filled in with the given arguments.
[Message(900)]
public sealed record AssistantLine
{
    [Field(1, MaxLength = 48)] public string Key { get; init; } = "";
    /// <summary>
    /// At most six arguments; defaults to empty rather than null.
    /// </summary>
    [Field(2, MaxLength = 6)] public string[] Args { get; init; } = [];
}
