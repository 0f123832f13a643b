using So.Contracts;

namespace So.Assistant;

/// <summary>
/// What an action commits to: the assistant's reply and the command it stands for.
/// </summary>
public sealed record Plan(AssistantReply Reply, object? Command = null)
{
    /// <summary>
    /// The signature of the reply.
    /// </summary>
    public string? Signature => Reply.Signature;
}
