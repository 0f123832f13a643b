/*
 * Grades rise from C to A in value, so A compares highest; refusals default to None.
 */
namespace So.Sim.Science;

public enum SampleGrade : byte { C, B, A }

public enum SampleRefusal : byte { None, NoSkill, NeedsCell, Extreme, Nothing, Sampled, NeedsRuinSurvey }
