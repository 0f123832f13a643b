/*
 * Carries one snapshot of a scenario run as message 2406: the current step out of how many, its
 * flags, the failure count and tick, progress against what is needed, emission against its
 * threshold, and up to eight objects. Each field has a fixed number, and the strings and the
 * object array carry length caps.
 */
namespace So.Contracts;

[Message(2406u)]
public sealed record EscapeView
{
    [Field(1, MaxLength = 24)]
    public string Scenario { get; init; } = "";

    [Field(2)]
    public int Step { get; init; }

    [Field(3)]
    public int Steps { get; init; }

    [Field(4, MaxLength = 24)]
    public string StepId { get; init; } = "";

    [Field(5)]
    public bool Running { get; init; }

    [Field(6)]
    public bool Card { get; init; }

    [Field(7)]
    public bool Done { get; init; }

    [Field(8)]
    public bool Skipped { get; init; }

    [Field(9)]
    public int Fails { get; init; }

    [Field(10)]
    public long FailedTick { get; init; }

    [Field(11)]
    public double Progress { get; init; }

    [Field(12)]
    public double Needed { get; init; }

    [Field(13)]
    public double Emission { get; init; }

    [Field(14)]
    public double Threshold { get; init; }

    [Field(15)]
    public double Dose { get; init; }

    [Field(16)]
    public int Term { get; init; }

    [Field(17)]
    public long ServerTick { get; init; }

    /// <summary>
    /// Holds at most eight EscapeObjectInfo entries and defaults to an empty array rather than
    /// null.
    /// </summary>
    [Field(18, MaxLength = 8)]
    public EscapeObjectInfo[] Objects { get; init; } = System.Array.Empty<EscapeObjectInfo>();

    [Field(19)]
    public double MarkerX { get; init; }

    [Field(20)]
    public double MarkerY { get; init; }

    [Field(21)]
    public double Clock { get; init; }
}
