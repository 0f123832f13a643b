/*
 * Parcel states stored in a byte; InTransit is the zero default.
 */
namespace So.Sim.Economy;

public enum ParcelState : byte { InTransit, Waiting, Returning, Done }
