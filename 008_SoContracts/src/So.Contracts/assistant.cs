/*
 * Defines five immutable wire messages, ids 901 to 905, for an assistant exchange: an ask and its
 * reply, a confirm or cancel that names a plan by id, and an operator's misfire report.
 */
using System;

namespace So.Contracts;

/// <summary>
/// Desktop asks.
/// </summary>
[Message(901)]
public sealed record AssistantAsk
{
    [Field(1)] public Guid RequestId { get; init; }
    /// <summary>
    /// MaxLength caps this text at 200 characters, and it starts empty rather than null, as do the
    /// other string properties here.
    /// </summary>
    [Field(2, MaxLength = 200)] public string Text { get; init; } = "";

    [Field(3)] public bool HelpOnly { get; init; }
}

/// <summary>
/// The host's answer to an ask.
/// </summary>
[Message(902)]
public sealed record AssistantReply
{
    [Field(1)] public Guid RequestId { get; init; }
    [Field(2)] public AssistantReplyKind Kind { get; init; }

    [Field(3)] public Guid PlanId { get; init; }
    /// <summary>
    /// Unless set, Title holds a new line and Lines an empty array, so a freshly built reply
    /// carries no null in either.
    /// </summary>
    [Field(4)] public AssistantLine Title { get; init; } = new();
    [Field(5, MaxLength = 12)] public AssistantLine[] Lines { get; init; } = [];
    [Field(6)] public long Cost { get; init; }
    [Field(7)] public AssistantRisk Risk { get; init; }

    [Field(8)] public AssistantRefusal Refusal { get; init; }

    [Field(9, MaxLength = 4)] public string[] HelpIds { get; init; } = [];

    [Field(10, MaxLength = 32)] public string ClientAction { get; init; } = "";
    [Field(11)] public Guid CommandId { get; init; }
    [Field(12)] public bool Limited { get; init; }
    [Field(13)] public int AiLeftToday { get; init; }
    [Field(14)] public int WaitSeconds { get; init; }
    [Field(15, MaxLength = 160)] public string Signature { get; init; } = "";
}

/// <summary>
/// Confirm.
/// </summary>
[Message(903)]
public sealed record AssistantConfirm
{
    [Field(1)] public Guid PlanId { get; init; }
}

/// <summary>Cancel.</summary>
[Message(904)]
public sealed record AssistantCancel
{
    [Field(1)] public Guid PlanId { get; init; }
}

/// <summary>
/// Operator report of a misfire.
/// </summary>
[Message(905)]
public sealed record AssistantReport
{
    [Field(1)] public Guid RequestId { get; init; }
    /// <summary>
    /// The report names its ask by RequestId, which AssistantAsk and AssistantReply also carry as
    /// field 1, and the note is capped at 500 characters.
    /// </summary>
    [Field(2, MaxLength = 500)] public string Note { get; init; } = "";
}
