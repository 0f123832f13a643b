/*
 * Salt endings stored in a byte, with None as the zero default.
 */
namespace So.Sim.Logistics;

public enum SaltEnding : byte { None, Fought, Paid, Brokered }
