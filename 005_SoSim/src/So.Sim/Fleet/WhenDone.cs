namespace So.Sim.Fleet;

// What a worker does after its cycle limit.
public enum WhenDone : byte { RemainIdle, Repeat, ReturnAndWait }
