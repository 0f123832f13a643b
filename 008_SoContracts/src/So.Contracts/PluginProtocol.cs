/*
 * Defines a sampling request, TakeSample, and its reply, SampleStatus, which both carry CommandId,
 * Source and ObjectId. Cancel is a flag on the same request type rather than a separate message.
 */
using System;

namespace So.Contracts
{

/// <summary>Ask for a sample to be collected, or cancel the request.</summary>
[Message(0x19C8)]
public sealed record TakeSample
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public SampleSourceCode Source { get; init; }
    [Field(3)] public uint ObjectId { get; init; }
    [Field(4)] public bool Cancel { get; init; }
}

/// <summary>Sampling result or lifecycle reason.</summary>
[Message(0x19C9)]
public sealed record SampleStatus
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public SampleSourceCode Source { get; init; }
    [Field(3)] public uint ObjectId { get; init; }
    [Field(4)] public SampleOutcomeCode Outcome { get; init; }
    /// <summary>
    /// Start and end are stored as long tick counts.
    /// </summary>
    [Field(5)] public long StartTick { get; init; }
    [Field(6)] public long EndTick { get; init; }
    /// <summary>
    /// Item and Need default to empty strings, each with a MaxLength of 64.
    /// </summary>
    [Field(7, MaxLength = 64)] public string Item { get; init; } = "";
    [Field(8, MaxLength = 64)] public string Need { get; init; } = "";
    [Field(9)] public bool NewSubject { get; init; }
    [Field(10)] public bool Catalogued { get; init; }
}
}
