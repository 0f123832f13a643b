/*
 * Three careers stored in a byte; Miner is the zero default.
 */
namespace So.Sim.Economy;

public enum Career : byte {
    Miner,
    Trader,
    Fighter
}
