using So.Sim.Fitting;
using So.Sim.Science;
using So.Sim.Skills;

namespace So.Sim.Crafting;

/// <summary>Reverse engineering: derived projects, built at a LAB, never at a bench.
///
/// The industry skill makes a man able to take a module apart; one project per
/// adapter recipe renders the original module into the man's own standard.
/// </summary>
public static class ReverseEngineering
{
    public const string Id = "manufacturing.reverse_engineering";
    public const string Prefix = "rev.";

    /// <summary>The research-time cut from the middle rank on.</summary>
    public const double WorkCut = 0.15;

    /// <summary>A tier-3 original is rarer stuff: its blueprint only at rank 3.</summary>
    public const int RareTier = 3;

    /// <summary>
    /// Reverse project ids are recognised by prefix alone, compared ordinally.
    /// </summary>
    public static bool IsProject(string id) =>
        id.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>The module a project's module is read from, or null.</summary>
    public static ModuleDef? SourceOf(ModuleDef adapted) =>
        adapted.AdaptedFrom is { } from
            ? OriginModules.Adaptations
                .Where(a => a.From == from && a.To == adapted.Standard
                            && adapted.Id.EndsWith(a.Suffix, StringComparison.Ordinal))
                .Select(a => Modules.Find(adapted.Id[..^a.Suffix.Length]))
                .FirstOrDefault()
            : null;

    /// <summary>Projects derived from the adapter recipes: render each ADAPTED
    /// module, read its original back from the family registry.</summary>
    internal static IEnumerable<ResearchDef> Derive(IEnumerable<RecipeDef> recipes)
    {
        foreach (var r in recipes)
        {
            // Only adapter recipes with exactly one output can yield a project.
            if (!r.Id.StartsWith("adapt.", StringComparison.Ordinal) || r.Outputs.Count != 1)
                continue;
            var adapted = Modules.Find(r.Outputs[0].Item);
            if (adapted is null) continue;
            var origin = SourceOf(adapted);
            if (origin is null) continue;
            // The id keeps the recipe's suffix, e.g. "adapt.x" becomes "rev.x".
            string pid = Prefix + r.Id["adapt.".Length..];
            // Ids longer than 64 characters are dropped silently, so that recipe gets no reverse
            // project.
            if (pid.Length > 64) continue;
            yield return new ResearchDef(pid, "Reverse-engineer " + origin.Name,
                Math.Clamp(r.Tier, 1, 6), 1.0, [], [(origin.Id, 1)], [r.Id]) { Domain = "industry" };
        }
    }

    /// <summary>The standard of a faction's own modules, by its origin: Sol by
    /// default, AI or organic where that is the origin.</summary>
    public static SocketStandard OwnStandard(string? origin) => origin switch
    {
        "ai" => SocketStandard.Ai,
        "organic" => SocketStandard.Organic,
        _ => SocketStandard.Sol,
    };

    /// <summary>The standard a project's module is adapted TO, or null.</summary>
    public static SocketStandard? TargetOf(ResearchDef p, CraftingCatalog c)
    {
        // A target exists only when the project unlocks exactly one recipe with exactly one output
        // module.
        var r = p.Unlocks.Count == 1 ? c.Recipe(p.Unlocks[0]) : null;
        return r?.Outputs?.Count == 1 && Modules.Find(r.Outputs[0].Item) is { } m
            ? m.Standard : null;
    }

    /// <summary>The reverse project drawing this module apart for this kit.</summary>
    public static ResearchDef? ProjectFor(CraftingCatalog c, string moduleId, SocketStandard own) =>
        c.ReverseProjects.FirstOrDefault(p =>
            p.Inputs.Count == 1 && p.Inputs[0].Item == moduleId
            && TargetOf(p, c) == own);

    /// <summary>Why this man at this kit cannot take this module to pieces, or null.</summary>
    public static CraftRefusal? Refusal(ResearchDef p, CraftingCatalog c, SkillSet skills, SocketStandard own) =>
        !IsProject(p.Id) ? null
        : skills.LiveRank(Id) < 1 ? CraftRefusal.NeedsSkill
        : TargetOf(p, c) != own ? CraftRefusal.WrongStandard
        : null;

    /// <summary>The research-work factor for reverse projects; 1 for any other
    /// project or without skills.</summary>
    /// <returns>Research-work factor.</returns>
    public static double WorkFactor(ResearchDef p, SkillSet? skills)
    {
        if (!IsProject(p.Id) || skills is null)
            return 1.0;

        // From rank 2 on, work is cut by 15%.
        double frac = skills.LiveRank(Id) >= 2 ? WorkCut : 0.0;
        double cut = skills.Stat("reverse_work");
        // A positive stat is ignored. A negative one multiplies, floored at -0.5: rank 2 with -0.3
        // gives 0.85 × 0.7 = 0.595, and the lowest possible is 0.425.
        if (cut >= 0) return 1 - frac;
        return (1 - frac) * (1 + Math.Max(-0.5, cut));
    }

    /// <summary>The improved blueprint a man walks out with, at a tier-3 analysis.</summary>
    public static string? BonusBlueprint(ResearchDef p, SkillSet? skills)
    {
        // The bonus needs all of these: a reverse project of tier 3 or more, rank 3, and a single
        // unlock.
        if (!IsProject(p.Id) || p.Tier < RareTier || skills is null
            || skills.LiveRank(Id) < 3 || p.Unlocks.Count != 1) return null;
        return CraftingCatalog.BlueprintOf(p.Unlocks[0]);
    }
}
