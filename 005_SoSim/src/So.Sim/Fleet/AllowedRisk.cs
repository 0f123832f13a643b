namespace So.Sim.Fleet;

// Route safety classes.
public enum AllowedRisk : byte { SafeOnly, AlliedSpace, HostilePermitted }
