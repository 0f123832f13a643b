/*
 * Readiness row kinds stored in a byte; Piloting is the zero default.
 */
namespace So.Sim.Licences;

public enum ReadyRowKind : byte { Piloting, Training, Skill, OtherSkill, Papers, Language }
