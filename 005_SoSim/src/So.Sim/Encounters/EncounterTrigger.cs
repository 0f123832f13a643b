/*
 * Encounter trigger kinds stored in a byte; JumpArrival is zero, the default value.
 */
namespace So.Sim.Encounters;

public enum EncounterTrigger : byte {
    JumpArrival,
    Undock,
    Transit,
    Scan,
    Dock, NearBody, InPhenomenon, AtRuin,
    Delayed,
}
