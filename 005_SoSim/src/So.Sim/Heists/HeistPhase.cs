/*
 * Heist phases stored in a byte, with Scope first as the zero default.
 */
namespace So.Sim.Heists;

public enum HeistPhase : byte { Scope, Prep, Finale, Getaway, Done, Blown, Walked, Failed }
