namespace So.Sim.Social;

/// <summary>
/// The tuning the social layer shares: the standing range, how doing things for a faction earns it, what losing
/// ships and contraband costs, and the price of amnesty. The <see cref="Level"/> ladder maps standing to levels.
/// </summary>
public static class StandingRules
{
    /// <summary>
    /// The floor sits well below Wanted's -6000 threshold, so standing can sink much further after
    /// a faction already ranks you Wanted.
    /// </summary>
    public const double Min = -20000;      // standing floor
    /// <summary>
    /// Chartered starts at 120000, so the ceiling leaves 30000 of headroom above the top level.
    /// </summary>
    public const double Max = 150000;      // standing ceiling

    /// <summary>How much of a faction's situation time in its space settles, and the hours a day that counts.</summary>
    public const double PresenceShare = 0.2, PresenceHoursPerDay = 4;

    /// <summary>Killing an enemy: the share of a faction's situation each kill moves, and how many kills a day count.</summary>
    public const double EnemyKillShare = 0.05;
    /// <summary>
    /// At the daily cap, 40 kills × 0.05 moves twice a faction's situation (2.0 shares).
    /// </summary>
    public const int EnemyKillsPerDay = 40;

    /// <summary>The standing the post-crossing introduction chips into every faction.</summary>
    public const double IntroChain = 200;

    // the level floors: below Amnesty you are Unwelcome, from Known up you are known
    public const double AmnestyPoints = -100, KnownPoints = 300;

    /// <summary>The most that reputation can take off prices, and the charge on a prohibited good.</summary>
    public const double DiscountCeiling = 0.2, ProhibitedExtra = -15;

    /// <summary><b>FR</b> — the mission reputation reward for a tier: 60 × 1.75^tier, tier clamped to 0-6.</summary>
    public static double FR(int tier) => 60 * Math.Pow(1.75, Math.Clamp(tier, 0, 6));

    /// <summary>The thresholds.</summary>
    public static StandingLevel Level(double points) => points switch
    {
        <= -6000 => StandingLevel.Wanted,
        < -1500 => StandingLevel.Barred,
        < AmnestyPoints => StandingLevel.Unwelcome,
        < KnownPoints => StandingLevel.Listed,
        < 2000 => StandingLevel.Known,
        < 12000 => StandingLevel.Trusted,
        < 45000 => StandingLevel.Bonded,
        < 120000 => StandingLevel.Sworn,
        _ => StandingLevel.Chartered,
    };

    /// <summary>The hardest mission tier a faction will talk you into, by where it ranks you (-1 below Listed).</summary>
    public static int MaxMissionTier(StandingLevel level) => level switch
    {
        StandingLevel.Listed => 1,
        StandingLevel.Known => 2,
        StandingLevel.Trusted => 3,
        StandingLevel.Bonded => 4,
        StandingLevel.Sworn => 5,
        StandingLevel.Chartered => 6,
        _ => -1,
    };

    /// <summary><b>k_rep</b> — the pay multiplier a standing earns: nothing up to Listed, then +4% a step to 20% at Chartered.</summary>
    public static double KRep(double points) => 1 + 0.04 * Math.Clamp((int)Level(points) - 4, 0, 5);

    /// <summary>The "rank" the shops and ledgers use: 0 up to Listed, then 1 (Known) up to 5 (Chartered).</summary>
    public static int Rank(StandingLevel level) => Math.Clamp((int)level - 4, 0, 5);

    /// <summary>Two percent of the price per rank (0/2/4/…/10%).</summary>
    public static double Discount(StandingLevel level) => 0.02 * Rank(level);

    /// <summary>Standing earned for a mission of this tier, <see cref="FR"/> per hour of its minutes.</summary>
    public static double MissionGain(int tier, double minutes) => FR(tier) * minutes / 60;

    /// <summary>Standing lost when a mission expires (its gain, at least 10) or is abandoned (half its gain).</summary>
    public static double ExpiredLoss(double gain) => -Math.Max(10, gain);
    /// <summary>
    /// Unlike ExpiredLoss there is no 10-point minimum, so a zero gain costs nothing when abandoned
    /// but -10 when expired. Example: tier 2 for 30 minutes gains 183.75 × 30 / 60 = 91.875, so
    /// expiring costs -91.875 and abandoning -45.9375.
    /// </summary>
    public static double AbandonedLoss(double gain) => -0.5 * gain;

    /// <summary>Standing lost for attacking a faction's ship: <see cref="FirstHit"/> for the first shot, <see cref="Destroyed"/> for a kill; both doubled against its core.</summary>
    public static double FirstHit(int targetTier, bool theirCore) => -0.5 * FR(targetTier) * (theirCore ? 2 : 1);
    /// <summary>
    /// Negative standing counts as zero, so the 3% term only matters for positive standing.
    /// Example: tier 3 gives FR = 321.5625 and 2 FR = 643.125. At standing 50000, 3% is 1500, which
    /// is larger, so the loss is -1500, or -3000 against the core. The 3% term overtakes 2 FR above
    /// 21437.5 standing.
    /// </summary>
    public static double Destroyed(int targetTier, double standing, bool theirCore) => -Math.Max(2 * FR(targetTier), 0.03 * Math.Max(0, standing)) * (theirCore ? 2 : 1);

    /// <summary>Standing lost for capturing a faction's ship: three FR, or 4% of a positive standing if that is more.</summary>
    public static double Captured(int targetTier, double standing) => -Math.Max(3 * FR(targetTier), 0.04 * Math.Max(0, standing));

    /// <summary>An <b>inspection fine</b> for contraband — a quarter of that tier's mission reward in standing.</summary>
    public static double ContrabandFound(int tier) => -0.25 * FR(tier);

    /// <summary>The protection bought per tier: 2% of its mission reward.</summary>
    public static double Protection(int tier) => 0.02 * FR(tier);

    /// <summary>What a faction's <i>amnesty</i> costs: the standing missing up to Amnesty's floor, in tier rewards, priced at half the tier's <see cref="Rates.Nph"/> rate, doubled for pirates.</summary>
    public static long AmnestyCost(double standing, int tier, FactionKind kind)
        => (long)Math.Ceiling(Math.Max(0, AmnestyPoints - standing) / FR(tier) * Rates.Nph[Math.Clamp(tier, 0, 6)] * 0.5 * (kind == FactionKind.Pirate ? 2 : 1));

    /// <summary>The cooldown after quitting a faction's charter before you can be chartered by a different one.</summary>
    public static readonly TimeSpan AllegianceCooldown = TimeSpan.FromDays(30);
}

/// <summary>
/// The per-tier rates <see cref="StandingRules.AmnestyCost"/> reads.
/// </summary>
public static class Rates
{
    /// <summary>The per-tier rates, tiers 0-6.</summary>
    public static readonly double[] Nph = [12000, 21000, 36750, 66150, 119070, 214330, 385790];
}
