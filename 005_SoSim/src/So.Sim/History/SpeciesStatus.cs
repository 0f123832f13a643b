/*
 * Species statuses stored in a byte; Alive is zero, the default value.
 */
namespace So.Sim.History;

public enum SpeciesStatus : byte { Alive, Dormant, Absorbed, Extinct, Diminished, Collapsed }
