namespace So.Sim.Science;

// Refusals for the station verb.
public enum StationRefusal : byte { None, NotHolding, NoSkill, Building, Top, Credits, Materials, NoBay }
