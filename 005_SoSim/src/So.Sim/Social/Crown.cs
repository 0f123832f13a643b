using System.Linq;
using System.Numerics;
using So.Sim.Colonies;
using So.Sim.Mining;
using So.Sim.World;
namespace So.Sim.Social;
/// Crown v1 (11): the crown — the founder's word across the line, recorded once. The balance
/// lives in code next to its consumers, like SocialDoc and CollectiveRules.
public sealed class CrownPledge
{
    /// <summary>
    /// The star system this pledge covers.
    /// </summary>
    public uint System { get; set; }
    public uint Body { get; set; }
    /// <summary>
    /// The account pledged to this holding.
    /// </summary>
    public Guid Holder { get; set; }
    public bool Patrols { get; set; }
    /// <summary>
    /// PatrolDue counts from this time, so a new patrol is due only after PatrolBuildHours have
    /// passed since it.
    /// </summary>
    public DateTimeOffset PatrolBuiltAt { get; set; }
}

public static class CrownLaw
{
    /// One ladder, two steps, no third door (H21): money steps, fleet steps, the third is Lead.
    public static bool Holds(AllianceState al, Guid account, Portfolio p)
    {
        var m = al.Find(account);
        // A Leader holds every portfolio. Anyone else needs every bit of p in their mask. Treasury
        // also opens to any role that MaySpend allows. An account not found in the alliance never
        // holds anything.
        return m is not null && (m.Role == AllianceRole.Leader || (m.Portfolios & p) == p
            || (p == Portfolio.Treasury && AllianceRules.MaySpend(m.Role, al.OfficersMaySpend)));
    }

    /// <summary>
    /// The alliance's own levy, or the default when it has none, kept within 0..LevyCap. For
    /// example, a levy of 0.5 with a cap of 0.3 gives 0.3, and a negative levy gives 0.
    /// </summary>
    public static double Levy(EmpireState e, EmpireRules r) => Math.Clamp(e.Levy ?? r.LevyDefault, 0, r.LevyCap);

    /// The fee split: `holderCut` is what the OWNER pays the holder, of which `levy` share is the
    /// alliance's — floored, so a small payment rounds to zero, never negative.
    public static long FeeLevy(long fee, long holderCut, double levy)
        => fee > 0 && holderCut > 0 && levy > 0 ? Math.Min(holderCut, (long)Math.Floor(holderCut * Math.Clamp(levy, 0, 1) + 1e-9)) : 0;

    /// The operation tax: the alliance takes ActivityFee of every prosperous day's income into
    /// the fund, capped.
    public static long OperationLevy(long income, double levy, EmpireRules r)
        => income > 0 && levy > 0 ? (long)Math.Floor(income * Math.Clamp(levy, 0, r.LevyCap) * Math.Clamp(r.ActivityFee, 0, 1) + 1e-9) : 0;

    /// True when this patrol is DUE: pledged, under strength, and funded.
    public static bool PatrolDue(CrownPledge p, int alive, long fund, DateTimeOffset now, EmpireRules r)
        => p.Patrols && alive < r.PatrolsPerHolding && fund >= r.PatrolCost
            && now - p.PatrolBuiltAt >= TimeSpan.FromHours(r.PatrolBuildHours);
}
