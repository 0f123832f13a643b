using System;
using System.Linq;

namespace So.Sim.Economy;

/// <summary>The §5.2 capacity-upgrade ladder rule, one home: hull tier 1 = step 0
/// (no addition), the ×3.5 rule compounding per hangar-upgrade step,
/// desirability scaling the whole ladder. Pure constants and arithmetic, so
/// every site prices the same number.</summary>
public static class HangarRules
{
    /// <summary>The ladder's base price before desirability.</summary>
    public const long BasePrice = 4000;

    /// <summary>The tier rule's factor, compounded per step.</summary>
    public const double StepFactor = 3.5;

    /// <summary>The ladder's top step (tier 6).</summary>
    public const int MaxStep = 5;

    /// <summary>Hull tier → ladder step: tier 1 reads as step 0.</summary>
    public static int StepFor(int hullTier)
        => Math.Clamp(hullTier - 1, 0, MaxStep);

    /// <summary>Ladder step → hull tier (for the cap reason line).</summary>
    public static int MaxTier(int step) => Math.Clamp(step, 0, MaxStep) + 1;

    /// <summary>§5.2 desirability by the market's class, a quarter more at the
    /// core, held between 0.6 and 2.5.</summary>
    public static double Desirability(MarketClass cls, bool solCore)
    {
        // This multiplies the whole ladder. At a Hub (1.5), step 2 prices 4000×3.5²×1.5 = 73500.
        var desirability = cls switch
        {
            MarketClass.Outpost => 0.6,
            MarketClass.Colony => 0.8,
            MarketClass.Port => 1,
            MarketClass.Hub => 1.5,
            _ => 2,
        };
        // At the core, the top class reaches exactly 2×1.25 = 2.5 and an Outpost 0.75. The clamp
        // only bounds these to the 0.6–2.5 range.
        return Math.Clamp(solCore ? desirability * 1.25 : desirability, 0.6, 2.5);
    }

    /// <summary>§5.2 highest ladder step by market class: 2 at outposts and
    /// colonies, 3 at ports, 4 at hubs, 5 above.</summary>
    public static int MaxStepAt(MarketClass cls) => cls switch
    {
        MarketClass.Outpost or MarketClass.Colony => 2,
        MarketClass.Port => 3,
        MarketClass.Hub => 4,
        _ => 5, // core row
    };

    /// <summary>One step's build price: the base compounding by the step factor
    /// per rung, times desirability, rounded half away from zero.</summary>
    public static long Price(int step, double desirability)
        => (long)Math.Round(BasePrice * Math.Pow(StepFactor, Math.Clamp(step, 0, MaxStep)) * desirability,
            MidpointRounding.AwayFromZero);

    /// <summary>The upgrade's one-time charge: the price difference between the
    /// current step and the picked one. Only upgrades charge; a negative current
    /// step counts as nothing built.</summary>
    public static long UpgradeCost(int current, int step, double desirability)
        => step > current
            ? Price(step, desirability) - (current < 0 ? 0 : Price(current, desirability))
            : 0;
}
