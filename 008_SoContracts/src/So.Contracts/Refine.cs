/*
 * Declares message 3000, a refine order command with an optional list of ores.
 */
namespace So.Contracts;

[Message(3000)]
public sealed record RefineOrderCommand {
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2, MaxLength = 32)] public string[]? Ores { get; init; }
}
