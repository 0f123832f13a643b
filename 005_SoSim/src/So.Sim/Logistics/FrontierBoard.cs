/*
 * Frontier boards stored in a byte; Colony is the zero default.
 */
namespace So.Sim.Logistics;

public enum FrontierBoard : byte { Colony, Pirate, Black }
