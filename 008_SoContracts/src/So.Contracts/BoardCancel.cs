
namespace So.Contracts;

/// <summary>
/// Client → Server: withdraw the player's pending boarding action.
/// </summary>
[Message(834)]
public sealed record BoardCancel
{
    /// <summary>
    /// The cancel names no target because it applies to the sender's single pending action.
    /// </summary>
    [Field(1)] public Guid CommandId { get; init; }
}
