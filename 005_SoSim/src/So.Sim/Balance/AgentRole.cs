namespace So.Sim.Balance;

/// <summary>A simulated player's career; <c>FleetConfig.RoleShare</c> gives each its starting share, in this order.</summary>
public enum AgentRole : byte
{
    Miner,
    Trader,
    Courier,
    Hunter,
    Pirate,
    Explorer,
    Industrialist,
    Colonist,
}
