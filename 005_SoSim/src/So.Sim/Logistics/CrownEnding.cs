namespace So.Sim.Logistics;

// How the act ended.
public enum CrownEnding : byte { Standing, Toppled, Inherited }
