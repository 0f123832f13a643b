using System;

namespace So.Contracts;

/// <summary>
/// Ask "what can I do here?" for the current place. Answered with <see cref="ServicesView"/>.
/// </summary>
[Message(530)]
public sealed record ServicesQuery
{
    /// <summary>
    /// ServicesView has no CommandId, so a reply cannot be paired with a particular query by id.
    /// </summary>
    [Field(1)] public Guid CommandId { get; init; }
}

/// <summary>Answer to <see cref="ServicesQuery"/>.</summary>
[Message(531)]
public sealed record ServicesView
{
    [Field(1)] public uint SystemId { get; init; }
    [Field(2)] public uint BodyId { get; init; }
    [Field(3)] public int Tier { get; init; }
    [Field(4)] public double Shield { get; init; }
    [Field(5)] public double ShieldMax { get; init; }
    [Field(6)] public double Armour { get; init; }
    [Field(7)] public double ArmourMax { get; init; }
    [Field(8)] public double Hull { get; init; }
    [Field(9)] public double HullMax { get; init; }
    [Field(10)] public double DamagePercent { get; init; }
    [Field(11)] public long RepairCost { get; init; }
    [Field(12)] public double ScrapTonnes { get; init; }
    [Field(13)] public double ScrapCreditPerTonne { get; init; }
    /// <summary>
    /// Starts as an empty array, so it is non-null unless set to null. MaxLength declares a limit
    /// of 128 stacks.
    /// </summary>
    [Field(14, MaxLength = 128)] public ItemStack[] Storage { get; init; } = Array.Empty<ItemStack>();
    /// <summary>
    /// Hold has the same 128-entry limit as Storage. StorageTonnes counts Storage only, not Hold.
    /// </summary>
    [Field(15, MaxLength = 128)] public ItemStack[] Hold { get; init; } = Array.Empty<ItemStack>();
    /// <summary>Total mass (tonnes) of everything in <see cref="Storage"/>.</summary>
    [Field(16)] public double StorageTonnes { get; init; }
    [Field(17)] public double StorageCapacity { get; init; }
}

/// <summary>
/// Repair-all to the ship's <see cref="ServicesView.HullMax"/>/<see cref="ServicesView.ArmourMax"/>/<see cref="ServicesView.ShieldMax"/>.
/// <see cref="UseScrap"/> chooses what pays for it: <see langword="false"/> → credits
/// (<see cref="ServicesView.RepairCost"/>); <see langword="true"/> → scrap.
/// </summary>
[Message(532)]
public sealed record RepairOrder
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public bool UseScrap { get; init; }
}
