/*
 * Declares two message records for player contracts: ContractCommand, one request shape whose Kind
 * decides which fields apply (the existing notes tie ContractId to Take/Deliver and the
 * destination and Hours to Post), and ContractInfo, a view of one contract's route, reward,
 * carrier, deadline and deposit. Each record has a Message number and numbered Field attributes,
 * and its string fields start empty under a MaxLength cap.
 */
using System.Buffers;

namespace So.Contracts;

[Message(6680)]
public sealed record ContractCommand
{
    [Field(1)] public System.Guid CommandId { get; init; }
    /// <summary>
    /// One record serves every command kind, so most fields mean something only for some values of
    /// Kind.
    /// </summary>
    [Field(2)] public ContractCommandCode Kind { get; init; }
    /// <summary>Take/Deliver: the contract to act on.</summary>
    [Field(3)] public System.Guid ContractId { get; init; }
    [Field(4, MaxLength = 64)] public string Item { get; init; } = "";
    [Field(5)] public double Quantity { get; init; }
    /// <summary>Post: the destination (the source is the pilot's last-docked base).</summary>
    [Field(6)] public uint ToSystem { get; init; }
    [Field(7)] public uint ToBody { get; init; }
    [Field(8)] public long Reward { get; init; }
    /// <summary>Post: hours the awarded carrier has to deliver.</summary>
    [Field(9)] public double Hours { get; init; }
    [Field(10)] public PlayerContractKindCode ContractKind { get; init; }
    /// <summary>
    /// Target has the same 32-character cap as ContractInfo's Carrier and TargetName, while item
    /// and place names allow 64.
    /// </summary>
    [Field(11, MaxLength = 32)] public string Target { get; init; } = "";
    [Field(12)] public bool OpenCargo { get; init; }
    [Field(13)] public uint FromSystem { get; init; }
    [Field(14)] public uint FromBody { get; init; }
    /// <summary>
    /// This is relative hours, whereas ContractInfo gives its times as Unix seconds.
    /// </summary>
    [Field(15)] public double NpcAfterHours { get; init; }
}

[Message(6681)]
public sealed record ContractInfo
{
    [Field(1)] public System.Guid Id { get; init; }
    [Field(2, MaxLength = 64)] public string Item { get; init; } = "";
    [Field(3)] public double Quantity { get; init; }
    [Field(4)] public uint FromSystem { get; init; }
    [Field(5)] public uint FromBody { get; init; }
    [Field(6)] public uint ToSystem { get; init; }
    [Field(7)] public uint ToBody { get; init; }
    [Field(8)] public long Reward { get; init; }
    /// <summary>When the contract lapses.</summary>
    [Field(9)] public long EndsUnixSeconds { get; init; }
    [Field(10)] public bool Taken { get; init; }
    [Field(11, MaxLength = 32)] public string Carrier { get; init; } = "";
    [Field(12, MaxLength = 64)] public string FromName { get; init; } = "";
    [Field(13, MaxLength = 64)] public string ToName { get; init; } = "";
    [Field(14)] public PlayerContractKindCode Kind { get; init; }
    [Field(15, MaxLength = 32)] public string TargetName { get; init; } = "";
    [Field(16)] public bool OpenCargo { get; init; }
    [Field(17)] public long Deposit { get; init; }
    [Field(18)] public long NpcAtUnixSeconds { get; init; }
}
