namespace So.Sim.Traffic;

/// <summary>What an ambient NPC is doing between <see cref="Npc.Start"/> and <see cref="Npc.End"/>.</summary>
public enum NpcActivity : byte
{
    None,
    Cruise,
    Hold,
    Docked,
    Charge,
    Jump,
    Mine,
    Salvage,
    Patrol,
    Follow,
    Dead,
}
