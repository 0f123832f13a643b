using So.Sim;

namespace So.ClientCore.Bot;

/// One order for one ship. Ids not Refs: an order outlives the frame it was given in, and
/// a target that has jumped or died must not be a live object reference.
public readonly record struct BotOrder(BotOrderKind Kind, uint Id = 0, Vec2 At = default,
    double Stop = 0, uint Defend = 0)
{
    /// <summary>
    /// Kind None with every other field at its default.
    /// </summary>
    public static readonly BotOrder None = new(BotOrderKind.None);
}
