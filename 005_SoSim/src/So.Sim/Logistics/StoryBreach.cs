namespace So.Sim.Logistics;

// The ways off the transfer road. None reads as "clean".
public enum StoryBreach : byte { None, Fired, TooLoud, CargoLost, Ward, Late, Lapsed, Caught }
