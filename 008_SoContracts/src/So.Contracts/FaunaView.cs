namespace So.Contracts;

/// <summary>
/// What the instrument sees of one mote - a bird or a fish. Chaff is
/// excluded server-side: #24 chose nobody simulates it and the client paints
/// it as ambient life. Painted as a dot at its local position.
/// </summary>
[Message(5902)]
public sealed record FaunaInfo
{
    [Field(1)] public uint Id { get; init; }
    /// <summary>A stable name - "spark", "chime", "tetra", "barb". Never "chaff".</summary>
    [Field(2, MaxLength = 32)] public string Species { get; init; } = "";
    [Field(3)] public FaunaKindCode Kind { get; init; }
    /// <summary>System-local, like every other position the sensor reports.</summary>
    [Field(4)] public double X { get; init; }
    [Field(5)] public double Y { get; init; }
    [Field(6)] public double VX { get; init; }
    [Field(7)] public double VY { get; init; }
    [Field(8)] public double Facing { get; init; }
    /// <summary>Display and weight scale relative to the base size.</summary>
    [Field(9)] public double Size { get; init; }
    /// <summary>
    /// State pairs with Since. Since is Unix milliseconds, a different clock from the view's
    /// ServerTick.
    /// </summary>
    [Field(10)] public FaunaStateCode State { get; init; }
    /// <summary>Unix ms the state began - the HUD shows how long a fish has been hooked.</summary>
    [Field(11)] public long Since { get; init; }
    [Field(12)] public double Health { get; init; }
    /// <summary>1 for a lone fish, 8..24 for a school.</summary>
    [Field(13)] public int Members { get; init; }
    [Field(14)] public double Reach { get; init; }
    [Field(15)] public uint Seed { get; init; }

    [Field(16)] public uint Prey { get; init; }

    [Field(17)] public bool Lamp { get; init; }

    [Field(18)] public bool Mimic { get; init; }
    /// <summary>
    /// MimicName sits beside Mimic and defaults to an empty string, capped at 48.
    /// </summary>
    [Field(19, MaxLength = 48)] public string MimicName { get; init; } = "";
}

/// <summary>
/// One system's local fauna, pushed while the instrument lists birds or
/// fish. Each push is a complete current picture.
/// </summary>
[Message(5900)]
public sealed record FaunaView
{
    [Field(1)] public uint SystemId { get; init; }
    [Field(2)] public long ServerTick { get; init; }
    /// <summary>
    /// A push carries at most 32 motes. Each push is a complete picture, so a mote absent from one
    /// push is no longer in the current view.
    /// </summary>
    [Field(3, MaxLength = 32)]
    public FaunaInfo[] Fauna { get; init; } = System.Array.Empty<FaunaInfo>();

    [Field(4)] public int Pack { get; init; }
}
