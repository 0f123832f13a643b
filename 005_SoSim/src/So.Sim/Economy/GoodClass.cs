/*
 * Good classes stored in a byte, with None as the zero default.
 */
namespace So.Sim.Economy;

public enum GoodClass : byte { None, Basic, Manufactured, Regional, Contraband, Consumer, Processed, Normal, Premium }
