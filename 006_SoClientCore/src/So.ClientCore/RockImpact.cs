using So.Sim.Mining;

namespace So.ClientCore;

/// <summary>One shot's contact with rock: when it happened, the
/// contact itself, the ore it hit and the rock's radius.</summary>
public readonly record struct RockImpact(long Tick, RockContact Contact, OreType Ore, double RockRadius);
