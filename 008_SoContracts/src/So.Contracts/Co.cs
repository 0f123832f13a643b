/*
 * Immutable record tagged as message 1560 that carries a command id, a plan number and an expected
 * cost as numbered fields.
 */
using System;
using System.Runtime.CompilerServices;

namespace So.Contracts
{
    [Message(1560)]
    public sealed record FitPlan
    {
        [Field(1)] public Guid CommandId { get; init; }
        [Field(2)] public int Plan { get; init; }
        [Field(3)] public long ExpectedCost { get; init; }
    }
}
