using So.Sim.Science;
using So.Sim.Skills;

namespace So.Sim.Crafting;

/// <summary>Research, lab work and the lab sites.
///
/// The catalogue decides <b>what</b> a project is and what it costs; this decides
/// <b>how long it takes and who runs it</b>, from the man's skills and the lab kit
/// on his site.
/// </summary>
public static class ResearchRules
{
    /// <summary>Bandwidth is bounded by location, not money.</summary>
    public const int MaxLabs = 6;

    public const double LabExponent = 0.6;
    public const double OwnTime = 0.7;
    public const double OwnCost = 0.6;
    public const double RumourCut = 0.10;
    public const double ProcessCut = 0.10;
    public const double PracticeCut = 0.04;

    public static readonly TimeSpan RumourDelay = TimeSpan.FromDays(30);
    public const double LabHourBase = 150;
    public const double LabHourGrowth = 2.4;

    /// <summary>A market's ceiling on professional labs.</summary>
    public static int NpcTierCap(Economy.MarketClass cls) => cls switch
    {
        Economy.MarketClass.Port => 3,
        Economy.MarketClass.Hub => 5,
        Economy.MarketClass.Capital => 6,
        _ => 0,
    };

    /// <summary>The lab kit on an owned site (cost in silver-ticks), cheapest first.</summary>
    public static readonly IReadOnlyList<LabLevel> Levels =
    [
        new(1, 2, 3, 800_000L,
            [("mat.steel", 400), ("mat.hull_steel", 60)], 3, null),
        new(2, 4, 5, 5_100_000L,
            [("mat.steel", 2000), ("mat.hull_steel", 400), ("mat.iridium_bar", 40)], 7, null),
        new(3, 6, 6, 26_000_000L,
            [("mat.steel", 8000), ("mat.hull_steel", 2000), ("mat.iridium_bar", 180)], 14,
            [(3, 24)]),
    ];

    public static LabLevel? Level(int level) =>
        level >= 1 && level <= Levels.Count ? Levels[level - 1] : null;

    /// <summary>The tree a project's investigation grows (a project researches
    /// its own tree's skills).</summary>
    public static string TreeOf(string domain) => domain switch
    {
        "materials" or "extraction" => "mining",
        "energy" => "flight",
        "weapons" => "weapons",
        "languages" or "exotic" or "sensors" => "survey",
        "coordination" => "leadership",
        _ => "manufacturing",
    };

    /// <returns>Is this man insightful enough for a project of this tier?</returns>
    public static bool MeetsPrerequisite(ResearchDef project, SkillSet skills)
    {
        // Tier 1 has no prerequisite. Tier 2 needs a skill of depth 1 in the project's tree, tier
        // 3 depth 2, and tier 4 and up depth 3.
        int depth = Math.Min(3, project.Tier - 1);
        if (depth <= 0) return true;
        // Rank 1 in that skill is enough below tier 6; from tier 6 on it must be rank 5.
        int rank = project.Tier >= 6 ? 5 : 1;
        return skills.Catalog.InTree(TreeOf(project.Domain)).Any(s =>
            s.Depth >= depth && skills.LiveRank(s.Id) >= rank);
    }

    /// <summary>The inputs a project actually consumes, cut by the man's
    /// research-materials stat; data inputs are never cut.</summary>
    public static IReadOnlyList<(string, double)> PrototypeInputs(
        IReadOnlyList<(string item, double qty)> inputs, SkillSet? skills)
    {
        double cut = skills?.Stat(ResearchMaterials) ?? 0.0;
        // A zero or positive stat hands back the caller's own list unchanged.
        if (cut >= 0.0) return inputs;   // only the negative magnitude is understood
        // Clamped so a stat below -1 drops inputs to zero rather than negative; a stat of -0.3
        // keeps 70%.
        double f = Math.Max(0.0, 1.0 + cut);
        return [.. inputs.Select(i => ScienceCatalog.IsData(i.item)
            ? i : (i.item, Math.Round(i.qty * f, 4)))];
    }

    public const string ResearchMaterials = "research_materials";

    /// <summary>A project's complexity for THIS man, down where he has the process
    /// for its band (and, to anyone, on rumour). Only complexity moves.</summary>
    public static double Complexity(ResearchDef project, SkillSet? skills, bool rumour)
    {
        double c = project.Complexity;
        // The epsilon keeps 0.8 and 1.0 in bands 1 and 2 despite float error. The process rank
        // must reach the band, so band 3 needs rank 3.
        int band = c <= 0.8 + 1e-9 ? 1 : c <= 1.0 + 1e-9 ? 2 : 3;
        if (skills is not null && skills.LiveRank("manufacturing.process_research") >= band)
            c *= 1 - ProcessCut;
        // Both cuts multiply: process and rumour together give 0.9 × 0.9 = 0.81 of the complexity.
        if (rumour) c *= 1 - RumourCut;
        return c;
    }

    /// <summary>The discount for the man's own practice.</summary>
    public static double PracticeFactor(SkillSet? skills, LabKind kind)
    {
        if (kind != LabKind.Own || skills is null) return 1;
        int rank = skills.LiveRank("manufacturing.research_practice");
        // Ranks 1, 2, 4 and 5 each take 4%, and rank 3 adds nothing, so rank 5 gives 0.84.
        int taken = (rank >= 1 ? 1 : 0) + (rank >= 2 ? 1 : 0)
            + (rank >= 4 ? 1 : 0) + (rank >= 5 ? 1 : 0);
        return 1 - PracticeCut * taken;
    }

    /// <summary>Wall-clock for a project on these (already-resolved) labs.</summary>
    public static LabPlan Plan(ResearchDef project, LabKind kind, int labs,
        SkillSet? skills, bool rumour, double researchHours = 2.0)
    {
        // Out-of-range counts still plan at least one lab and never more than MaxLabs.
        labs = Math.Clamp(labs, 1, MaxLabs);
        double complexity = Complexity(project, skills, rumour);
        double work = researchHours * Math.Pow(3.0, project.Tier) *
                      complexity * PracticeFactor(skills, kind)
                      * ReverseEngineering.WorkFactor(project, skills);
        // Labs speed work sublinearly: 6 labs divide it by 6^0.6 ≈ 2.93, not 6.
        if (labs > 1) work /= Math.Pow(labs, LabExponent);
        if (kind == LabKind.Own) work *= OwnTime;

        // WHOLE SECONDS, and Ceiling: rounding to the nearest could finish a
        // project EARLY.
        long seconds = (long)Math.Ceiling(work * 3600 - 1e-9);

        // Tier 1 costs 150 × 2.4 = 360 silver-ticks per lab-hour. Each tier multiplies this by
        // 2.4.
        double hourPerLab = LabHourBase * Math.Pow(LabHourGrowth, project.Tier);
        if (kind == LabKind.Own)
            hourPerLab *= OwnCost * (1.0 + (skills?.Stat("lab_running_cost") ?? 0));
        // Billed on the rounded-up seconds and per lab, so total cost grows as labs^0.4. Tier 1,
        // own site, one lab, complexity 1, zero stats: 4.2 h = 15120 s at 216 per hour gives 907.
        long cost = (long)Math.Round(hourPerLab * labs * seconds / 3600.0,
            MidpointRounding.AwayFromZero);

        return new LabPlan(kind, labs, seconds, cost, complexity, rumour);
    }

    /// <summary>The labs a man's own sites give a project: the best sites first,
    /// rated to the tier, at most what he is trained to run at once.</summary>
    public static int OwnLabsFor(IEnumerable<int> siteLevels, int tier, SkillSet? skills)
    {
        // Site levels outside 1..Levels.Count give null and are skipped, as are sites rated below
        // the tier.
        var capable = siteLevels.Select(Level).Where(l => l is not null && l.TierCap >= tier)
            .Select(l => l!.Labs).OrderByDescending(n => n).ToArray();
        if (capable.Length == 0) return 0;
        // Rank 2 lab operations lets two sites run at once, the two largest.
        int limit = skills is not null && skills.LiveRank("manufacturing.lab_operations") >= 2 ? 2 : 1;
        return Math.Min(MaxLabs, capable.Take(limit).Sum());
    }
}
