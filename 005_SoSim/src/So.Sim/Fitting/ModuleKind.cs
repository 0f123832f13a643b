/*
 * Module categories stored in a byte; Engine is zero, the default value.
 */
namespace So.Sim.Fitting;

public enum ModuleKind : byte { Engine, Weapon, Mining, Utility, Cargo, Bay, Outfit, Light }
