namespace So.Sim.Fleet;

// Where an unloaded tow lands.
public enum UnloadTo : byte { Storage, Market }
