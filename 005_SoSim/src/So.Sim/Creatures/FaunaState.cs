/*
 * Creature states stored in a byte; Spawn is zero, the default value.
 */
namespace So.Sim.Creatures;

public enum FaunaState : byte {
    Spawn,
    Idle,
    Hunt,
    Flee,
    Dead
}
