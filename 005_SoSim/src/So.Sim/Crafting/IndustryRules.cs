using So.Sim.Fitting;
using So.Sim.Licences;
using So.Sim.Skills;

namespace So.Sim.Crafting;

/// <summary>
/// The hull industry's rules over the catalog's <see cref="IndustryDef"/>: which cell a kit or
/// a hull of a tier needs, how long assembly takes at a yard, and what a pattern, a slip and
/// commissioning cost.
/// </summary>
public static class IndustryRules
{
    public const string HullCell = "manufacturing.hull_assembly";
    public const string CapitalCell = "manufacturing.capital_shipwright";
    /// <summary>The skill stat that cuts hull assembly time.</summary>
    public const string HullTimeStat = "build_time_hull";

    private static IndustryDef Industry => CraftingCatalog.Default.Industry;

    /// <summary>The cell and rank a kit (or a hull) of this tier needs, or null when the
    /// character holds it: kits need hull assembly one rank under the tier, hulls the tier
    /// itself, and hulls of tier five and up the capital shipwright.</summary>
    public static (string Skill, int Rank)? HullCellFor(int tier, SkillSet? skills, bool kit)
    {
        var (cell, rank) = kit ? (HullCell, tier - 1)
            : tier >= 5 ? (CapitalCell, tier - 4)
            : (HullCell, tier);
        rank = Math.Min(rank, 5);
        if (rank <= 0) return null;
        return (skills?.LiveRank(cell) ?? 0) >= rank ? null : (cell, rank);
    }

    public static bool KitAllowed(int tier, SkillSet? skills) => HullCellFor(tier, skills, true) is null;

    public static bool HullAllowed(int tier, SkillSet? skills) => HullCellFor(tier, skills, false) is null;

    /// <summary>The square root of the hull's class K (1 for no hull or no class).</summary>
    public static double RootK(RecipeDef r)
    {
        if (r.Hull.Length == 0 || Hulls.Find(r.Hull) is not { } hull) return 1;
        return Math.Sqrt(Math.Max(0, HullCatalog.ClassK.GetValueOrDefault(hull.ClassName, 1.0)));
    }

    /// <summary>A hull's recipe pattern: the pattern share of its price, for tiers up to the pattern tier.</summary>
    public static long PatternPrice(HullDef hull) =>
        hull.Tier < 1 || hull.Tier > Industry.PatternMaxTier || hull.Price <= 0 ? 0
            : (long)Math.Round(hull.Price * Industry.PatternShare, MidpointRounding.AwayFromZero);

    /// <summary>What commissioning one built hull costs: its share of the price from its tier on.</summary>
    public static long CommissioningFee(HullDef hull) =>
        hull.Tier < Industry.CommissioningFromTier || hull.Price <= 0 ? 0
            : (long)Math.Round(hull.Price * Industry.CommissioningShare, MidpointRounding.AwayFromZero);

    /// <summary>A slip's rent over an assembly: the hourly rent, times its factor per tier above one.</summary>
    public static long SlipRent(int tier, long seconds) =>
        (long)Math.Round(Industry.SlipRent * Math.Pow(Industry.SlipRentFactor, Math.Max(0, tier - 1))
            * seconds / 3600.0, MidpointRounding.AwayFromZero);

    /// <summary>Hull assembly at a yard: the recipe's time by its class, over the yard's speed,
    /// cut by the assembly skill up to the hull bonus cap.</summary>
    public static long AssemblySeconds(RecipeDef r, HullFacility facility, SkillSet? skills, int runs)
    {
        double speed = Industry.Facility(facility)?.Speed ?? 1;
        double cut = Math.Clamp(-(skills?.Stat(HullTimeStat) ?? 0), 0, Industry.HullBonusCap);
        return (long)Math.Ceiling(r.Seconds * Math.Max(1, runs) * RootK(r) * (1 - cut) / speed - 1e-9);
    }

    /// <summary>Kit steps at the context's kit speed.</summary>
    public static long KitSeconds(RecipeDef r, int runs, double kitSpeed, SkillSet? skills, HullFamily? family) =>
        (long)Math.Ceiling(r.Seconds * Math.Max(1, runs) / Math.Max(0.01, kitSpeed) - 1e-9);

    /// <summary>Every other step at owned speed: the catalog's craft time after skills.</summary>
    public static long CargoSeconds(CraftingCatalog c, RecipeDef r, int runs, SkillSet? skills, HullFamily? family) =>
        c.CraftSeconds(r, runs, skills);
}

/// <summary>
/// The module production lines: a module recipe above tier one needs systems fabrication one
/// rank under its tier; cheap substitutes trim a module's inputs.
/// </summary>
public static class ModuleLines
{
    public const string LineCell = "manufacturing.systems_fab";
    /// <summary>The input share each rank of cheap substitutes saves on a module.</summary>
    public const double SubstituteShare = 0.02;

    /// <summary>The cell and rank a recipe's module line needs, or null when it needs none the character lacks.</summary>
    public static (string Skill, int Rank)? Missing(RecipeDef r, SkillSet? skills)
    {
        if (!r.Module || r.Recycle) return null;
        int rank = Math.Min(5, r.Tier - 1);
        if (rank <= 0) return null;
        return (skills?.LiveRank(LineCell) ?? 0) >= rank ? null : (LineCell, rank);
    }

    public static bool Allowed(RecipeDef r, SkillSet? skills) => Missing(r, skills) is null;

    /// <summary>Runs one order may hold: the catalog's cap; a rig job one.</summary>
    public static int RunCap(RecipeDef r, SkillSet? skills, CraftingCatalog c) =>
        CraftingCatalog.IsRigJob(r.Id) ? 1 : c.MaxRuns;

    /// <summary>A module's inputs after cheap substitutes.</summary>
    public static double InputFactor(RecipeDef r, SkillSet? skills) =>
        r.Module && !r.Recycle ? 1 - SubstituteShare * (skills?.LiveRank(RigsDef.CheapSubstitutesId) ?? 0) : 1;

    /// <summary>A module job's time after its line: the build time cap keeps the cut within
    /// <see cref="CraftingCatalog.ModuleBuildCap"/>.</summary>
    public static double TimeFactor(RecipeDef r, SkillSet? skills, CraftingCatalog c) =>
        r.Module && skills is not null
            ? 1 - Math.Min(CraftingCatalog.ModuleBuildCap, SubstituteShare * skills.LiveRank(LineCell))
            : 1;
}
