using So.Sim.Fitting;
using So.Sim.Licences;
using So.Sim.Skills;

namespace So.Sim.Balance;

/// <summary>
/// What the pilot has trained, by the two levels the comparison names: "max" and "low".
/// </summary>
public static class SkillProfiles
{
    /// <summary>The skill left untrained even at <see cref="SkillLevel.Max"/>.</summary>
    public const string Excluded = "weapons.disabling_fire";

    /// <summary>Trees trained at max.</summary>
    private static readonly string[] MaxTrees = ["weapons", "flight"];

    /// <summary>Single skills trained at max outside <see cref="MaxTrees"/>.</summary>
    private static readonly string[] MaxExtra =
    [
        "salvage.recovery_tools", "salvage.tractor_handling",
        "salvage.medium_tractors", "salvage.large_tractors",
        "salvage.capital_tractors",
        "survey.interdiction", "survey.drive_dampening",
    ];

    /// <summary>The skill set for a level: <see cref="Max"/> at max, otherwise <see cref="Low"/>.</summary>
    public static SkillSet For(HullDef hull, Fit fit, SkillLevel level) =>
        level == SkillLevel.Max ? Max() : Low(hull, fit);

    /// <summary>Every live, non-piracy, non-retired skill of the max trees but
    /// <see cref="Excluded"/>, and the live extras, each at its top rank.</summary>
    public static SkillSet Max()
    {
        var s = new SkillSet();
        foreach (var tree in MaxTrees)
            foreach (var skill in s.Catalog.InTree(tree))
                if (skill.Live && !skill.IsPiracy && !skill.Retired && skill.Id != Excluded)
                    s.Restore(skill.Id, skill.MaxRank);
        foreach (var id in MaxExtra)
        {
            var def = s.Catalog.Find(id);
            // Extras missing from the catalog or not live are skipped.
            if (def is not null && def.Live) s.Restore(id, def.MaxRank);
        }
        return s;
    }

    /// <summary>
    /// The minimum that makes <paramref name="fit"/> legal to fly and the pilot able to be in it,
    /// each needed skill reached by its cheapest path.
    /// </summary>
    public static SkillSet Low(HullDef hull, Fit fit)
    {
        var set = new SkillSet();

        // A skill at a rank, with the skills beneath it on the cheapest path; unknown skills are skipped.
        void Need(string skill, int rank)
        {
            if (set.Catalog.Find(skill) is null) return;
            // The path is worked out against the set built so far, so later needs build on earlier
            // ones.
            foreach (var step in SkillPaths.Cheapest(set, skill, rank).Steps)
                set.Restore(step.Skill.Id, step.ToRank);
        }

        // A tier-0 hull needs no piloting skills.
        if (hull.Tier > 0)
        {
            // The pilot: the tier's piloting cell, its other skill, and the class's role cells.
            Need(Licensing.PilotingCell(hull.Tier), 1);
            var other = Licensing.OtherSkill(hull.Tier);
            if (other is { } o) Need(o.Item1, o.Item2);

            if (Licensing.RoleCells.TryGetValue(hull.ClassName, out var cells))
                foreach (var w in cells) Need(w[0].Item1, w[0].Item2);
        }

        // The fit's legality: every module's skill gates, and the tractors' size skills.
        foreach (var m in fit.Modules)
        {
            foreach (var (skill, rank) in ModuleGates.Gates(m.Module))
                Need(skill, rank);

            // Only medium and large tractors add a size skill; other sizes add none beyond their
            // gates.
            if (m.Module.Tractor is not null && m.Module.Type.Size == ModuleSize.M)
                Need("salvage.medium_tractors", 1);
            if (m.Module.Tractor is not null && m.Module.Type.Size == ModuleSize.L)
                Need("salvage.large_tractors", 1);
        }

        return set;
    }
}
