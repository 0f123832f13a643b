namespace So.Contracts;

/// <summary>A pending party invite: which party and who sent it.</summary>
[Message(1513)]
public sealed record PartyInviteInfo
{
    [Field(1)] public Guid PartyId { get; init; }

    /// <summary>
    /// From is capped at 32 characters, the same cap as the party member Name.
    /// </summary>
    [Field(2, MaxLength = 32)]
    public string From { get; init; } = "";
}
