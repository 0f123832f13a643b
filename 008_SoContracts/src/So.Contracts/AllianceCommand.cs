
/*
 * Describes one client request to change an alliance. Kind chooses the action, and the other
 * fields are its inputs.
 */
namespace So.Contracts;

/// <summary>Client->Server request to mutate the sender's alliance.</summary>
[Message(1520)]
public sealed record AllianceCommand
{
    /// <summary>
    /// CommandId, Kind and AllianceId are marked required, so every object initializer must set
    /// them, while Name, Tag, Amount and Flag may be left at their defaults.
    /// </summary>
    [Field(1)] public required Guid CommandId { get; init; }
    [Field(2)] public required AllianceCommandCode Kind { get; init; }
    [Field(3, MaxLength = 32)]
    public string Name { get; init; } = "";
    [Field(4, MaxLength = 8)]
    public string Tag { get; init; } = "";
    [Field(5)] public long Amount { get; init; }
    [Field(6)] public required Guid AllianceId { get; init; }
    [Field(7)] public bool Flag { get; init; }
}
