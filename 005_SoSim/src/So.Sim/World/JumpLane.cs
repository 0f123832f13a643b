namespace So.Sim.World;

/// <summary>A traversable pair of systems.</summary>
public readonly record struct JumpLane(uint A, uint B);
