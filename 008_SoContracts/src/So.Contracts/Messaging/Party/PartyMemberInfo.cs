namespace So.Contracts;

/// <summary>One party member: name, leader flag, online flag, and map position (SystemId/ShipId).</summary>
[Message(1512)]
public sealed record PartyMemberInfo
{
    [Field(1, MaxLength = 32)]
    public string Name { get; set; } = "";
    [Field(2)] public bool Leader { get; set; }
    [Field(3)] public bool Online { get; set; }
    [Field(4)] public uint SystemId { get; set; }
    [Field(5)] public uint ShipId { get; set; }
}
