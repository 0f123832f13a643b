/*
 * Sky feature kinds stored in a byte; Remnant is the zero default.
 */
namespace So.Sim.History;

public enum SkyKind : byte { Remnant, BlackHole, Blastwall, CometCloud, Pulsar }
