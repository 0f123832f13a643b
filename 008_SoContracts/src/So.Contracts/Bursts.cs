
namespace So.Contracts;

// Per-burst data: world position, ring radius, flak flag and style.
[Message(6624)]
public sealed record BurstInfo
{
    [Field(1)] public float X { get; init; }
    [Field(2)] public float Y { get; init; }
    [Field(3)] public float Radius { get; init; }
    [Field(4)] public bool Flak { get; init; }
    [Field(5)] public BurstStyleCode Style { get; init; }
}

// The burst wave the server resolved this tick.
[Message(6625)]
public sealed record Bursts
{
    [Field(1)] public long Tick { get; init; }
    /// <summary>
    /// A wave carries at most 64 bursts. Items defaults to an empty array, so a wave with no bursts
    /// still has a list.
    /// </summary>
    [Field(2, MaxLength = 64)]
    public BurstInfo[] Items { get; init; } = [];
}
