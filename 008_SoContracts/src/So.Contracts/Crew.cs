
namespace So.Contracts;

// A crew member as the client sees it in the roster.
[Message(6502u)]
public sealed record CrewMemberInfo
{
    [Field(1, MaxLength = 48)] public string Key { get; init; } = "";
    [Field(2, MaxLength = 48)] public string Name { get; init; } = "";
    [Field(3, MaxLength = 48)] public string Portrait { get; init; } = "";
    [Field(4, MaxLength = 16)] public string Role { get; init; } = "";
    [Field(5, MaxLength = 16)] public string Second { get; init; } = "";
    [Field(6, MaxLength = 16)] public string People { get; init; } = "";
    [Field(7)] public int Level { get; init; }
    /// <summary>
    /// Xp is read against XpNext. For example, 150 of 600 is a quarter of the way to the next
    /// level.
    /// </summary>
    [Field(8)] public double Xp { get; init; }
    [Field(9)] public double XpNext { get; init; }
    [Field(10, MaxLength = 12)] public string Status { get; init; } = "";
    /// <summary>
    /// Timestamps in this record are Unix seconds stored as long.
    /// </summary>
    [Field(11)] public long WoundedUntilUnixSeconds { get; init; }
    [Field(12)] public long UntilUnixSeconds { get; init; }
    [Field(13)] public uint System { get; init; }
    [Field(14)] public uint Body { get; init; }
    [Field(15)] public int Crises { get; init; }
    [Field(16)] public int Boardings { get; init; }
    [Field(17)] public long JoinedUnixSeconds { get; init; }
    // Proficiencies the member carries.
    [Field(18, MaxLength = 12)] public string[] Service { get; init; } = [];
    // The member's clone sample: when, at what level, which kind.
    [Field(19)] public long CloneUnixSeconds { get; init; }
    [Field(20)] public int CloneLevel { get; init; }
    [Field(21, MaxLength = 12)] public string CloneKind { get; init; } = "";

    // The member's quirk, and whether the member may be cloned.
    [Field(22, MaxLength = 8)] public string Quirk { get; init; } = "";
    [Field(23)] public bool CanClone { get; init; }
    [Field(24, MaxLength = 32)] public string Implant { get; init; } = "";
    // The second clone sample.
    [Field(25)] public long Clone2UnixSeconds { get; init; }
    /// <summary>
    /// The second clone sample records a system but no level or kind, unlike the first.
    /// </summary>
    [Field(26)] public uint Clone2System { get; init; }
    [Field(27, MaxLength = 8)] public string Morph { get; init; } = "";
    [Field(28)] public bool Bound { get; init; }
}

// A candidate offer, trimmed to what the picker shows. Fee is the recruit cost.
[Message(6503u)]
public sealed record CrewCandidateInfo
{
    /// <summary>
    /// This record repeats a member's leading fields but renumbers them. People is field 5 here and
    /// field 6 on CrewMemberInfo.
    /// </summary>
    [Field(1, MaxLength = 48)] public string Key { get; init; } = "";
    [Field(2, MaxLength = 48)] public string Name { get; init; } = "";
    [Field(3, MaxLength = 48)] public string Portrait { get; init; } = "";
    [Field(4, MaxLength = 16)] public string Role { get; init; } = "";
    [Field(5, MaxLength = 16)] public string People { get; init; } = "";
    [Field(6)] public int Level { get; init; }
    /// <summary>
    /// Fee is a long, so recruit costs are whole numbers.
    /// </summary>
    [Field(7)] public long Fee { get; init; }
    // Behavioural quirk and how this candidate turned up.
    [Field(8, MaxLength = 8)] public string Quirk { get; init; } = "";
    /// <summary>
    /// Source is capped at 12, the same cap as a member's Status.
    /// </summary>
    [Field(9, MaxLength = 12)] public string Source { get; init; } = "";
    /// <summary>
    /// ExpiresUnixSeconds uses the same Unix-seconds convention as the member timestamps.
    /// </summary>
    [Field(10)] public long ExpiresUnixSeconds { get; init; }
}
