/*
 * Power priorities stored in a byte; Auto is zero and so the default.
 */
namespace So.Sim.Fitting;

public enum PowerBias : byte { Auto, Weapons, Shields, Engines }
