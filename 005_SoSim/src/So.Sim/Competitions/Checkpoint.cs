namespace So.Sim.Competitions;

/// <summary>Where a checkpoint stands.</summary>
public sealed record Checkpoint(CheckpointKind Kind, uint System, uint Body = 0, double X = 0, double Y = 0, int Seconds = 0);
