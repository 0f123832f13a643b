
/*
 * Declares three immutable records for the viewer's alliance data: their own member row,
 * betrayal-log lines and pending invites. Each property is tagged with a field number, text fields
 * also carry a MaxLength, and strings default to an empty string so they are not null.
 */
namespace So.Contracts;

/// <summary>The viewer's member row.</summary>
[Message(1522)]
public sealed record AllianceMemberInfo
{
    [Field(1, MaxLength = 32)] public string Name { get; init; } = "";
    [Field(2)] public AllianceRoleCode Role { get; init; }
    [Field(3)] public bool Online { get; init; }
}

/// <summary>One betrayal-log line.</summary>
[Message(1523)]
public sealed record AllianceLogLine
{
    [Field(1, MaxLength = 32)] public string By { get; init; } = "";
    [Field(2)] public long Amount { get; init; }
    [Field(3, MaxLength = 32)] public string To { get; init; } = "";
    [Field(4)] public long AtUnixSeconds { get; init; }
}

/// <summary>An invite waiting for the viewer.</summary>
[Message(1524)]
public sealed record AllianceInviteInfo
{
    /// <summary>
    /// The Guid is the only identifier carried with an invite; Name, Tag and From are text.
    /// </summary>
    [Field(1)] public Guid AllianceId { get; init; }
    [Field(2, MaxLength = 32)] public string Name { get; init; } = "";
    [Field(3, MaxLength = 8)] public string Tag { get; init; } = "";
    [Field(4, MaxLength = 32)] public string From { get; init; } = "";
}
