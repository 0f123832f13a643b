namespace So.Sim.Mining;

/// A record the save layer hands in.
public readonly record struct SavedDriftSlot(
    int Slot, byte Kind, int Site, uint System, double Stock, int Gen, long DueUnix, long OpenedUnix);
