namespace So.Sim.Logistics;

// What reaching the moon did to it.
public enum MoonMark : byte { None, Sealed, Scorched, Bloomed, Grafted, Overgrown }
