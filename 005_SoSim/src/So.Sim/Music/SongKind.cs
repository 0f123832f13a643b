/*
 * Song kinds backed by int; Background is the zero default.
 */
namespace So.Sim.Music;

public enum SongKind { Background, Arrival, Encounter }
