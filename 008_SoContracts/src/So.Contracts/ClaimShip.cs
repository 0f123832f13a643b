
namespace So.Contracts;

/// <summary>
/// Client → Server: claim a ship.
/// </summary>
[Message(1562)]
public sealed record ClaimShip
{
    [Field(1)] public Guid CommandId { get; init; }

    /// <summary>
    /// ShipId is the ship being claimed, and is paired with the usual Guid CommandId.
    /// </summary>
    [Field(2)] public uint ShipId { get; init; }
}
