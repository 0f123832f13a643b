
namespace So.Contracts;

/// <summary>
/// One fauna event this client witnessed.
/// </summary>
[Message(5901)]
public sealed record FaunaNotice
{
    /// <summary>
    /// Code selects the event. The numeric fields are shared across codes, and any of them may be
    /// zero.
    /// </summary>
    [Field(1)] public FaunaNoticeCode Code { get; init; }
    [Field(2, MaxLength = 32)]
    public string Species { get; init; } = "";
    [Field(3)] public uint FaunaId { get; init; }
    [Field(4)] public double Amount { get; init; }
    [Field(5)] public double Seconds { get; init; }
    [Field(6)] public long Credits { get; init; }
    [Field(7)] public int Count { get; init; }
    /// <summary>Ledger good id on a harvest; empty if none.</summary>
    [Field(8, MaxLength = 48)]
    public string Good { get; init; } = "";
}
