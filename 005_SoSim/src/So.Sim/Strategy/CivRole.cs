namespace So.Sim.Strategy;

/// <summary>The job a civ buys a hull for; <see cref="Colony"/> to <see cref="Explorer"/> fly light escorts.</summary>
public enum CivRole : byte
{
    Hauler,
    Miner,
    Police,
    Salvager,
    Raider,
    Colony,
    Warship,
    Carrier,
    Explorer,
    Tender,
}
