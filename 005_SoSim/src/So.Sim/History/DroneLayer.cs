/*
 * Drone layers stored in a byte; Outer is zero, the default value.
 */
namespace So.Sim.History;

public enum DroneLayer : byte { Outer, Vault, Station }
