namespace So.Contracts;

/// <summary>One party member: name, leader flag, online flag, and map position (SystemId/ShipId).</summary>
[Message(1512)]
public sealed record PartyMemberInfo
{
    /// <summary>
    /// The 32-character cap matches PartyInviteInfo.From and PartyCommand.Name, so any member name
    /// fits in all three.
    /// </summary>
    [Field(1, MaxLength = 32)]
    public string Name { get; init; } = "";
    [Field(2)] public bool Leader { get; init; }
    [Field(3)] public bool Online { get; init; }
    [Field(4)] public uint SystemId { get; init; }
    [Field(5)] public uint ShipId { get; init; }
}
