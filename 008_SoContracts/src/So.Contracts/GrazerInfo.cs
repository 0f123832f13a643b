namespace So.Contracts;

/// <summary>A server → client *presentation* update (UI-063): one grazer's
/// position, velocity, mood and fullness. Purely presentational —
/// the authoritative state stays derived from the planet seed on the server.
/// `Id` is the per-herd index (0..HerdSize-1).</summary>
[Message(950)]
public sealed record GrazerInfo
{
    /// <summary>
    /// Id is unique only within one herd, and no field here names the herd, so Id alone cannot tell
    /// two herds' grazers apart.
    /// </summary>
    [Field(1)] public uint Id { get; init; }
    [Field(2)] public double X { get; init; }
    [Field(3)] public double Y { get; init; }
    [Field(4)] public double VX { get; init; }
    [Field(5)] public double VY { get; init; }
    [Field(6)] public double Size { get; init; }
    [Field(7)] public Contracts.GrazerMood Mood { get; init; }
    [Field(8)] public double Fullness { get; init; }
    [Field(9)] public long PulseTick { get; init; }
    [Field(10)] public uint Seed { get; init; }
}
