namespace So.Contracts;


/// <summary>
/// A THROAT reading as the palette shows it: one row, with the exit, the closing time,
/// the mass limits and the mouth details.
///
/// ClosesTick is when the throat closes (0 = permanent). SecondsLeft is the countdown the
/// server took the numbers from; the client turns it into wall time on its own clock.
/// </summary>
[Message(6656)]
public sealed record ThroatReadingInfo
{
    [Field(order: 1)]
    public Guid ReadingId { get; init; }

    [Field(order: 2)]
    public uint ExitSystem { get; init; }

    [Field(order: 3)]
    public double ExitX { get; init; }

    [Field(order: 4)]
    public double ExitY { get; init; }

    [Field(order: 5)]
    public long ClosesTick { get; init; }

    /// <summary>
    /// The client adds this to its own clock. For example, 90 seconds left, received at time T,
    /// means it closes at T + 90 s.
    /// </summary>
    [Field(order: 6)]
    public long SecondsLeft { get; init; }

    // True when the probe asked for an exact jump.
    [Field(order: 7)]
    public bool Exact { get; init; }

    // The mass limit of the reading.
    [Field(order: 8)]
    public double MassLimit { get; init; }

    // The exit system's hazard tags. Empty for an exit with none.
    [Field(order: 9, MaxLength = 8)]
    public string[] Hazards { get; init; } = [];

    // True on a pilot's second and later visit to the system.
    [Field(order: 10)]
    public bool Second { get; init; }

    // Where the wormhole leads back to; empty when unknown.
    [Field(order: 11, MaxLength = 32)]
    public string From { get; init; } = "";

    // Where the jump takes you: the resident system id, the mass the jump allows
    // (Low/High), the area (X/Y/radius), the danger and the kind. 0 where there is none.
    [Field(order: 12)]
    public uint MouthSystem { get; init; }

    /// <summary>
    /// Low and High are whole numbers, unlike the fractional MassLimit. Both are 0 when the jump
    /// has none.
    /// </summary>
    [Field(order: 13)]
    public long Low { get; init; }

    [Field(order: 14)]
    public long High { get; init; }

    [Field(order: 15)]
    public double AreaX { get; init; }

    [Field(order: 16)]
    public double AreaY { get; init; }

    [Field(order: 17)]
    public double AreaRadius { get; init; }

    [Field(order: 18)]
    public int Danger { get; init; }

    [Field(order: 19)]
    public int Kind { get; init; }

    // True when the reading comes from the pilot's own scan.
    [Field(order: 20)]
    public bool FromScan { get; init; }

    // The lane the reading is of: from the mouth's system to the exit system.
    public uint LaneA => MouthSystem;
    /// <summary>
    /// LaneA, LaneB and EndTier have no Field; they are computed from MouthSystem, ExitSystem and
    /// Danger. LaneA is 0 when MouthSystem is 0.
    /// </summary>
    public uint LaneB => ExitSystem;

    // The danger at the stable end.
    public int EndTier => Danger;
}
