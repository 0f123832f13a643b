/*
 * Declares message 4000, a command that sets a power bias, keyed by CommandId.
 */
namespace So.Contracts;

[Message(4000)]
public sealed record PowerBiasCommand {
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public PowerBiasCode Bias { get; init; }
}
