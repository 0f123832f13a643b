namespace So.Sim.Fleet;

// A resolved encounter's verdict.
public enum EncounterOutcome : byte { Escaped, Destroyed, PirateDestroyed }
