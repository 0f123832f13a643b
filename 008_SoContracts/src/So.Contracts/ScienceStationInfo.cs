namespace So.Contracts;

/// <summary>
/// The science station at a planet dialog (6606).
/// </summary>
[Message(6606)]
public sealed record ScienceStationInfo
{
    /// <summary>
    /// SetsRequiredMembers lets new ScienceStationInfo() compile without setting every required
    /// property. Any property left unset keeps its default: 0, false, or the empty string or array
    /// given below.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers] public ScienceStationInfo() { }

    [Field(1)]
    public required uint SystemId { get; init; }

    [Field(2)]
    public required uint BodyId { get; init; }

    [Field(3)]
    public required bool Owner { get; init; }

    [Field(4)]
    public required int Stage { get; init; }

    [Field(5)]
    public required int Building { get; init; }

    /// <summary>
    /// Absolute unix time the build resolves.
    /// </summary>
    [Field(6)]
    public required long ReadyAtUnixSeconds { get; init; }

    [Field(7)]
    public required int Benches { get; init; }

    [Field(8)]
    public required int BenchesInUse { get; init; }

    [Field(9)]
    public required bool MedicalBay { get; init; }

    [Field(10)]
    public required bool CloneBank { get; init; }

    [Field(11)]
    public required long CloneFee { get; init; }

    /// <summary>What the station buys, by code.</summary>
    [Field(12, MaxLength = 16)]
    public required string[] Buys { get; init; } = [];

    /// <summary>What it has to sell, by item code.</summary>
    [Field(13, MaxLength = 64)]
    public required string[] Stock { get; init; } = [];

    /// <summary>The next stage's bar.</summary>
    [Field(14)]
    public required int NextStage { get; init; }

    [Field(15)]
    public required long NextCredits { get; init; }

    [Field(16)]
    public required double NextDays { get; init; }

    [Field(17, MaxLength = 16)]
    public required string Refusal { get; init; } = "";
}
