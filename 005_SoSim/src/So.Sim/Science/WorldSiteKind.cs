/*
 * World site kinds stored in a byte; Grid is the zero default.
 */
namespace So.Sim.Science;

public enum WorldSiteKind : byte { Grid, Preserve, Dig, Anomaly, Sealed }
