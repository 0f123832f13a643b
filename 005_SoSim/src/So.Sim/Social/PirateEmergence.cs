namespace So.Sim.Social;

/// <summary>
/// Piracy as an outcome: a pirate power that holds enough territory
/// makes gangs (one per <see cref="SystemsPerGang" /> systems held),
/// each named after the power's origin.
/// </summary>
public static class PirateEmergence
{
    /// <summary>The held-systems threshold at which a power exists.</summary>
    public const int PowerAt = 300;

    /// <summary>A gang per 50 systems its power holds.</summary>
    public const int SystemsPerGang = 50;

    /// <summary>The smallest gang roster.</summary>
    public const int GangMin = 5;

    /// <summary>The largest gang roster.</summary>
    public const int GangMax = 25;

    /// <summary>The nearest a seat stands to its origin, in jumps.</summary>
    public const int SeatMinJumps = 2;

    /// <summary>The farthest a seat stands from its origin, in jumps.</summary>
    public const int SeatMaxJumps = 10;

    /// <summary>The roll below which a gang takes the near band.</summary>
    public const int NearShare = 30;

    /// <summary>
    /// The middle band's width: rolls from NearShare up to NearShare + MiddleShare (30 + 55 = 85)
    /// take 61–250, which is the cutoff GangBand uses.
    /// </summary>
    public const int MiddleShare = 55;

    /// <summary>Whether a held count makes a power.</summary>
    public static bool GrowsPower(int held) => held >= PowerAt;

    /// <summary>The gangs a power's holdings make: one per
    /// <see cref="SystemsPerGang" /> systems held.</summary>
    public static int Gangs(int held) => held >= SystemsPerGang ? held / SystemsPerGang : 0;

    /// <summary>A gang's band by roll: below <see cref="NearShare" />
    /// 15–60, below 85 61–250, otherwise 251 upwards.</summary>
    public static (int Lo, int Hi) GangBand(int roll) =>
        roll >= NearShare ? (roll >= 85 ? (251, ushort.MaxValue) : (61, 250))
        : (15, 60);

    /// <summary>The marks a Sol-built power's name starts with.</summary>
    private static readonly string[] SolMarks = [
        "Rust", "Lantern", "Ninth", "Hollow", "Ledger", "Cold", "Tally",
        "Red", "Salvage", "Debt", "Brass", "Grey", "Long", "Night",
        "Broken", "Last", "Ash", "Iron", "Lean", "Dead"];

    /// <summary>The trade surnames a Sol-built power names itself for
    /// (Rust Hooks, Cold Knives).</summary>
    private static readonly string[] SolTrades = [
        "Hooks", "Knives", "Crows", "Collectors", "Wreckers", "Jackals",
        "Lamps", "Chains", "Tallymen", "Saints", "Ghosts", "Hounds",
        "Cutters", "Gaffers", "Bailiffs", "Breakers"];

    /// <summary>A gang's name, built from its origin: a Sol-built power
    /// takes a mark and a trade, an AI power names itself after a place,
    /// an organic power after a place too, and any other power gets a
    /// generated word in one of the minor forms. Unique within
    /// <paramref name="used" />.</summary>
    public static string GangName(string origin, ulong key,
        ISet<string> used)
    {
        // Both generators start from the same key, so a given origin and key always yield the same
        // first name. The Sol, AI and organic forms draw from this one, and the minor forms draw
        // from the other.
        var places = new SplitMix(key);
        var rng = new SplitMix(key);
        // The generators live outside the loop so each retry after a taken name draws fresh
        // values. The loop ends only on a name not yet in used, and a Sol power has 20 × 16 = 320
        // pairs to offer.
        string name;
        do
        {
            // Origins match by exact, case-sensitive string; any other origin takes a minor form.
            name = origin switch
            {
                "sol" => "the " + SolMarks[places.Next() % (ulong)SolMarks.Length] + " "
                    + SolTrades[places.Next() % (ulong)SolTrades.Length],
                "ai" => "the Strays of " + World.OriginRegions.PlaceName(ref places, true),
                "organic" => "the Unshared " + World.OriginRegions.PlaceName(ref places, false),
                _ => string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    MinorForms[rng.Next() % (ulong)MinorForms.Length], Strategy.CivNames.Word(ref rng)),
            };
        } while (!used.Add(name));
        // The returned name is already in used, added by the loop test.
        return name;
    }

    /// <summary>
    /// Each form is a composite format string with one {0} for the generated word; a literal brace
    /// would need doubling.
    /// </summary>
    private static readonly string[] MinorForms = [
        "the {0} Raiders", "the {0} Knives", "the {0} Reavers",
        "the Unbound {0}", "the {0} Wake", "the {0} Cutters"];
}

/// <summary>
/// A pirate gang's loot on a paid kill: a purse scaled from the system's
/// bounty and the gang's grade, paid under an hourly cap, and a seeded
/// chance of a mod prize.
/// </summary>
public static class PirateLoot
{
    /// <summary>The purse's share of the system's bounty.</summary>
    public const double PurseShare = 0.35;

    /// <summary>The purse's extra share per combat grade.</summary>
    public const double PursePerGrade = 0.10;

    /// <summary>The hour cap as a share of the system's hourly rate.</summary>
    public const double HourCapNph = 0.5;

    /// <summary>The fraction paid on whatever lies past the hour cap.</summary>
    public const double PastCapShare = 0.25;

    public const double ItemChance = 0.04;

    public const double ItemCap = 0.15;

    public const double HighEndChance = 0.008;

    public const double HighEndCap = 0.05;

    public const double BodyModChance = 0.0015;

    public const double BodyModCap = 0.01;

    /// <summary>The risk at which a gang rolls at base difficulty.</summary>
    public const double BaseRisk = 0.8;

    /// <summary>
    /// From this tier on, non-implant augments join the body-mod pool; below it only implants
    /// qualify.
    /// </summary>
    public const int DevelopmentFromTier = 4;

    /// <summary>The kill's purse, in credits: a share of the system's
    /// bounty, scaled by the gang's grade.</summary>
    public static long Purse(int tier, double kRisk, int grade) =>
        (long)Math.Round(PurseShare * LawRules.Bounty(tier, kRisk)
            * (1 + PursePerGrade * Math.Clamp(grade, 0, CombatGrades.Names.Length - 1)));

    /// <summary>The gang's hour cap on the prize: <see cref="HourCapNph" />
    /// of the system's hourly rate, never below the one purse.</summary>
    public static long HourCap(int tier, long purse) =>
        Math.Max((long)Math.Round(HourCapNph * Rates.Nph[Math.Clamp(tier, 0, 6)]), purse);

    /// <summary>The kill's payment: the share up to the hour cap in
    /// full, the rest past it at <see cref="PastCapShare" />.</summary>
    public static long Pay(long share, long paidThisHour, long cap)
    {
        // Non-positive shares pay nothing. This also keeps Clamp's upper bound at or above its
        // lower bound of 0, which Clamp requires.
        if (share <= 0) return 0;
        // Worked example: cap 1000, paidThisHour 800 and share 500 give full 200, plus 300 × 0.25
        // = 75 past the cap, for 275 in all. Once the hour is past its cap, full is 0.
        var full = Math.Clamp(cap - paidThisHour, 0, share);
        // Math.Round rounds halves to even, so a past-cap amount of 75.5 pays 76 and one of 74.5
        // pays 74.
        return full + (long)Math.Round((share - full) * PastCapShare);
    }

    /// <summary>The gang's level multiplier: 1 plus a half per grade.</summary>
    public static double Level(int grade) => 1 + 0.5 * Math.Clamp(grade, 0, CombatGrades.Names.Length - 1);

    /// <summary>The gang's difficulty: <c>kRisk / BaseRisk</c>, never
    /// below 1.</summary>
    public static double Difficulty(double kRisk) => Math.Max(1, kRisk / BaseRisk);

    /// <summary>The kill's prize chances from the pirate loot profile.</summary>
    public static (double Item, double HighEnd, double BodyMod) Chances(int tier, int grade, double kRisk)
    {
        // Builds the same profile as Roll, so the chances reported are the ones a roll is made
        // against.
        var chances = LootTable.ChancesFor(new LootProfile(LootSource.Pirate, tier, grade, kRisk));
        return (chances.Item, chances.HighEnd, chances.BodyMod);
    }

    /// <summary>A kill's prize seed: the victim's id mixed with the tick
    /// the kill resolved on.</summary>
    public static ulong Seed(uint victim, long tick) => SplitMix.Mix(victim, (ulong)tick, 0x504CUL);

    /// <summary>One roll of a kill's prize from its own seed.</summary>
    public static LootPrize Roll(ulong seed, int tier, int grade, double kRisk) =>
        LootTable.Roll(seed, new LootProfile(LootSource.Pirate, tier, grade, kRisk));

    /// <summary>The prize's tier: one above the system's for a high-end
    /// prize, clamped to 0..6.</summary>
    public static int ItemTier(LootPrize prize, int tier) =>
        Math.Clamp(prize == LootPrize.HighEnd ? tier + 1 : tier, 0, 6);

    /// <summary>The body-mod pool: augments that are items, at most a tier
    /// below the system's (at least tier 1), with non-implants only from
    /// <see cref="DevelopmentFromTier" />.</summary>
    public static IReadOnlyList<So.Sim.Augments.AugmentDef> BodyMods(int tier, Func<string, bool> isItem) =>
        tier <= 0 ? Array.Empty<So.Sim.Augments.AugmentDef>() : So.Sim.Augments.AugmentCatalog.All
            .Where(a => isItem(a.Id) && a.FamilyTier <= Math.Max(1, tier - 1)
                && (a.Kind == So.Sim.Augments.AugmentKind.Implant || tier >= DevelopmentFromTier))
            .ToArray();

    /// <summary>The kill's pick from a pool, from the same prize seed:
    /// one draw past the chance draw.</summary>
    public static T? Pick<T>(ulong seed, IReadOnlyList<T> pool) where T : class
    {
        // An empty pool gives null; this also guards the modulo, which would otherwise divide by
        // zero.
        if (pool.Count == 0) return null;
        var rng = new SplitMix(seed);
        // Discarding the first value puts the pick on the seed's second draw, apart from the value
        // the chance draw uses.
        rng.Next(); // the chance draw
        return pool[(int)(rng.Next() % (ulong)pool.Count)];
    }
}
