/*
 * Scanner kinds stored in a byte, with None as the zero default.
 */
namespace So.Sim.Fitting;

public enum ScannerKind : byte { None, Cargo, Outfit, Tactical }
