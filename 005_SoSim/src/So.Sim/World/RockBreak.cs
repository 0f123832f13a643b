/*
 * Immutable value describing one rock hit: rock, shooter, kind, amounts and piece count.
 */
using So.Sim.Mining;

namespace So.Sim.World;

public readonly record struct RockBreak(uint Rock, uint Shooter, RockHitKind Kind,
    double Broken, double Destroyed, double Fragments, int Pieces);
