namespace So.Sim.Territory;

/// <summary>
/// What a holding costs to keep on (§210's own option B).
///
/// The occupier's upkeep rides the same budget as its garrison's wages, furnishings and
/// consumables: a body whose sector cannot pay goes into owner-arrears, and every holding
/// it owns is read as lapsed - free to take on disputed terms. Hostile ownership borne now
/// costs real money; ownerless valuable controlled space slowly carries its own control
/// cost; the empire's decline leaves its periphery falling first.
///
/// One rate, anchored to optimisation/balance.md's motivating case: a player's own second
/// location is 29,770 per week.
/// </summary>
public static class HoldingsUpkeep
{
    /// <summary>Per planet, per week.</summary>
    public const double PerPlanetWeek = 29_770.0;

    /// <summary>
    /// Seconds in a week, 7 × 86,400, the divisor that turns a weekly rate into a per-second one.
    /// </summary>
    public const double Week = 604_800.0;

    /// <summary>
    /// Weekly cost per planet for a holding counted among <paramref name="blocPlanets"/>
    /// (the systems of its bloc or faction): 29,770 alone, about 45,120 where there are
    /// eight, 59,540 where there are thirty-two. Growing sublinearly - a denser sector
    /// never makes its holdings proportionally dearer than the same spread thinner.
    /// </summary>
    public static double PerPlanet(int blocPlanets)
        => PerPlanetWeek * Math.Pow(Math.Max(1, blocPlanets), 0.2);

    /// <summary>The bill for one sector over <paramref name="seconds"/>.</summary>
    public static double Owed(int blocPlanets, double seconds)
        => PerPlanet(blocPlanets) * Math.Max(0.0, seconds) / Week;

    /// <summary>
    /// Charge the sector's upkeep against its own budget. Whatever the budget cannot meet
    /// is arrears - repaid ahead of nothing, so a sector climbing out of debt keeps paying
    /// what it owes before it spends on arms again. Returns what is left to spend and the
    /// arrears now owed.
    /// </summary>
    public static (double Spendable, double Arrears) Charge(double budget, double arrears, double owed)
    {
        // Old arrears are folded into the same total as the new bill, so nothing is left to spend
        // until both are met. A negative bill counts as nothing.
        var total = arrears + Math.Max(0, owed);
        // A negative budget pays nothing and is handed back unchanged as the spendable amount.
        var paid = Math.Min(Math.Max(0, budget), total);
        // Example: budget 100, arrears 30, owed 90 gives a total of 120 and pays 100, leaving 0 to
        // spend and 20 in arrears.
        return (budget - paid, total - paid);
    }
}
