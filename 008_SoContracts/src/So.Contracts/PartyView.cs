/*
 * Describes a server snapshot of one party, with member and invite arrays declared at most four
 * and eight long.
 */
namespace So.Contracts;

/// <summary>Server->client full snapshot of a party.</summary>
[Message(1511)]
public sealed record PartyView
{
    [Field(1)] public Guid PartyId { get; init; }
    [Field(2, MaxLength = 4)]
    public PartyMemberInfo[] Members { get; init; } = [];
    [Field(3, MaxLength = 8)]
    public PartyInviteInfo[] Invites { get; init; } = [];
}
