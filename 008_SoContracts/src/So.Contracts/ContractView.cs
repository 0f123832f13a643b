
namespace So.Contracts;

/// <summary>
/// The contract board (`contracts`) and the stations that hold physical
/// storage (`storage`), sent together in one message.
/// </summary>
[Message(6682)]
public sealed record ContractView
{
    /// <summary>Accepted contracts, at most 96.</summary>
    [Field(1, MaxLength = 96)] public ContractInfo[] Contracts { get; init; } = [];

    /// <summary>The <c>limit</c> that was asked for, echoed so the screen knows whether the list was truncated.</summary>
    [Field(2)] public int Limit { get; init; }

    /// <summary>Stations with physical storage, at most 32.</summary>
    [Field(3, MaxLength = 32)] public StorageSite[] Storage { get; init; } = [];
}

/// <summary>One station body that holds physical storage.</summary>
[Message(1573)]
public sealed record StorageSite
{
    /// <summary>
    /// SystemId and BodyId together locate the station body, the same pair LabInfo uses.
    /// </summary>
    [Field(1)] public uint SystemId { get; init; }
    [Field(2)] public uint BodyId { get; init; }
    /// <summary>
    /// At most 64; with up to 32 sites of 128 stacks each, a full view carries up to 4,096 item
    /// stacks.
    /// </summary>
    [Field(3, MaxLength = 64)] public string Name { get; init; } = "";
    /// <summary>In another star system.</summary>
    [Field(4)] public bool Remote { get; init; }
    /// <summary>Non-empty slots, at most 128.</summary>
    [Field(5, MaxLength = 128)] public ItemStack[] Items { get; init; } = [];
}
