/*
 * Declares a ship list record, NpcShips (Message 400), which holds NpcShipEntry records that carry
 * their own Message number, 401. Only ShipId and Role are required. Every other property falls
 * back to an empty string, zero or false.
 */
namespace So.Contracts;

[Message(400)]
public sealed record NpcShips
{
    /// <summary>
    /// Starts as an empty array, so a new NpcShips has no entries and never a null list.
    /// </summary>
    [Field(1, MaxLength = 256)] public NpcShipEntry[] Ships { get; init; } = [];
}

[Message(401)]
public sealed record NpcShipEntry
{
    [Field(1)] public required uint ShipId { get; init; }
    [Field(2, MaxLength = 32)] public string Name { get; init; } = "";
    [Field(3, MaxLength = 16)] public string Faction { get; init; } = "";
    /// <summary>
    /// Role is typed as NpcRoleCode, not a plain number like the other counters.
    /// </summary>
    [Field(4)] public required NpcRoleCode Role { get; init; }
    [Field(5, MaxLength = 32)] public string Hull { get; init; } = "";
    [Field(6, MaxLength = 64)] public string Speaks { get; init; } = "";
    [Field(7)] public uint Language { get; init; }
    [Field(8)] public int Number { get; init; }
    [Field(9)] public int Kills { get; init; }
    [Field(10)] public int PlayerKills { get; init; }
    [Field(11)] public int Grade { get; init; }
    [Field(12, MaxLength = 32)] public string Clue { get; init; } = "";
    [Field(13, MaxLength = 16)] public string Book { get; init; } = "";
    [Field(14)] public uint ColourA { get; init; }
    [Field(15)] public uint ColourB { get; init; }
    [Field(16)] public bool Rebel { get; init; }
    [Field(17)] public bool Abandoned { get; init; }
    [Field(18)] public int AbandonedSeconds { get; init; }
}
