/*
 * Mining statuses stored in a byte; Idle is the zero default.
 */
namespace So.Sim.Mining;

public enum MiningStatus : byte { Idle, Mining, NoTarget, OutOfRange, HoldFull, RockEmpty, NoLaser, ToolTooWeak, NeedsSkill }
