namespace So.Sim;

/// <summary>A planned system's ring around its web's core: A is the core itself, B and C
/// the rings nearest it, and ring 0 (Open) everything beyond.</summary>
public enum PlanRing : byte
{
    Open,
    A,
    B,
    C,
    /// <summary>Ring 0 as the sinkhole picks name it.</summary>
}
