namespace So.Sim.Economy;

// Why goods ended up in custody.
public enum CustodySource : byte { Overflow, OriginFacility, WonNoRoom }
