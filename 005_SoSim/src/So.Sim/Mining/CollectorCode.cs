/*
 * Collector status codes stored in a byte; Idle is the zero default.
 */
namespace So.Sim.Mining;

public enum CollectorCode : byte { Idle, Collecting, NoSkill, WrongCollector, TooFast, HoldFull, PoolEmpty, SpinningUp }
