/*
 * Contract kinds and their two states, stored in bytes; Delivery and Open are zero.
 */
namespace So.Sim.Economy;

public enum ContractKind : byte { Delivery, Supply, Hunter, Bounty }
public enum ContractState : byte { Open, Taken }
