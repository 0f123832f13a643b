using So.Sim;

namespace So.ClientCore.Bot;

/// A place the bot can point at: a port to dock at, or a point it can only fly to.
public sealed record BotPlace(uint Id, string Name, Vec2 At, double Radius);
