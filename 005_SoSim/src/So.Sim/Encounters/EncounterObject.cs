namespace So.Sim.Encounters;

// What kind of derelict a wreck-hook entry offers.
public enum EncounterObject : byte { None, Hulk, Ship, Pod }
