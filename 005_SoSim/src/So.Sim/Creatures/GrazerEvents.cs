/*
 * Three grazer event kinds stored in a byte; Pulse is the zero default.
 */
namespace So.Sim.Creatures;

public enum GrazerEventKind : byte {
    Pulse,
    Skim,
    Harassed
}
