namespace So.ClientCore.Bot;

/// <summary>A gate out of the current system. <c>HasBelts</c> marks systems with belts.</summary>
public sealed record BotJump(uint System, string Name, So.Sim.Vec2 From, bool HasBelts = true);
