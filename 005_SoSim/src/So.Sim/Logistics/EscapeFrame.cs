/*
 * Escape frames stored in a byte; Gate is zero, the default value.
 */
namespace So.Sim.Logistics;

public enum EscapeFrame : byte { Gate, Callisto, Belt }
