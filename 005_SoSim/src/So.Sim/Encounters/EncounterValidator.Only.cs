namespace So.Sim.Encounters;

public static partial class EncounterValidator
{
    /// <summary>Whether a gate asks exactly the named tests and nothing else: a flag, a
    /// missing flag, core space. Two gates that each ask only one side of the same test
    /// cover every case between them.</summary>
    private static bool Only(Requirement r, bool flag, bool notFlag, bool core) =>
        !string.IsNullOrEmpty(r.Flag) == flag
        && !string.IsNullOrEmpty(r.NotFlag) == notFlag
        && r.Core.HasValue == core
        && string.IsNullOrEmpty(r.CrewRole) && string.IsNullOrEmpty(r.Skill) && string.IsNullOrEmpty(r.Also)
        && string.IsNullOrEmpty(r.Good) && r.Hold <= 0 && r.Fuel <= 0 && r.Credits <= 0
        && string.IsNullOrEmpty(r.Level) && r.Wanted is null && string.IsNullOrEmpty(r.Fact)
        && string.IsNullOrEmpty(r.Npc) && r.Min is null && r.Max is null
        && string.IsNullOrEmpty(r.Comprehension) && string.IsNullOrEmpty(r.Place)
        && r.Unarmed is null && r.EmptyHold is null && r.Convoy is null;
}
