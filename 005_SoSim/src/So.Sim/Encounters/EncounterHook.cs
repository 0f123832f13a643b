namespace So.Sim.Encounters;

// How an entry reaches the pilot.
public enum EncounterHook : byte { Hail, Beacon, Reading, Visual, Dockside }
