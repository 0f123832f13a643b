using System;

namespace So.Contracts;

/// <summary>
/// One verb the crew chief sends the daemon.
/// </summary>
[Message(0x1770)]
public sealed record HeistCommand
{
    /// <summary>Identifies this command.</summary>
    [Field(1)]
    public Guid CommandId { get; init; }

    /// <summary>What the daemon should do.</summary>
    [Field(2)]
    public HeistCommandCode Kind { get; init; }

    /// <summary>
    /// The heist to take. Empty on a verb with nothing to name.
    /// </summary>
    [Field(3, MaxLength = 32)]
    public string Heist { get; init; } = "";

    /// <summary>
    /// Starts empty rather than null when a command leaves it unset, the same as Heist.
    /// </summary>
    [Field(4, MaxLength = 16)]
    public string Role { get; init; } = "";
}

/// <summary>
/// One member of the crew, as the board names them.
/// </summary>
[Message(0x1772)]
public sealed record HeistCrewInfo
{
    [Field(1, MaxLength = 32)]
    public string Name { get; init; } = "";

    [Field(2, MaxLength = 4)]
    public string[] Roles { get; init; } = [];

    [Field(3)]
    public bool Leader { get; init; }

    [Field(4)]
    public bool Here { get; init; }

    [Field(5)]
    public bool You { get; init; }
}

/// <summary>
/// One slice of the cargo the plan is waiting on.
/// </summary>
[Message(0x1773)]
public sealed record HeistTaskInfo
{
    [Field(1, MaxLength = 32)]
    public string Key { get; init; } = "";

    /// <summary>
    /// Sent as its own field next to Held and Needed, so nothing in this record derives it from
    /// them.
    /// </summary>
    [Field(2)]
    public bool Done { get; init; }

    /// <summary>How much of it is held so far.</summary>
    [Field(3)]
    public double Held { get; init; }

    /// <summary>The whole amount, in the same units.</summary>
    [Field(4)]
    public double Needed { get; init; }

    /// <summary>
    /// The system and body the work happens at, as ids rather than names.
    /// </summary>
    [Field(5)]
    public uint System { get; init; }

    /// <summary>
    /// Paired with System above, and likewise an id rather than a name.
    /// </summary>
    [Field(6)]
    public uint Body { get; init; }

    /// <summary>
    /// Who is doing the work, empty otherwise.
    /// </summary>
    [Field(7, MaxLength = 32)]
    public string Who { get; init; } = "";

    [Field(8)]
    public bool Now { get; init; }

    [Field(9)]
    public bool Placed { get; init; }
}

/// <summary>One stop on the run.</summary>
[Message(0x1774)]
public sealed record HeistStopInfo
{
    [Field(1)]
    public uint System { get; init; }

    /// <summary>When the slice opens, as unix seconds.</summary>
    [Field(2)]
    public long StartsUnixSeconds { get; init; }

    /// <summary>
    /// Same unix-seconds scale as StartsUnixSeconds; the two together bound one slice of the run.
    /// </summary>
    [Field(3)]
    public long EndsUnixSeconds { get; init; }

    [Field(4)]
    public bool Finale { get; init; }
}

/// <summary>
/// Everything the board for one heist needs to draw itself.
/// </summary>
[Message(0x1771)]
public sealed record HeistBoardView
{
    [Field(1, MaxLength = 32)]
    public string Heist { get; init; } = "";

    /// <summary>
    /// A view built without setting Phase reads as None, not as whatever the enum's zero value
    /// happens to be.
    /// </summary>
    [Field(2)]
    public HeistPhaseCode Phase { get; init; } = HeistPhaseCode.None;

    [Field(3, MaxLength = 4)]
    public HeistCrewInfo[] Crew { get; init; } = [];

    [Field(4, MaxLength = 16)]
    public HeistTaskInfo[] Tasks { get; init; } = [];

    /// <summary>
    /// Each entry is one stop, carrying its own Finale flag.
    /// </summary>
    [Field(5, MaxLength = 8)]
    public HeistStopInfo[] Schedule { get; init; } = [];

    /// <summary>Offer ids a client may name back in a <see cref="HeistCommand"/>.</summary>
    [Field(6, MaxLength = 16)]
    public string[] Offers { get; init; } = [];

    [Field(7, MaxLength = 12)]
    public string[] Vars { get; init; } = [];

    [Field(8)]
    public long Paid { get; init; }

    [Field(9)]
    public long Pool { get; init; }

    [Field(10)]
    public double WantedMinutes { get; init; }

    [Field(11)]
    public bool Leader { get; init; }
}
