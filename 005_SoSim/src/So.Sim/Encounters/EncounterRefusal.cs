namespace So.Sim.Encounters;

// Why a step was refused.
public enum EncounterRefusal : byte { None, NotNow, StepExpired, RequirementMissing, NoHoldSpace, Locked, NotThere, UnknownChoice, ObjectGone }
