/*
 * Declares ShreddingNotice, a message that reports a shredding phase for one star system by id and
 * name, with orbit-tick marks for flare start, flare end and debris end.
 */
using System.Buffers;

namespace So.Contracts;

[Message(3320)]
public sealed record ShreddingNotice
{
    [Field(1)] public ShreddingPhaseCode Phase { get; init; }
    [Field(2)] public uint SystemId { get; init; }
    [Field(3, MaxLength = 64)] public string SystemName { get; init; } = "";
    [Field(4)] public long FlareOrbitTick { get; init; }
    [Field(5)] public long FlareEndOrbitTick { get; init; }
    [Field(6)] public long DebrisEndOrbitTick { get; init; }
}
