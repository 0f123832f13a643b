namespace So.Sim.Traffic;

/// <summary>The trade an ambient NPC plies; saved as its byte.</summary>
public enum NpcRole : byte
{
    Hauler,
    Miner,
    Pirate,
    Patrol,
    Salvager,
    Trader,
    Worker,
    Guard,
}
