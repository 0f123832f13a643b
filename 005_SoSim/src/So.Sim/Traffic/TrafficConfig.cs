using So.Catalog;

namespace So.Sim.Traffic;

/// <summary>The traffic knobs as data, frozen once built.</summary>
public sealed record TrafficConfig
{
    /// <summary>NPCs per core system.</summary>
    public int PopulationPerCoreSystem { get; init; } = 11;

    /// <summary>NPCs past this per sector are not simulated.</summary>
    public int MaxPerSector { get; init; } = 32;

    /// <summary>The cap on ticked NPCs.</summary>
    public int MaxActive { get; init; } = 320;

    /// <summary>Events come from one of this many phases.</summary>
    public int AbstractPeriodTicks { get; init; } = 150;

    /// <summary>NPCs given a seeded mission each evaluated tick.</summary>
    public int AbstractNpcsPerTick { get; init; } = 256;

    /// <summary>Seeded actions (dock, refuel, repair, trade) each; not whole journeys.</summary>
    public int AbstractDocksPerTick { get; init; } = 4;

    /// <summary>NPC-vs-NPC encounter resolutions each evaluated tick.</summary>
    public int AbstractFightStepsPerTick { get; init; } = 2000;

    /// <summary>Encounters advanced each tick.</summary>
    public int AbstractEncounterWorkersPerTick { get; init; } = 16384;

    /// <summary>m/s between bodies, before crew and ship.</summary>
    public double CruiseSpeed { get; init; } = 220;

    /// <summary>Sim ticks a dock holds.</summary>
    public int DockTicks { get; init; } = 1200;

    /// <summary>Sim ticks at a belt before ore lands.</summary>
    public int MineTicks { get; init; } = 5400;

    /// <summary>Sim ticks at a wreck before salvage lands.</summary>
    public int SalvageTicks { get; init; } = 4500;

    /// <summary>Ticks a charge takes; null when there is none.</summary>
    public int? ChargeTicks { get; init; }

    /// <summary>Ticks a destroyed ship waits before a new one takes the seat.</summary>
    public int RespawnTicks { get; init; } = 9000;

    /// <summary>Security threshold for a pirate NPC looking for prey.</summary>
    public double PirateSecurity { get; init; } = 0.85;

    /// <summary>Widest a mission will reach, in jumps.</summary>
    public int HaulMaxJumps { get; init; } = 4;

    /// <summary>Margin the mission must clear.</summary>
    public double HaulMinMargin { get; init; } = 0.25;

    /// <summary>Credits a jump costs.</summary>
    public double HaulCostPerJump { get; init; } = 180;

    /// <summary>Whether margins are weighed against risk.</summary>
    public bool RiskMargins { get; init; } = true;

    /// <summary>Chance of an encounter per system entered.</summary>
    public double EncounterChance { get; init; } = 0.002;

    /// <summary>Of an encounter, that an NPC is destroyed.</summary>
    public double LossChance { get; init; } = 0.6;

    /// <summary>Chance that a patrol destroys the NPC.</summary>
    public double PatrolKillChance { get; init; } = 0.0003;

    /// <summary>Cargo a hold carries.</summary>
    public double HoldTonnes { get; init; } = Flight.HullStats.Starter.CargoCapacity;
}
