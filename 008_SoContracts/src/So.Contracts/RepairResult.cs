using System;

namespace So.Contracts;

/// <summary>
/// Server → client: result of a repair request. <see cref="Credits"/> is the amount billed,
/// <see cref="ScrapUsed"/> the scrap consumed and <see cref="Balance"/> the wallet afterwards.
/// </summary>
[Message(533)]
public sealed record RepairResult
{
    [Field(1)]
    public Guid CommandId { get; init; }
    [Field(2)]
    public long Credits { get; init; }
    /// <summary>
    /// Double, so scrap consumed may be fractional, unlike the whole-credit amounts.
    /// </summary>
    [Field(3)]
    public double ScrapUsed { get; init; }
    [Field(4)]
    public long Balance { get; init; }
}
