namespace So.Sim.Mining;

// Collector families. Persisted codes 0..5 — keep order stable.
public enum CollectorFamily : byte { IsotopeSieve, VolatileScoop, DustNet, GasScoop, PlasmaCollector, ShockSieve }
