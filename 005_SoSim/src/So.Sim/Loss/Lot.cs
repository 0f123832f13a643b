/*
 * Lot states stored in a byte; Open is the zero default.
 */
using So.Sim.Economy;
using So.Sim.Net;

namespace So.Sim.Loss;

public enum LotStatus : byte { Open, Sold, NpcBought }
