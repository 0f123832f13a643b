/*
 * Thirteen fleet order kinds stored in a byte; Stay is the zero default.
 */
namespace So.Sim.Fleet;

public enum FleetOrderKind : byte { Stay, Guard, Mine, Haul, Scout, Escort, Salvage, Supply, Convoy, Gather, PirateHaul, Hunt, Confiscate }
