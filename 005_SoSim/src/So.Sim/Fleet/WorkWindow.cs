namespace So.Sim.Fleet;

// When a work order is allowed to do anything at all.
public enum WorkWindow : byte { Always, Online, Offline }
