
/*
 * Defines the immutable admin message records, each tagged with a numeric message identifier and
 * numbered fields, with MaxLength caps on strings and arrays. Status, elevation, audit listing,
 * sanction notices and text results are separate records. AdminAuditView nests an array of
 * AdminAuditEntry records, which also carry their own message number. String and array properties
 * default to empty values instead of null.
 */
namespace So.Contracts;

[Message(760)]
public sealed record AdminStatus
{
    [Field(1)] public AdminRole Role { get; init; }
    [Field(2)] public bool Elevated { get; init; }
    [Field(3)] public long ElevatedUntilMs { get; init; }
    [Field(4)] public uint Allowed { get; init; }
    [Field(5)] public bool TwoFactorEnrolled { get; init; }
    [Field(6)] public bool Invisible { get; init; }
    [Field(7)] public bool Invulnerable { get; init; }
    /// <summary>
    /// More holds at most 64 unsigned values and starts as an empty array, so readers never see
    /// null here.
    /// </summary>
    [Field(8, MaxLength = 64)] public uint[] More { get; init; } = [];
    [Field(9, MaxLength = 64)] public string TestHull { get; init; } = "";
}

[Message(761)]
public sealed record AdminElevate
{
    [Field(1)] public Guid CommandId { get; init; }
    /// <summary>
    /// Code is capped at 10 characters.
    /// </summary>
    [Field(2, MaxLength = 10)] public string Code { get; init; } = "";
}

[Message(766)]
public sealed record AdminAuditView
{
    [Field(1)] public Guid CommandId { get; init; }
    /// <summary>
    /// The audit view carries at most 100 entries in one message.
    /// </summary>
    [Field(2, MaxLength = 100)] public AdminAuditEntry[] Entries { get; init; } = [];
}

[Message(767)]
public sealed record AdminAuditEntry
{
    [Field(1)] public long AtMs { get; init; }
    [Field(2, MaxLength = 64)] public string Actor { get; init; } = "";
    [Field(3)] public AdminRole Role { get; init; }
    [Field(4)] public AdminAction Action { get; init; }
    [Field(5, MaxLength = 64)] public string Target { get; init; } = "";
    [Field(6, MaxLength = 200)] public string Reason { get; init; } = "";
    [Field(7, MaxLength = 64)] public string Source { get; init; } = "";
    [Field(8, MaxLength = 32)] public string Outcome { get; init; } = "";
    [Field(9, MaxLength = 200)] public string Detail { get; init; } = "";
}

[Message(768)]
public sealed record AdminNotice
{
    [Field(1)] public SanctionKind Kind { get; init; }
    [Field(2, MaxLength = 200)] public string Reason { get; init; } = "";
    /// <summary>Ban and Mute end; Kick and Warn are approximately now.</summary>
    [Field(3)] public long UntilMs { get; init; }
}

/// <summary>The single envelope every console command gets back.</summary>
[Message(769)]
public sealed record AdminTextResult
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public bool Ok { get; init; }
    /// <summary>
    /// Text allows up to 8000 characters, far more than any other string limit in these records.
    /// </summary>
    [Field(3, MaxLength = 8000)] public string Text { get; init; } = "";
}
