/*
 * Elder templates stored in a byte; Setters is the zero default.
 */
namespace So.Sim.History;

public enum ElderTemplate : byte { Setters, Gatewrights, Shellwrights, Sowers, Bellmakers, Breakers, Latchmakers }
