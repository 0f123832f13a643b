/*
 * Declares message 4500, a record of a flown ship's marks in which the numeric fields default to
 * -1 and the strings default to empty.
 */
namespace So.Contracts;

[Message(4500)]
public sealed record FlownShipMarks {
    [Field(1, MaxLength = 32)] public string Name { get; init; } = "";
    [Field(2)] public int Number { get; init; } = -1;
    [Field(3)] public int Kills { get; init; } = -1;
    [Field(4)] public int PlayerKills { get; init; } = -1;
    [Field(5, MaxLength = 16)] public string Void { get; init; } = "";
    [Field(6, MaxLength = 32)] public string[]? VoidGuns { get; init; }
}
