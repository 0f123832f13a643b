using So.Contracts;
using So.Sim.Fitting;
using So.Sim.Skills;
using So.Sim.Social;
using So.Sim.Survey;
using So.Sim.World;

namespace So.ClientCore;

/// <summary>The customs picket and the ship's hold, read for a window, with the small
/// pure readings the map and the jump confirmation both need.</summary>
public static class CustomsView
{
    /// <summary>This system's picket: its style and how hard its roll is. Null where
    /// nothing at all asks about manifests.</summary>
    public static CustomsPicket? Picket(Galaxy galaxy, uint system)
        => LawRules.Picket(galaxy, system);

    /// <summary>The hold points sitting in this ship right now: whatever smuggler gear
    /// its fit carries plus the pilot's Customs Concealment. Points, not seconds: they
    /// read on the same strength scale the picket does.</summary>
    public static double HoldPoints(Fit fit, SkillSet skills)
        => Stealth.GearPoints(fit) + PiracySkills.Of(skills).CustomsConcealment;

    /// <summary>The hold a ship could still count on if the pilot ran dark now: the
    /// pilot's half alone.</summary>
    public static double RunningDarkPoints(SkillSet skills) => PiracySkills.Of(skills).CustomsConcealment;

    /// <summary>One pass of the picket's roll against a hold.</summary>
    public static ScanOutcome Contest(CustomsPicket picket, double hold)
        => ScanContest.Outcome(picket.Strength, hold);

    /// <summary>Whether the ship carries illegal goods: an accepted contraband job.</summary>
    public static bool CarriesContraband(System.Collections.Generic.IEnumerable<JobInfo> jobs)
    {
        foreach (JobInfo j in jobs)
        {
            // Only active smuggling jobs count; other job states carry nothing illegal.
            if (j.Kind == JobKindCode.Smuggling && j.Status == JobStatusCode.Active) return true;
        }
        return false;
    }

    /// <summary>Whether the confirmation warns before a jump: the ship carries contraband,
    /// the system has a picket, the pilot has the cargo scan warning, and the picket's
    /// roll has any chance against this hold.</summary>
    public static bool WarnBeforeJump(SkillSet skills, CustomsPicket? picket, double hold, bool contraband)
    {
        // Without contraband or a picket there is nothing to warn about, whatever the skills.
        if (!contraband || picket is null) return false;
        if (!PiracySkills.Of(skills).CargoScanWarning) return false;
        // Any nonzero chance warns, however small, so a strong hold stays silent only when the
        // roll cannot succeed.
        return Contest(picket, hold).Chance > 0.0;
    }
}
