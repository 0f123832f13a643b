namespace So.Contracts;

/// <summary>The galaxy's current affairs.</summary>
[Message(1101)]
public sealed record GalaxyNews
{
    /// <summary>
    /// Defaults to an empty array rather than null; the attribute caps it at 64 headlines.
    /// </summary>
    [Field(1, MaxLength = 64)] public GalaxyHeadline[] Items { get; init; } = [];
    [Field(2)] public bool Fresh { get; init; }
}

/// <summary>One civilization on the strategic map.</summary>
[Message(1102)]
public sealed record StrategicCivInfo
{
    [Field(1)] public int CivId { get; init; }
    /// <summary>
    /// Name and Species default to empty strings, never null, and are each capped at 64.
    /// </summary>
    [Field(2, MaxLength = 64)] public string Name { get; init; } = "";
    [Field(3, MaxLength = 64)] public string Species { get; init; } = "";
    [Field(4, MaxLength = 32)] public string Style { get; init; } = "";
    /// <summary>-1 when there is no parent.</summary>
    [Field(5)] public int ParentId { get; init; } = -1;
    [Field(6)] public uint ColourA { get; init; }
    [Field(7)] public uint ColourB { get; init; }
    [Field(8)] public int Systems { get; init; }
    [Field(9)] public bool Superpower { get; init; }
    [Field(10)] public bool Rebel { get; init; }
    /// <summary>CivIds.</summary>
    [Field(11, MaxLength = 64)] public int[] AtWarWith { get; init; } = [];
}

/// <summary>One system on the strategic map.</summary>
[Message(1103)]
public sealed record StrategicSystemInfo
{
    [Field(1)] public uint SystemId { get; init; }
    /// <summary>-1 when no one lives there.</summary>
    [Field(2)] public int CivId { get; init; } = -1;
    [Field(3)] public int Unrest { get; init; }
    [Field(4)] public bool Front { get; init; }
    [Field(5)] public bool Blockaded { get; init; }
    [Field(6)] public bool Uprising { get; init; }
    [Field(7)] public bool Protected { get; init; }
    [Field(8)] public double Security { get; init; }
}

/// <summary>The strategic map.</summary>
[Message(1104)]
public sealed record StrategicMapView
{
    [Field(1)] public long StrategicTick { get; init; }
    /// <summary>
    /// Capped at 4096 entries, the same bound as CivsGone.
    /// </summary>
    [Field(2, MaxLength = 4096)] public StrategicCivInfo[] Civs { get; init; } = [];
    /// <summary>
    /// Capped at 100000 entries, the same bound as Gone.
    /// </summary>
    [Field(3, MaxLength = 100000)] public StrategicSystemInfo[] Systems { get; init; } = [];
    /// <summary>A delta against the previous push.</summary>
    [Field(4)] public bool Delta { get; init; }
    /// <summary>
    /// Entries are uint, the same type as StrategicSystemInfo.SystemId, while CivsGone uses int
    /// like CivId.
    /// </summary>
    [Field(5, MaxLength = 100000)] public uint[] Gone { get; init; } = [];
    /// <summary>Civs to forget outright.</summary>
    [Field(6, MaxLength = 4096)] public int[] CivsGone { get; init; } = [];
}

/// <summary>Ask for the strategic map.</summary>
[Message(1105)]
public sealed record StrategicMapQuery;
