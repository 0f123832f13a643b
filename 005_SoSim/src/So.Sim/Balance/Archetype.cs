namespace So.Sim.Balance;

/// <summary>A fighter's fit and temper in the fight harness: <see cref="Factory"/> as shipped, <see cref="Own"/> its people's own.</summary>
public enum Archetype : byte
{
    Factory,
    Own,
    Line,
    Hunter,
    Standoff,
    Brawler,
    Chaser,
    Anchor,
    Screen,
    Drone,
    Swarm,
    Missile,
}
