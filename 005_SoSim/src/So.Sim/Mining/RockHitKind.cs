/*
 * Rock hit kinds stored in a byte; Stray is the zero default.
 */
namespace So.Sim.Mining;

public enum RockHitKind : byte { Stray, Blast }
