using So.Sim.Economy;
using So.Sim.Logistics;

namespace So.ClientCore;

/// <summary>The quotes the post form shows before a delivery is posted: what a board pays a
/// carrier for the run, and what the NPC haulers charge to carry the goods protected.</summary>
public static class PostHints
{
    /// <summary>A board's pay for a delivery over these jumps at a danger tier: the planner's
    /// ten minutes to undock and dock and twenty a jump, at the tier's paid rate.</summary>
    public static long BoardRate(int jumps, int tier)
        => (long)Math.Round((10 + 20 * Math.Max(0, jumps))
            * JobBoards.PaidRate[Math.Clamp(tier, 0, JobBoards.PaidRate.Length - 1)]
            * JobRules.KType(JobKind.Delivery, 0));

    /// <summary>The protected shipping fee for this quantity of a good over these jumps,
    /// declared at its catalogue price.</summary>
    public static long NpcFee(string item, double quantity, int jumps)
    {
        var commodity = EconomyCatalog.Default.Find(item);
        return ShippingRates.ProtectedFee(commodity?.Tier ?? "", quantity, jumps, (commodity?.Price ?? 0) * quantity);
    }
}
