/*
 * Bid refusal reasons stored in a byte, with None as the zero default.
 */
using So.Sim.Economy;

namespace So.Sim.Loss;

public enum BidRefusal : byte { None, Closed, TooLow, NotEnoughCredits, NoSuchLot, AlreadyBid }
