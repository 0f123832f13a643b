
/*
 * Describes a server snapshot of one alliance sent to a client: its identity, fund, spending rule
 * and the recipient's role, plus member, log and invite lists with declared size limits.
 */
namespace So.Contracts;

/// <summary>Server->client full snapshot of an alliance.</summary>
[Message(1521)]
public sealed record AllianceView
{
    [Field(1)] public required Guid AllianceId { get; init; }
    [Field(2, MaxLength = 32)]
    public string Name { get; init; } = "";
    [Field(3, MaxLength = 8)]
    public string Tag { get; init; } = "";
    [Field(4)] public long Fund { get; init; }
    [Field(5)] public bool OfficersMaySpend { get; init; }
    [Field(6)] public required AllianceRoleCode MyRole { get; init; }
    /// <summary>
    /// Like the two arrays below, this defaults to empty when not set, so an alliance with no
    /// entries still yields an empty array.
    /// </summary>
    [Field(7, MaxLength = 500)]
    public AllianceMemberInfo[] Members { get; init; } = [];
    [Field(8, MaxLength = 50)]
    public AllianceLogLine[] Log { get; init; } = [];
    [Field(9, MaxLength = 8)]
    public AllianceInviteInfo[] Invites { get; init; } = [];
}
