/*
 * Blight refusals stored in a byte, with None as the zero default.
 */
namespace So.Sim.Science;

public enum BlightRefusal : byte { None, Protected, Refuge, Open, OwnSide, NotWartime, LockedOut, Weaker, NotAHolding }
