using System;

namespace So.Contracts;

/// <summary>
/// 3401: one menu line of an encounter — the line's odds for this pilot and
/// his crew.
/// </summary>
[Message(3401)]
public sealed record EncounterChoiceInfo
{
    /// <summary>The option number the pilot keys back.</summary>
    [Field(1)] public int Index { get; init; }

    /// <summary>A skill test's chance for this pilot.</summary>
    [Field(2)] public EncounterOddsCode Odds { get; init; }

    /// <summary>The skill the line rolls on; empty off a skill.</summary>
    [Field(3, MaxLength = 48)] public string Skill { get; init; } = "";

    /// <summary>The skill's rank on the pilot's card.</summary>
    [Field(4)] public int Rank { get; init; }

    /// <summary>The item the line trades on; empty off an item line.</summary>
    [Field(5, MaxLength = 48)] public string Item { get; init; } = "";

    /// <summary>The crew's part in the line; empty when there is none.</summary>
    [Field(6, MaxLength = 16)] public string CrewRole { get; init; } = "";

    /// <summary>The crew's risk on that part; empty when there is none.</summary>
    [Field(7, MaxLength = 8)] public string CrewRisk { get; init; } = "";

    /// <summary>The crew to send. Empty = solo.</summary>
    [Field(8, MaxLength = 2)] public string[] Crew { get; init; } = Array.Empty<string>();

    /// <summary>The crewed branch's chance.</summary>
    [Field(9)] public EncounterOddsCode CrewOdds { get; init; }

    /// <summary>
    /// Field numbers here run 1 to 12 with no gaps. Crew's MaxLength of 2 caps a menu line at two
    /// crew names.
    /// </summary>
    [Field(10)] public int CrewPoints { get; init; }

    [Field(11)] public bool CrewNeeded { get; init; }

    [Field(12)] public bool CrewAway { get; init; }
}
