/*
 * Pool shapes stored in a byte; Zone is the zero default.
 */
namespace So.Sim.Mining;

public enum PoolShape : byte { Zone, Disk, BehindShock, Ring }
