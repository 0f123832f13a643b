
namespace So.Contracts;

/// <summary>A return-to-home action from the fit screen.</summary>
[Message(1540)]
public sealed record ReturnHomeQuery
{
    /// <summary>
    /// An empty record raises a false unknown_message_id, so CommandId also keeps this record
    /// non-empty.
    /// </summary>
    [Field(1)] public Guid CommandId { get; init; }
}
