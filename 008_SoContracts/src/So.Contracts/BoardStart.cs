
namespace So.Contracts;

/// <summary>
/// Client → Server: launch a boarding action at the target.
/// </summary>
[Message(833)]
public sealed record BoardStart
{
    [Field(1)] public Guid CommandId { get; init; }

    /// <summary>
    /// The same id as BoardQuery.TargetShipId and BoardingCard.TargetShipId for this target.
    /// </summary>
    [Field(2)] public uint TargetShipId { get; init; }

    [Field(3)] public BoardActionCode Action { get; init; }

    /// <summary>The captor fleet exchanged for the target — used for an Abandon, ignored
    /// otherwise. One of BoardingCard.AbandonChoices.</summary>
    [Field(4)] public uint AbandonFleetId { get; init; }
}
