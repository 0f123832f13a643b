namespace So.Sim.World;

/// <summary>Why a titan's route stops at a system: to feed, on a dead lane, or at a ruin.</summary>
public enum TitanStopKind : byte
{
    Feeding, DeadLane, Ruin,
}
