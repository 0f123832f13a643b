/*
 * Worker phases stored in a byte; Holding is the zero default.
 */
namespace So.Sim.Fleet;

public enum WorkerPhase : byte { Holding, Outbound, Working, Returning, Waiting, Lost, Abandoned }
