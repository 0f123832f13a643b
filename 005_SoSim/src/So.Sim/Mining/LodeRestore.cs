namespace So.Sim.Mining;

// How a survey lode returns after its body rolls over.
public enum LodeRestore : byte { Whole, Saved, Returned }
