namespace So.Sim.Logistics;

/// <summary>
/// What it costs to have a damaged company repaired.
/// </summary>
public static class RepairPricing
{
    /// <summary>
    /// Cash per whole percent of damage at tier zero, and how much it grows per tier.
    /// </summary>
    public const double BasePerPercent = 15, Growth = 1.9;

    /// <summary>The rate per damaged percent at <paramref name="tier"/>.</summary>
    public static double PerPercent(int tier) => BasePerPercent * Math.Pow(Growth, Math.Max(0, tier));

    /// <summary>
    /// Damage as a percent of armour and hull together, clamped to 0..100.
    /// </summary>
    public static double DamagePercent(Combat.Defenses d, Combat.DefenseStats s)
    {
        // A max of zero or less returns 0, which avoids a division by zero. Armour or hull above
        // its max counts as no damage. For example, maxima of 100 and 300 with 50 and 250 left
        // give 100 / 400 = 25%. At tier 2 that costs 25 × 54.15 = 1353.75, which rounds up to
        // 1354.
        double max = s.ArmourMax + s.HullMax;
        return max <= 0 ? 0 : Math.Clamp((Math.Max(0, s.ArmourMax - d.Armour) + Math.Max(0, s.HullMax - d.Hull)) / max * 100, 0, 100);
    }

    /// <summary>
    /// What the facility charges: damaged percent times the rate, rounded UP, with an epsilon before
    /// the ceiling.
    /// </summary>
    public static long Cost(int tier, Combat.Defenses d, Combat.DefenseStats s)
        => (long)Math.Ceiling(DamagePercent(d, s) * PerPercent(tier) - 1e-9);

    /// <summary>
    /// What <paramref name="scrapTonnes"/> of scrap owes toward <paramref name="cost"/> at the price the
    /// dock already pays per tonne: as much of it as the cost will pay for, and the rest of the cost in
    /// cash. No scrap, or a cost that is not owed, pays nothing and owes all of it.
    /// </summary>
    public static (double Tonnes, long Cash) Split(long cost, double scrapTonnes, double scrapValue)
    {
        // A cost of zero or less, no scrap, or a scrap price of zero or less is settled in cash
        // only. A negative cost owes 0.
        if (cost <= 0 || scrapTonnes <= 1e-9 || scrapValue <= 0) return (0, Math.Max(0, cost));
        // Tonnes are capped so scrap never pays more than the cost. A cost of 1354 at 100 per
        // tonne uses 13.54 t of 20 t, so cash is 0. With 10 t, cash is 354. The epsilon stops an
        // exact cover from rounding up to 1.
        double tonnes = Math.Min(scrapTonnes, cost / scrapValue);
        return (tonnes, Math.Max(0, (long)Math.Ceiling(cost - tonnes * scrapValue - 1e-6)));
    }
}
