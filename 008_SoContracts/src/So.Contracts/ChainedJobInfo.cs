/*
 * Declares an immutable record, marked as message 4800, with numbered fields for a job code,
 * target and destination identifiers, an item, a tonnage, up to eight systems and a maximum price.
 */
namespace So.Contracts;

[Message(4800)]
public sealed record ChainedJobInfo
{
    [Field(1)] public FleetJobCode Job { get; init; }
    [Field(2)] public uint TargetSystem { get; init; }
    [Field(3)] public uint TargetBody { get; init; }
    [Field(4)] public int Belt { get; init; }
    [Field(5)] public uint DestSystem { get; init; }
    [Field(6)] public uint DestBody { get; init; }
    /// <summary>
    /// Item and Systems start as empty values rather than null, and each carries its own MaxLength
    /// cap in its Field attribute.
    /// </summary>
    [Field(7, MaxLength = 64)] public string Item { get; init; } = "";
    [Field(8)] public double Tonnes { get; init; }
    [Field(9, MaxLength = 8)] public uint[] Systems { get; init; } = [];
    [Field(10)] public bool SellAtMarket { get; init; }
    [Field(11)] public long MaxPrice { get; init; }
}
