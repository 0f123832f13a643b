namespace So.Sim.History;

// How far out a site sits by hop distance.
public enum ShowcaseBand : byte { Any, Near, Middle, Deep }
