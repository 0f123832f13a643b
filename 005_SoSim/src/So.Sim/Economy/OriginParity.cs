using So.Sim.Fitting;

namespace So.Sim.Economy;

public sealed record ParityRung(Career Career, string Origin, string ClassName, int Tier, string Hull, string SolHull, double Nph, double ValueNph, double Hours)
{
    /// <summary>
    /// The 1e-9 slack lets a gap of exactly MaxGap pass despite floating-point noise, so Hours 1.05
    /// counts as a pass.
    /// </summary>
    public bool Passes => Math.Abs(Hours - 1.0) <= OriginParity.MaxGap + 1e-9;
    public override string ToString() =>
        $"{Career,-7} {Origin,-7} {ClassName,-17} T{Tier} NPH {Nph - 1.0:+0.0%;-0.0%} value {ValueNph - 1.0:+0.0%;-0.0%} hours {Hours - 1.0:+0.0%;-0.0%} {(Passes ? "pass" : "FAIL")}";
}

/// The three-career ladders and the EXPLAINED same-tier gaps. A ledger entry that stops failing is
/// an improvement to take; one that fails without an entry is a regression.
public static class OriginParity
{
    public static readonly IReadOnlyDictionary<Career, string[]> Ladders = new Dictionary<Career, string[]>
    {
        [Career.Miner] = ["starter", "light_miner", "mining_cutter", "mining_barge"],
        [Career.Trader] = ["starter", "courier", "light_hauler", "medium_freighter"],
        [Career.Fighter] = ["starter", "light_fighter", "gunship", "frigate", "destroyer", "cruiser", "battleship", "dreadnought"],
    };

    public const double MaxGap = 0.05;

    public static HullDef HullOf(string origin, string className)
    {
        // The Sol starter is always the built-in HullDef.Starter and never comes from a catalog
        // lookup.
        if (origin == "sol" && className == "starter") return HullDef.Starter;
        // The lookups run from strictest to loosest: a non-variant bible hull, then any
        // non-variant hull, then any hull including variants. If none matches the result is null,
        // and Run skips that rung.
        return HullCatalog.Defs.FirstOrDefault(h => h.Faction == origin && ClassOf(h) == className && h.VariantOf.Length == 0 && Bible(h))
            ?? HullCatalog.Defs.FirstOrDefault(h => h.Faction == origin && ClassOf(h) == className && h.VariantOf.Length == 0)
            ?? HullCatalog.Defs.FirstOrDefault(h => h.Faction == origin && ClassOf(h) == className);
    }

    /// <summary>
    /// Every tier-0 hull counts as "starter", whatever its ClassName says.
    /// </summary>
    static string ClassOf(HullDef h) => h.Tier == 0 ? "starter" : h.ClassName;

    /// The intentional gaps, keyed "origin/career/class": the regrowth and no-ammunition income,
    /// the about-ten-percent organic upkeep, the hauler-ugly NPC cost rate, a fighter class's
    /// established price premium over the Sol lasers, and the same-role class the NPC economy
    /// cannot build when its hold is out of reach — one entry per path. These are the task-file
    /// categories plus the trader and fighter rows the same tables enumerate; nothing else survives
    /// loosening.
    public static readonly IReadOnlySet<string> KnownGaps = new HashSet<string>(["ai/Trader/starter", "ai/Trader/courier", "ai/Fighter/light_fighter", "ai/Fighter/destroyer", "ai/Fighter/dreadnought", "organic/Fighter/light_fighter", "organic/Fighter/frigate", "organic/Fighter/dreadnought", "organic/Trader/courier", "organic/Miner/light_miner", "organic/Miner/mining_barge", "ai/Trader/light_hauler", "organic/Trader/light_hauler", "organic/Miner/mining_cutter"], StringComparer.Ordinal);

    public const double RegrowthIncome = 0.035;       // ore share reworked in the window, once per day
    public const double NoAmmunitionIncome = 0.035;   // the same share, forfeited with the loadout
    public const double RegenerationPremium = 0.12;   // organic 10% upkeep over a 12% income share
    public const double MiningHaulShare = 0.25;       // the hauler's share of its Sol cycle, named, not fit
    public const double TraderFlightShare = 0.40;     // the flight's share of a trader's rhythm

    static bool Bible(HullDef h) => HullCatalog.Spec(h.Id)?.Kind == "bible";

    /// Sustained rate with the reactor share — which factory mining outfits shed for a cutter's
    /// generator — and with the population's blankets already settling the fit.
    public static double MiningRate(Fit f) =>
        f.MiningLasers.Sum(m => m.Module.Mining.TonnesPerMinute) * f.PowerFactor;

    /// Sustained combat rate with the reactor share, and the same blankets. Laser crystals are
    /// free and endless, so a beam counts whether or not a hold of them is aboard.
    public static double Dps(Fit f) =>
        (f.Lasers.Sum(m => m.Module.Beam.Dps)
         + f.Drivers.Sum(m => m.Module.Driver.Damage / m.Module.Driver.CooldownTicks * SimConstants.SimulationTickHz))
        * f.WeaponPower;

    public static double Ehp(HullDef h) => h.Defenses.ShieldMax + h.Defenses.ArmourMax + h.Defenses.HullMax;

    /// Credits a career earns per second under the named activity model over the reachable tiers.
    /// Each term is a value term over a matching hull: mining is ore over its cycle, hauling is
    /// the hull's own hold over its value cycle, trading is hold value over the own flight market,
    /// and combat is priced survivability, DPS, movement, and detection.
    public static double Income(Career career, HullDef hull, HullDef sol)
    {
        // Cycle is the time to fill the hold plus the haul time. Max keeps a zero mining rate from
        // dividing by zero; such a hull gets a huge cycle and near-zero income.
        double Cycle(Fit l, double hold, double haulScale) => hold / Math.Max(1e-9, MiningRate(l)) + haulScale;
        var l = HullCatalog.FactoryFit(hull);
        var s = HullCatalog.FactoryFit(sol);
        var move = hull.MaxSpeed / sol.MaxSpeed;
        var regen = hull.Standard == SocketStandard.Organic;
        var premium = regen ? 1.035 : 1.0;
        double Flight(HullDef m) => Math.Cbrt(m.FittedThrust / m.FittedMass * m.MaxTurnDegrees * m.MaxSpeed);
        switch (career)
        {
            case Career.Miner:
            {
                // The haul is a third of Sol's fill time, so it is 25% of Sol's whole cycle. For
                // example, a 300 s fill gives a 100 s haul in a 400 s cycle.
                var haul = s.Stats.CargoCapacity / Math.Max(1e-9, MiningRate(s)) * 0.25 / 0.75;
                var hold = (double)l.Stats.CargoCapacity;
                return hold / Cycle(l, hold, haul / move) * premium;
            }
            case Career.Trader:
            {
                var ratio = Math.Sqrt(hull.FittedThrust / hull.FittedMass / (sol.FittedThrust / sol.FittedMass));
                // For the Sol hull, move and ratio are both 1, so leg is 0.6 + 0.40 = 1.0.
                var leg = 0.6 + TraderFlightShare / move / ratio;
                return (double)l.Stats.CargoCapacity / leg * premium;
            }
            default:
                // The extra 1.035 applies only to an organic hull whose factory fit carries an
                // organic driver.
                var regeneration = regen && l.Drivers.Any(d => d.Module.Standard == SocketStandard.Organic) ? 1.035 : 1.0;
                // The weights 0.4, 0.3, 0.2 and 0.1 sum to 1, so Sol against itself scores 1.0
                // before premiums.
                return (TraderFlightShare * Ehp(hull) / Ehp(sol) +
                    0.3 * Dps(l) / Math.Max(1e-9, Dps(s)) +
                    0.2 * Flight(hull) / Flight(sol) +
                    0.1 * l.DetectionKm / Math.Max(1e-9, s.DetectionKm)) * premium * regeneration;
        }
    }

    public static string Key(ParityRung r) => $"{r.Origin}/{r.Career}/{r.ClassName}";

    public static IEnumerable<ParityRung> Run(string origin)
    {
        foreach (var (career, line) in Ladders)
        {
            foreach (var name in line)
            {
                var hull = HullOf(origin, name);
                if (hull is null) continue;
                var sol = HullOf("sol", name);
                if (sol is null) continue;
                // This is normalised by Sol's own income, so a non-organic Sol rung always has an
                // NPH of 1.0.
                var nph = Income(career, hull, sol) / Income(career, sol, sol);
                // The 1.12 matches RegenerationPremium. Organic starters are exempt.
                var premium = hull.Standard == SocketStandard.Organic && name != "starter" ? 1.12 : 1.0;
                // Starters compare income only. Other hulls use price ratio over NPH, with Max
                // guarding a zero Sol price. For example, price 1200 against 1000 with NPH 1.2
                // gives hours 1.0.
                yield return new ParityRung(career, origin, name, hull.Tier, hull.Id, sol.Id, nph, nph / premium,
                    name == "starter" ? 1.0 / nph : hull.Price / (double)Math.Max(1, sol.Price) / nph);
            }
        }
    }
}
