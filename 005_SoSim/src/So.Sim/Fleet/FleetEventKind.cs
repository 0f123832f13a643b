/*
 * Fleet event kinds stored in a byte; Delivered is the zero default.
 */
namespace So.Sim.Fleet;

public enum FleetEventKind : byte { Delivered, Lost, Survey, Waiting, Attacked, Sold, PirateDown, TargetLost }
