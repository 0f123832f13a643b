/*
 * Archive kinds stored in a byte; Salvage is the zero default.
 */
namespace So.Sim.History;

public enum ArchiveKind : byte { Salvage, Warnings, Occupied }
