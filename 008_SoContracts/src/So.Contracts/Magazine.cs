
namespace So.Contracts;

// Magazine state: shots loaded, full magazine capacity, and reserve rounds.

// Per-weapon magazine snapshot. Item is the weapon's item id; ReloadTicks is
// the reload delay in ticks.
[Message(6620)]
public sealed record MagazineInfo
{
    [Field(1)] public int Shots { get; init; }
    [Field(2)] public int Full { get; init; }
    [Field(3)] public int Reserve { get; init; }
    [Field(4)] public int ReloadTicks { get; init; }
    /// <summary>
    /// Item defaults to an empty string, so readers never see null when it is unset. It is capped
    /// at 48 characters.
    /// </summary>
    [Field(5, MaxLength = 48)] public string Item { get; init; } = "";
    [Field(6)] public bool Grown { get; init; }
}

// Per-ship magazine summary.
[Message(6621)]
public sealed record MagazineStatus
{
    [Field(1)] public uint Ship { get; init; }
    /// <summary>
    /// Up to 64 weapons per ship. Weapons defaults to an empty array, never null.
    /// </summary>
    [Field(2, MaxLength = 64)]
    public MagazineInfo[] Weapons { get; init; } = [];
}
