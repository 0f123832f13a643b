using System;

namespace So.Contracts;

/// <summary>
/// Server answer to a command: whether it was accepted, and the reason code for it.
///
/// ReasonParams fill the placeholders of a message that needs them, such as cargo
/// units missing.
/// </summary>
[Message(10)]
public sealed record CommandReceipt
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public bool Accepted { get; init; }
    [Field(3)] public ReasonCode Reason { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than null when the reason's message has no placeholders.
    /// </summary>
    [Field(4, MaxLength = 8)] public string[] ReasonParams { get; init; } = Array.Empty<string>();
}
