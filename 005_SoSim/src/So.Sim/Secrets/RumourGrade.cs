/*
 * Grades start at 1, so a default zero value matches no named grade.
 */
namespace So.Sim.Secrets;

public enum RumourGrade : byte { Cheap = 1, Mid = 2, Dear = 3 }
