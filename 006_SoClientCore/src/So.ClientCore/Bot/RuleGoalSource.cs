using System;
using System.Linq;
using So.Sim.Fitting;
using So.Sim.Skills;

namespace So.ClientCore.Bot;

/// <summary>
/// Decides what a bot works on next, from its own skills and the hull it flies.
/// First the skills to fly the next hull up the ladder, then the miner's
/// skills, then the next hull itself.
/// </summary>
public sealed class RuleGoalSource : IBotGoalSource
{
    public string? LastRejection => null;

    public BotGoal? Next(GameClient c)
    {
        var fly = c.OwnFit.Hull;
        var goal = NextHull(fly);
        // Skills needed for the next hull come before the miner path. The goal's Source names that
        // hull.
        if (goal is not null && Sim.Licences.Licensing.NextSkillToFly(goal, c.Skills, c.Training, null) is { } skill)
            return new BotGoal(BotGoalKind.TrainSkill, skill.Item1, skill.Item2, "ready to fly " + goal.Name);

        return Next(c.Skills, fly.ClassName);
    }

    /// <summary>
    /// The hull one rank above on the ladder: same standard, higher tier, no
    /// craft. Null if there is none.
    /// </summary>
    public static HullDef? NextHull(HullDef flying) => ProgressRules.HullLadder.ToList().IndexOf(flying.ClassName) is var i
        && i + 1 < ProgressRules.HullLadder.Count
        && ProgressRules.HullLadder[i + 1] is var next
        ? Hulls.All
            .Where(h => h.ClassName == next && h.Standard == flying.Standard && h.Tier > flying.Tier && !h.IsCraft)
            .OrderBy(h => h.Tier).ThenBy(h => h.Id, StringComparer.Ordinal).FirstOrDefault()
        : null;

    public BotGoal? Next(SkillSet skills, string flyingClass)
    {
        // The miner's skills first, in order, each capped at the skill's own
        // highest rank.
        foreach (var (skill, rank) in ProgressRules.MinerPath)
        {
            var s = skills.Catalog.Find(skill);
            // Capping at MaxRank keeps a path rank above the skill's maximum from being offered
            // forever, since Rejection would refuse it.
            if (s is { Live: true } && skills.Rank(skill) < Math.Min(rank, s.MaxRank))
                return new BotGoal(BotGoalKind.TrainSkill, skill, Math.Min(rank, s.MaxRank), "rules");
        }

        // Everything trained: step up a hull, if there is one.
        var index = ProgressRules.HullLadder.ToList().IndexOf(flyingClass);
        // On the top rung there is nothing left to buy, so no goal is given. An unknown class
        // gives -1 and so buys the first rung.
        if (index + 1 >= ProgressRules.HullLadder.Count) return null;

        return new BotGoal(BotGoalKind.BuyHull, ProgressRules.HullLadder[index + 1], 0, "rules");
    }
}
