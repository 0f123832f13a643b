
namespace So.Contracts;

/// <summary>
/// Client → Server: request the boarding menu for a target ship. Issues no action — lets
/// the player read the odds and options before committing.
/// </summary>
[Message(831)]
public sealed record BoardQuery
{
    /// <summary>Client idempotency key.</summary>
    [Field(1)] public Guid CommandId { get; init; }

    /// <summary>The boarding target.</summary>
    [Field(2)] public uint TargetShipId { get; init; }
}
