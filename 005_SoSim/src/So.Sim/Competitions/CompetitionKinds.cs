namespace So.Sim.Competitions;

/// <summary>The kinds of course: the Sol Loop, a circuit's Regulation Night and Stop-Count,
/// the Maw Run, the Dead Man's Gauntlet and a marshal's filed course.</summary>
public enum CompetitionKind : byte { SolLoopOpen, RegulationNight, StopCount, TheMawRun, GauntletRead, MarshalCourse }

/// <summary>What a checkpoint asks: pass a system's gate, a waypoint in space, stay inside a
/// zone for its seconds, or come to rest at the standing area.</summary>
public enum CheckpointKind : byte { Gate, Waypoint, Zone, StandingArea }
