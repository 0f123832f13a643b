/*
 * Creature kinds and the things a creature can sense, each stored in a byte; FaunaSense starts at
 * None.
 */
namespace So.Sim.Creatures;

public enum FaunaKind : byte {
    Lure,
    Swarm,
    Graft,
    Rider,
    Moth,
    Husk,
    Biter,
    Resonance,
    Clutch,
    Mimic,
    Leviathan
}

public enum FaunaSense : byte {
    None,
    Presence,
    Heat,
    Emission,
    Fast,
    Slow,
    Cargo
}
