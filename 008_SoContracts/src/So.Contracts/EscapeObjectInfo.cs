namespace So.Contracts;

/// <summary>One thing in, or anywhere near, a scenario space. A ship reads
/// like it does in Orbit; a beacon or a hazard arrives as itself, with its
/// own gauge, so the client draws it from the same facts rather than a
/// second read of what it is.</summary>
[Message(2407u)]
public sealed record EscapeObjectInfo
{
    /// <summary>
    /// Field numbers run 1 to 16 with no repeats. A new property takes an unused number rather than
    /// reusing one.
    /// </summary>
    [Field(1)]
    public uint Id { get; init; }

    /// <summary>
    /// Strings start empty rather than null, so an object built with only some fields set carries
    /// no null text.
    /// </summary>
    [Field(2, MaxLength = 24)]
    public string Name { get; init; } = "";

    [Field(3, MaxLength = 48)]
    public string Label { get; init; } = "";

    [Field(4)]
    public EscapeThingCode Kind { get; init; }

    [Field(5)]
    public double X { get; init; }

    [Field(6)]
    public double Y { get; init; }

    [Field(7)]
    public double VX { get; init; }

    [Field(8)]
    public double VY { get; init; }

    [Field(9)]
    public int Heading { get; init; }

    [Field(10)]
    public double Reach { get; init; }

    [Field(11)]
    public double Arc { get; init; }

    [Field(12)]
    public double Facing { get; init; }

    [Field(13)]
    public double Sweep { get; init; }

    [Field(14)]
    public bool Hostile { get; init; }

    [Field(15, MaxLength = 32)]
    public string Hull { get; init; } = "";

    [Field(16, MaxLength = 16)]
    public string Faction { get; init; } = "";
}
