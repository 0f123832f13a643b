namespace So.Sim.Fleet;

// What the craft is, as distinct from the ship it launched from.
public enum CraftKind : byte { Interceptor, Drone, MiningDrone, SalvageDrone, Probe }
