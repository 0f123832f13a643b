/*
 * Wing tactics stored in a byte, with None as the zero default.
 */
namespace So.Sim.Fleet;

public enum WingTactic : byte { None, Screen, Focus }
