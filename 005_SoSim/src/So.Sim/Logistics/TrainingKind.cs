/*
 * Training kinds stored in a byte; FlightLesson is the zero default.
 */
namespace So.Sim.Logistics;

public enum TrainingKind : byte { FlightLesson, HaulingRun, Exercise, PilotingChallenge }
