/*
 * Encounter result grades stored in a byte, with None as the zero default.
 */
namespace So.Sim.Encounters;

public enum EncounterResult : byte { None, Good, Mixed, Bad }
