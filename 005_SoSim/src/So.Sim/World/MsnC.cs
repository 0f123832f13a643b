namespace So.Sim.World;

/// <summary>A ship's echo: where it was seen, which way it headed, and the id it is shown under.</summary>
public readonly record struct EchoGhost(uint Ship, Vec2 Position, int Heading, uint DisplayId);
