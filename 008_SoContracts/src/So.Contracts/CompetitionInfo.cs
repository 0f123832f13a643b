using System;

namespace So.Contracts;

/// <summary>
/// One competition in the list of competitions.
/// </summary>
[Message(6302)]
public sealed record CompetitionInfo
{
    /// <summary>Stable id.</summary>
    [Field(1, MaxLength = 48)] public string Id { get; init; } = "";

    /// <summary>Which kind of competition this is.</summary>
    [Field(2)] public CompetitionKindCode Kind { get; init; }

    /// <summary>Display name.</summary>
    [Field(3, MaxLength = 96)] public string Name { get; init; } = "";

    /// <summary>Where the run is to be flown from.</summary>
    [Field(4)] public uint StartSystem { get; init; }
    /// <summary>
    /// StartBody and StartName belong with StartSystem above as the place the run is flown from.
    /// StartName is the text to show for that place.
    /// </summary>
    [Field(5)] public uint StartBody { get; init; }
    [Field(6, MaxLength = 64)] public string StartName { get; init; } = "";

    /// <summary>Number of checkpoints in the run.</summary>
    [Field(7)] public int Checkpoints { get; init; }

    /// <summary>Whether the competition accepts entries right now.</summary>
    [Field(8)] public bool Open { get; init; }

    /// <summary>Unix seconds the competition opens.</summary>
    [Field(9)] public long OpensUnixSeconds { get; init; }

    /// <summary>0 for a competition that never ends (championship).</summary>
    [Field(10)] public long ClosesUnixSeconds { get; init; }

    /// <summary>Whether this client can enter now from where it is.</summary>
    [Field(11)] public bool EnterHere { get; init; }

    /// <summary>This pilot's claimed best in milliseconds, 0 if none yet.</summary>
    [Field(12)] public long YourBest { get; init; }

    /// <summary>The board's first place in milliseconds, 0 if nobody has one yet.</summary>
    [Field(13)] public long Best { get; init; }

    /// <summary>First place's name, empty if none yet.</summary>
    [Field(14, MaxLength = 64)] public string BestPilot { get; init; } = "";

    /// <summary>Number of pilots fallen so far.</summary>
    [Field(15)] public int Fallen { get; init; }

    /// <summary>This pilot's loaner, empty if none.</summary>
    [Field(16, MaxLength = 48)] public string Loaner { get; init; } = "";

    /// <summary>This competition's ban pool, empty when it has none.</summary>
    [Field(17, MaxLength = 4)] public string[] Pool { get; init; } = Array.Empty<string>();

    /// <summary>The bans for this pilot's next event here, joined for display, empty when none.</summary>
    [Field(18, MaxLength = 96)] public string BanCourse { get; init; } = "";
    [Field(19)] public int YourBan { get; init; }

    /// <summary>This pilot's claimed team-run total in milliseconds, 0 if none.</summary>
    [Field(20)] public long TeamTime { get; init; }

    /// <summary>Whether this pilot holds an entry right now.</summary>
    [Field(21)] public bool Entered { get; init; }
}
