/*
 * Craft event kinds stored in a byte; Launched is the zero default.
 */
namespace So.Sim.Fleet;

public enum CraftEventKind : byte {
    Launched, Landed, Lost, Deactivated, Recovered, Claimed, Scrapped, Stowed, Unloaded
}
