using So.Sim.Fitting;
using So.Sim.Skills;

namespace So.Sim.Combat;

/// <summary>Counter-surveillance is passive and it is yours (Survey tree): at Level I your
/// sensors know when something is locking you, at III they say what, at IV they see it coming,
/// and at V they identify the point the lock will actually settle - the pilot, not the ship,
/// has to know.</summary>
public static partial class LockWarning
{
    /// <summary>What a lock on you is worth telling: one instance, Lv 1 - "someone has you."
    /// The rest are skill ranks rather than window times, so what a lock buys grows with the
    /// skill instead of being a rewrite: which of them is up, then II/III for naming who and
    /// for seeing it coming, IV for the incoming clock, and V for the window telling you where
    /// the shot lands. ID 0431: check and gate on rank, never globs - the table's outcome.</summary>
    public static readonly IReadOnlyList<(string Skill, int Rank)> SensingSkills =
    [
        ("survey.counter_surveillance", 1),
    ];

    /// <summary>Whether the fit senses at all - something warning-worthy with nothing aboard is
    /// not a feature the pilot has, it is a bug the pilot is watching.</summary>
    public static bool Senses(Fit fit, SkillSet? skills)
    {
        // Any one sensing module is enough, whatever the pilot's skills.
        foreach (var m in fit.Modules)
            if (SensingModule(m.Module)) return true;
        // Null skills means only the fit's modules can give sensing.
        if (skills != null)
            foreach ((string skill, int rank) in SensingSkills)
                if (skills.Rank(skill) >= rank) return true;
        return false;
    }

    /// <summary>A module that senses: a contact sensor or one that changes the fit's sensor factor.</summary>
    private static bool SensingModule(ModuleDef m) => m.DetectionKm > 0 || m.SensorFactor != 1;

    /// <summary>The say-what sentence names one lock; naming every lock is worse than saying
    /// that the locks are queued, since a row that grows without limit fixes nothing.
    /// One happens: you are being targeted by pirate, and the rest count.</summary>
    public static string? Text(IReadOnlyList<string> lockers) => lockers.Count switch
    {
        0 => null,
        1 => SimText.F("You are being targeted by {0}", lockers[0]),
        2 => SimText.F("You are being targeted by {0} and 1 other", lockers[0]),
        _ => SimText.F("You are being targeted by {0} and {1} others", lockers[0], lockers.Count - 1),
    };
}
