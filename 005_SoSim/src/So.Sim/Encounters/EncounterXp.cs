/*
 * Picks which skill trees an encounter choice trains, and how much XP each tree gets from the
 * scenario's length, an hourly rate and the outcome.
 */
using System;
using So.Sim.Skills;

namespace So.Sim.Encounters;

public static class EncounterXp
{
    public const double KXp = 1.0;
    public const double BadShare = 0.5;

    public static (string Primary, string Supporting) Trees(ChoiceDef? choice)
    {
        // An explicit skill wins: the check's skill first, then the required one; empty strings
        // count as absent.
        var skill = choice?.Check?.Skill is { Length: > 0 } c ? c
                  : choice?.Requires?.Skill is { Length: > 0 } r ? r
                  : null;
        if (!string.IsNullOrEmpty(skill))
        {
            int dot = skill.IndexOf('.');
            // Only a dotted skill names a tree; a skill with no dot, or a leading dot, falls
            // through to the action map.
            if (dot > 0)
            {
                var named = skill.Substring(0, dot);
                return (named, named == "flight" ? "commerce" : "flight");
            }
        }
        var primary = choice?.Action switch
        {
            "fight" => "weapons",
            "escort" => "leadership",
            "board" or "search" or "salvage" or "tow" => "salvage",
            "scan" => "survey",
            "pay" or "hail" => "commerce",
            _ => "flight",
        };
        return (primary, primary == "flight" ? "commerce" : "flight");
    }

    public static (double Primary, double Supporting) Amount(Scenario s,
        EncounterResult result, double ratePerHour)
    {
        // Example: 30 minutes at rate 10 gives raw 5; a result other than Good keeps BadShare of
        // it, so 2.5 primary.
        double raw = s.Minutes / 60.0 * ratePerHour * KXp;
        double primary = raw * (result is EncounterResult.Good
                                ? 1.0 : BadShare);
        return (primary, primary * SkillCatalog.Default.Curve.SupportingShare);
    }
}
