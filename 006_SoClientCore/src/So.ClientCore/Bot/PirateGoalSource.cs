using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Skills;

namespace So.ClientCore.Bot;

/// <summary>
/// The pirate ladder. Trains each piracy skill on the path to its rank, in
/// order, as long as the skill is live and unlocked, then hands everything
/// else to the fallback source.
/// </summary>
public sealed class PirateGoalSource : IBotGoalSource
{
    readonly IBotGoalSource fallback;

    public PirateGoalSource(IBotGoalSource fallback) => this.fallback = fallback;

    public string? LastRejection => fallback.LastRejection;

    // The piracy skills in the order they are trained, with the rank to reach.
    public static readonly IReadOnlyList<(string Skill, int Rank)> Path =
    [
        ("flight.running_dark", 2),
        ("survey.patrol_watch", 2),
        ("leadership.intimidation", 2),
        ("salvage.stripping", 1),
        ("commerce.black_market", 2),
        ("flight.patrol_slipping", 1),
        ("flight.boarding_approach", 1),
        ("mining.blast_and_grab", 1),
        ("survey.transponder_spoofing", 1),
        ("survey.law_jamming", 1),
        ("commerce.laundering", 1),
        ("salvage.chop_shop", 1),
    ];

    public BotGoal? Next(SkillSet skills, string flyingClass)
    {
        foreach (var (skill, rank) in Path)
        {
            var s = skills.Catalog.Find(skill);

            // Skills missing from the catalog, not live, or still locked are skipped. They never
            // block later rungs.
            if (s is { Live: true }
                && skills.Rank(skill) < rank
                && skills.Unlocked(s))
                return new BotGoal(BotGoalKind.TrainSkill, skill, rank, "rules");
        }

        return fallback.Next(skills, flyingClass);
    }

    /// <summary>
    /// Counts every rung at or past its rank, whether or not the skill is live. Ranks above the
    /// target count too.
    /// </summary>
    public static int Reached(SkillSet skills)
        => Path.Count(p => skills.Rank(p.Skill) >= p.Rank);

    /// <summary>True if the given CLI args ask for pirate ladder.</summary>
    public static bool Wanted(string[] args)
    {
        // The bound skips a trailing "--bot" with no value. For example, ["--bot", "pirate"] is
        // true, and ["pirate", "--bot"] is false.
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i].Equals("--bot", StringComparison.OrdinalIgnoreCase)
                || args[i].Equals("--bot-mode", StringComparison.OrdinalIgnoreCase))
            {
                if (args[i + 1].Equals("pirate", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }
}
