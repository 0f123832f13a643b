namespace So.Sim.Encounters;

// Banded odds, ordered low to high.
public enum EncounterOdds : byte { None, LongShot, Risky, Fair, Likely, Prepared }
