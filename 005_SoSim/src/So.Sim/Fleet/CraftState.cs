/*
 * Craft states stored in a byte; Launching is zero, the default value.
 */
namespace So.Sim.Fleet;

public enum CraftState : byte { Launching, Defending, Attacking, Returning, Deactivated, Working, Probing }
