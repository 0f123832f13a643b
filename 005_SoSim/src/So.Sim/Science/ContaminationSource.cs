/*
 * Contamination sources stored in a byte; GraftWasp is the zero default.
 */
namespace So.Sim.Science;

public enum ContaminationSource : byte { GraftWasp, RemoraTick, ContactMark, Canister, Monoculture, Contagion }
