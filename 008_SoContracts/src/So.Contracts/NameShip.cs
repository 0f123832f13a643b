/*
 * Declares message 4501, a command that names a fleet, with the name capped at 64.
 */
namespace So.Contracts;

[Message(4501)]
public sealed record NameShip {
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public uint FleetId { get; init; }
    [Field(3, MaxLength = 64)] public string Name { get; init; } = "";
}
