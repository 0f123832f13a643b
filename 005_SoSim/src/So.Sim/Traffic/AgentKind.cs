namespace So.Sim.Traffic;

/// <summary>A roaming agent's calling: the kinds kept in play and the kinds a system draws.</summary>
public enum AgentKind : byte
{
    Pirate,
    Trader,
    Courier,
    Miner,
    Patrol,
    Hauler,
    Pilgrim,
    Smuggler,
    Rebel,
    BountyHunter,
    Mercenary,
    Scavenger,
    Explorer,
    RefugeeWave,
    RebelOrganizer,
    BlockadeRunner,
    MilitaryColumn,
    Settler,
    TreatyBearer,
    Diplomat,
    GovernorSupplyRun,
}
