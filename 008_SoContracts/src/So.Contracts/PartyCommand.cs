
/*
 * Describes one client request to change a party, with Kind choosing the action.
 */
namespace So.Contracts;

/// <summary>Client->Server request to mutate the sender's party.</summary>
[Message(1510)]
public sealed record PartyCommand
{
    /// <summary>
    /// Unlike AllianceCommand, no field here is required, so omitted fields keep their defaults.
    /// </summary>
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public PartyCommandCode Kind { get; init; }

    [Field(3, MaxLength = 32)]
    public string Name { get; init; } = "";

    [Field(4)] public Guid PartyId { get; init; }
}
