/*
 * Story roads stored in a byte; None comes last, so a default value is Combat, not None.
 */
namespace So.Sim.Logistics;

public enum StoryRoad : byte { Combat, Logistics, None }
