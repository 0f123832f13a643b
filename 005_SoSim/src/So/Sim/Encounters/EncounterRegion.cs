namespace So.Sim.Encounters;

public enum EncounterRegion : byte { Protected, Core, Near, Middle, Deep, Graveyard }
