/*
 * Drift kinds stored in a byte; Megasite is zero, the default value.
 */
namespace So.Sim.Mining;

public enum DriftKind : byte { Megasite, Elder, Hazard }
