/*
 * Defines init-only records for encounter data: a view of one encounter instance, a choice command
 * sent against it, a log entry, and the line items that both the view and the log carry.
 * Attributes give each record a message number and each property a field number, with length caps
 * on strings and arrays. The command names an instance and a step using the same types and caps as
 * the view. The log entry repeats the view's scenario, outcome, result, lines and vars under the
 * same caps.
 */
namespace So.Contracts;

[Message(3402u)]
public sealed record EncounterLineInfo
{
    [Field(1)]
    public EncounterLineCode Kind { get; init; }

    [Field(2, MaxLength = 48)]
    public string Item { get; init; } = "";

    [Field(3)]
    public double Amount { get; init; }
}

[Message(3400u)]
public sealed record EncounterView
{
    [Field(1)]
    public long Instance { get; init; }

    [Field(2, MaxLength = 64)]
    public string Scenario { get; init; } = "";

    [Field(3, MaxLength = 32)]
    public string Step { get; init; } = "";

    [Field(4)]
    public EncounterPhaseCode Phase { get; init; }

    [Field(5)]
    public EncounterHookCode Hook { get; init; }

    [Field(6, MaxLength = 16)]
    public string[] Vars { get; init; } = [];

    [Field(7, MaxLength = 4)]
    public EncounterChoiceInfo[] Choices { get; init; } = [];

    [Field(8, MaxLength = 96)]
    public string Outcome { get; init; } = "";

    [Field(9)]
    public EncounterResultCode Result { get; init; }

    [Field(10, MaxLength = 12)]
    public EncounterLineInfo[] Lines { get; init; } = [];

    [Field(11)]
    public long ExpiresUnixSeconds { get; init; }

    [Field(12)]
    public bool Closed { get; init; }

    /// <summary>
    /// Starts at -1 rather than int's default of 0 when it is left unset.
    /// </summary>
    [Field(13)]
    public int AwaitChoice { get; init; } = -1;

    [Field(14)]
    public double Held { get; init; }

    [Field(15)]
    public double Needed { get; init; }

    [Field(16)]
    public EncounterObjectCode ObjectKind { get; init; }

    [Field(17)]
    public uint ObjectShip { get; init; }

    [Field(18)]
    public double ObjectX { get; init; }

    [Field(19)]
    public double ObjectY { get; init; }

    [Field(20)]
    public bool ObjectGone { get; init; }

    [Field(21)]
    public bool Watching { get; init; }

    [Field(22, MaxLength = 32)]
    public string Chooser { get; init; } = "";

    [Field(23)]
    public bool Public { get; init; }

    [Field(24)]
    public AlienText Alien { get; init; } = AlienText.Unknown;
}

[Message(3403u)]
public sealed record EncounterChoose
{
    [Field(1)]
    public Guid CommandId { get; init; }

    [Field(2)]
    public long Instance { get; init; }

    [Field(3, MaxLength = 32)]
    public string Step { get; init; } = "";

    [Field(4)]
    public int Choice { get; init; }

    /// <summary>
    /// Allows at most two crew names to be sent with a choice.
    /// </summary>
    [Field(5, MaxLength = 2)]
    public string[] Crew { get; init; } = [];
}

[Message(3405u)]
public sealed record EncounterLogInfo
{
    [Field(1)]
    public long AtUnixSeconds { get; init; }

    [Field(2, MaxLength = 64)]
    public string Scenario { get; init; } = "";

    [Field(3, MaxLength = 96)]
    public string Outcome { get; init; } = "";

    [Field(4)]
    public EncounterResultCode Result { get; init; }

    [Field(5, MaxLength = 12)]
    public EncounterLineInfo[] Lines { get; init; } = [];

    [Field(6, MaxLength = 16)]
    public string[] Vars { get; init; } = [];
}
