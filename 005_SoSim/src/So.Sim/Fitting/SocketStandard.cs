/*
 * Three socket standards stored in a byte; Sol is the zero default.
 */
namespace So.Sim.Fitting;

public enum SocketStandard : byte { Sol, Ai, Organic }
