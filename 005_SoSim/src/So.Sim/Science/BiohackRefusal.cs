/*
 * Biohack refusals stored in a byte, with None as the zero default.
 */
namespace So.Sim.Science;

public enum BiohackRefusal : byte { None, NotOrganic, NoSkill, NoSlot, Unknown, Installed, Stacks, NotHere, NoGraft }
