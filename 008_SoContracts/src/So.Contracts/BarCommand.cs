/*
 * Defines an immutable wire message, bound to type id 1552, whose six properties each carry a
 * fixed field number for serialization.
 */
using System;

namespace So.Contracts;

/// <summary>
/// A bar command.
/// </summary>
[Message(1552)]
public sealed record BarCommand
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public BarCommandCode Kind { get; init; }
    [Field(3)] public int Pick { get; init; }

    [Field(4)] public long Stake { get; init; }

    [Field(5)] public long Round { get; init; }

    [Field(6)] public int Grade { get; init; }
}
