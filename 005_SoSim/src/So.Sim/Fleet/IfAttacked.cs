namespace So.Sim.Fleet;

// What the crew attempts on their own when shots start.
public enum IfAttacked : byte { Flee, Fight }
