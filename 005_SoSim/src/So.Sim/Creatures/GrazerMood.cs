/*
 * Grazer moods stored in a byte; Drift is zero, so a default Grazer reads as drifting.
 */
namespace So.Sim.Creatures;

public enum GrazerMood : byte {
    Drift,
    Graze,
    Flee,
    Defend
}
