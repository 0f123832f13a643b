/*
 * Elder forms stored in a byte, with None as the zero default.
 */
namespace So.Sim.History;

public enum ElderForm : byte { None, Rosette, OrbitalClock, SwarmFragment, ShellWorld, SeedVault, ShatteredWorld, NullScar, LockedArchive, Megasite }
