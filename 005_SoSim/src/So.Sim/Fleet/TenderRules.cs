namespace So.Sim.Fleet;

using So.Sim.Combat;
using So.Sim.Skills;

/// <summary>The Tender Operations rules: the skill sets whether and how fast a berthed tender repairs fleet members, and how
/// much scrap a repair costs.</summary>
public static class TenderRules
{
    public const string TenderOperationsId = "leadership.tender_operations";
    public const double BerthReach = 1000;          // a berthed tender works directly on a member at reach
    /// <summary>
    /// For example, 1000 points cost 1000 / 200 = 5 tonnes, or 4.5 at rank 2.
    /// </summary>
    public const double PointsPerScrapTonne = 200;  // repair points one tonne of scrap buys

    /// <summary>The tender's repair rate as a FRACTION of full herd-ship capacity per minute (0 = no operations specialist).
    /// The skill's berth_repair_rate stat when set, else the trivial 0.02 (≈ 50 minutes per full capacity).</summary>
    public static double RatePerMinute(SkillSet skills)
    {
        // Null skills or a rank below 1 yields 0, the no-specialist rate.
        if ((skills?.LiveRank(TenderOperationsId) ?? 0) < 1) return 0;
        // Skills cannot be null here, because the rank check above already returned for null
        // skills.
        double r = skills!.Stat("berth_repair_rate");
        // A stat of zero or below falls back to 0.02, i.e. 1 / 0.02 = 50 minutes to restore a full
        // capacity.
        return r > 0 ? r : 0.02;
    }
    /// <summary>Repair points → scrap tonnes. Rank 2 of Tender Operations needs 10% less scrap.</summary>
    public static double ScrapFor(double points, SkillSet skills) =>
        Math.Max(0, points) / PointsPerScrapTonne * ((skills?.LiveRank(TenderOperationsId) ?? 0) >= 2 ? 0.9 : 1.0);

    /// <summary>One repair tick on a berthed member: armour first (cheap up front, DEFENSES.md), hull after. Returns the spend.</summary>
    public static (Defenses Def, double Spent) Repair(Defenses d, DefenseStats s, double rate, double scrapPoints)
    {
        double cap = s.ArmourMax + s.HullMax;
        // Capacity counts armour and hull together. ArmourMax 300, HullMax 700 and rate 0.02 give
        // up to 20 points, capped by the scrap points on hand. Negative scrap counts as none.
        double spend = Math.Min(rate * cap, Math.Max(0, scrapPoints));
        // A destroyed hull (≤ 0) gets nothing, and a spend under 1e-9 is treated as none.
        if (spend <= 1e-9 || d.Hull <= 0) return (d, 0);
        // Armour takes the budget first, and hull gets only what armour could not absorb.
        double toArmour = Math.Min(spend, Math.Max(0, s.ArmourMax - d.Armour));
        double toHull = Math.Min(spend - toArmour, Math.Max(0, s.HullMax - d.Hull));
        // The reported spend is what was applied. It can be less than the budget when armour and
        // hull are near full.
        return (d with { Armour = d.Armour + toArmour, Hull = d.Hull + toHull }, toArmour + toHull);
    }
}
