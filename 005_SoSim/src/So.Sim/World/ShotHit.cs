/*
 * Immutable record of one shot: attacker, victim, shield and armour-hull amounts, plus flags.
 */
namespace So.Sim.World;

public readonly record struct ShotHit(uint By, uint Victim, double Shield, double ArmourHull, bool Targeted,
    bool Blast, bool OreBuster);
