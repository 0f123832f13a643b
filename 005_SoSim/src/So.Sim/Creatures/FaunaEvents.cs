/*
 * Creature event kinds stored in a byte; Telegraph is the zero default.
 */
namespace So.Sim.Creatures;

public enum FaunaEventKind : byte {
    Telegraph,
    Strike,
    Act,
    Lost,
    Fled,
    Killed,
    Taken,
    Clung,
    Opening,
    Opened,
    Shut,
    Drill,
    Shaken,
    Boarded
}
