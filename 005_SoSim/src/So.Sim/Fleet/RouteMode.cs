/*
 * Route preferences stored in a byte; Fastest is the zero default.
 */
namespace So.Sim.Fleet;

public enum RouteMode : byte { Fastest, Safest, FewestStops }
