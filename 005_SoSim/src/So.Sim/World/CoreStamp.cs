namespace So.Sim.World;

/// <summary>An origin's core as the plan stamps it: its systems' places in plan units
/// (light-years ×1000) from the first one, and its lanes as index pairs.</summary>
public sealed record CoreStamp(int[] X, int[] Y, (int A, int B)[] Lanes);
