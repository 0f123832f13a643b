namespace So.Sim.History;

using System.Text.Json.Serialization;
using So.Catalog;
using So.Sim.Crafting;
using So.Sim.Economy;
using So.Sim.Encounters;
using So.Sim.Social;

/// <summary>Someone who cared about a developing world, and for what.</summary>
public sealed class Patron
{
    /// <summary>
    /// Identity for lookups. PatronOf, LiberatorOf and GiftWaitMs match on this, never on Name.
    /// </summary>
    public Guid Account { get; set; }
    public string Name { get; set; } = "";

    /// <summary>Game millis when this patronage began.</summary>
    public long SinceMs { get; set; }
    /// <summary>
    /// Lapse counts the sixty days from the later of this and SinceMs.
    /// </summary>
    public long LastVisitMs { get; set; }
    /// <summary>
    /// Zero means no gift yet, and GiftWaitMs then reports no wait.
    /// </summary>
    public long LastGiftMs { get; set; }

    /// <summary>The one donation behind this place.</summary>
    public double Donated { get; set; }

    /// <summary>Holds the novice place, taken by a small hull once the full places were filled.</summary>
    public bool Novice { get; set; }
}

/// <summary>A world's political relationship with the players.</summary>
public sealed class WorldTies
{
    public int SpeciesId { get; set; }

    // --- Domination ---------------------------------------------------------

    public Guid Ruler { get; set; }
    public long RuledSinceMs { get; set; }
    /// <summary>
    /// Guid.Empty marks an unruled world, so Unseat ends a rule by clearing Ruler to it.
    /// </summary>
    public bool Ruled => Ruler != Guid.Empty;

    /// <summary>Ruler's name for the interface.</summary>
    public string RulerName { get; set; } = "";

    /// <summary>The ruler withholds technology to keep the world primitive.</summary>
    public bool Frozen { get; set; }

    /// <summary>Accrued tribute, capped at seven days' worth.</summary>
    public double Tribute { get; set; }
    /// <summary>
    /// When tribute was last counted. Accrue moves it to nowMs on every call, ruled or not.
    /// </summary>
    public long TributeAtMs { get; set; }

    /// <summary>Stages owed to the world, counted back from the highest stage seen.</summary>
    public int TechOwed { get; set; }

    /// <summary>Everyone who has given here; each gives once.</summary>
    public List<Guid> Donors { get; set; } = [];

    /// <summary>Former rulers who lost this world to liberation.</summary>
    public List<Guid> KillOnSight { get; set; } = [];

    /// <summary>When a liberation reward was last paid, per liberator.</summary>
    public Dictionary<Guid, long> LiberationPaid { get; set; } = [];

    // --- Development --------------------------------------------------------

    public double FreedGoods { get; set; }

    /// <summary>How many times this world has been freed.</summary>
    public int Liberations { get; set; }

    /// <summary>From 0 to 1; grows with donations.</summary>
    public double Prosperity { get; set; }

    /// <summary>The highest stage this world has been seen to reach.</summary>
    public int StageSeen { get; set; }

    public bool Awakened { get; set; }

    // --- Patronage places (the pace multiplier) -----------------------------

    public List<Patron> Patrons { get; set; } = [];

    // --- Liberations ----------------------------------------------------------

    /// <summary>Everyone who freed this world.</summary>
    public List<Patron> Liberators { get; set; } = [];

    public Patron? PatronOf(Guid account) => Patrons.FirstOrDefault(p => p.Account == account);
    /// <summary>
    /// Honour relies on this to keep one liberator entry per account.
    /// </summary>
    public Patron? LiberatorOf(Guid account) => Liberators.FirstOrDefault(p => p.Account == account);
}

/// <summary>Developing-worlds rules.</summary>
public static class DevelopingWorlds
{
    // --- Patronage ------------------------------------------------------------

    /// <summary>Full patron places; a small hull may also take the novice place.</summary>
    public const int PatronPlaces = 2;
    /// <summary>
    /// The novice place is taken only once both full places are filled, and only by a hull of
    /// NoviceHullTier or below.
    /// </summary>
    public const int NovicePlaces = 1;

    /// <summary>Tier 2 or less: the ordinary starting and early expedition chassis.</summary>
    public const int NoviceHullTier = 2;
    /// <summary>
    /// Counted from the later of SinceMs and LastVisitMs; see Lapse.
    /// </summary>
    public const int LapseDays = 60;
    /// <summary>
    /// One gift per account across every world, not per world; see GiftWaitMs.
    /// </summary>
    public const int GiftDays = 7;

    // --- Favor ----------------------------------------------------------------

    /// <summary>Smallest gift that counts, and the most of a stage one donation can move.</summary>
    public const double MinDonation = 2_500;
    /// <summary>
    /// Example: 2,500 against a 20,000 bill would be 12.5 per cent, so it is held to 10.
    /// </summary>
    public const double MaxDonationProgress = 0.10;

    // --- Liberation -------------------------------------------------------------

    /// <summary>Five per cent of the ruler's appraised estate...</summary>
    public const double LiberationShare = 0.05;

    /// <summary>...or thirty hours of the liberator's top-tier wage, whichever is less.</summary>
    public const double LiberationNphHours = 30.0;
    /// <summary>
    /// At exactly 90 days a new payment is allowed, since LiberationPays tests with &gt;=.
    /// </summary>
    public const int LiberationDays = 90;

    public const double PlatformAppraisal = 250_000;
    public const int ObserveCooldownSeconds = 60;
    public const double ObserveRange = 3_000;

    /// <summary>Tribute accrues for up to seven days, then stops.</summary>
    public const double TributeCapDays = 7.0;
    /// <summary>
    /// Day counts here are int, so multiplying them by this long keeps the arithmetic in long.
    /// </summary>
    public const long DayMs = 86_400_000;

    public const string TributeItem = "ore.iron";

    public const long ReturnVisitMs = DayMs;
    public const double UntouchedPace = 0.10;

    public const long InteractCooldownMs = 10 * 60_000;

    public const double LiberatorDiscount = 0.05;

    public const double DiscountCeiling = 0.10;

    /// <summary>
    /// Orbital and later are not primitive, and CanDonate refuses them.
    /// </summary>
    public static bool Primitive(Stage s) => s < Stage.Orbital;

    /// <summary>Can this world be dominated at all?</summary>
    public static bool Receptive(Stage s) => s <= Stage.PreIndustrial;

    /// <summary>Plain-language stage names for the interface.</summary>
    public static string StageName(Stage s) => s switch
    {
        Stage.StoneAge => "Stone Age",
        Stage.Farming => "Farming and metal",
        Stage.PreIndustrial => "Pre-industrial",
        Stage.Industrial => "Industrial",
        Stage.Electric => "Electric",
        Stage.Computing => "Computing",
        Stage.Orbital => "Orbital",
        Stage.Spacefaring => "Spacefaring",
        _ => "Minor power",
    };

    public static string Markers(Stage s) => s switch
    {
        Stage.StoneAge => "night-side fires",
        Stage.Farming => "fields and smoke",
        Stage.PreIndustrial => "cities, roads and sails",
        Stage.Industrial => "smog and rail lines",
        Stage.Electric => "city lights and radio leakage",
        Stage.Computing => "satellites and dense transmissions",
        Stage.Orbital => "stations and a port",
        _ => "ports and patrols",
    };

    /// <summary>The goods basket a world of this stage can use.</summary>
    public static IReadOnlyList<string> Needs(Stage s) => s switch
    {
        Stage.StoneAge => ["good.seed_stock", "good.food", "good.medical_supplies", "good.clean_water"],
        Stage.Farming => ["good.seed_stock", "good.medical_supplies", "good.textiles", "good.household_goods"],
        Stage.PreIndustrial => ["good.machine_parts", "good.medical_supplies", "good.industrial_chemicals", "good.household_goods"],
        Stage.Industrial => ["good.machine_parts", "good.industrial_chemicals", "good.medical_supplies"],
        Stage.Electric => ["good.machine_parts", "good.consumer_electronics", "good.medical_supplies"],
        Stage.Computing => ["good.consumer_electronics", "good.precision_clocks", "good.data_cartridges", "good.machine_parts"],
        _ => [],
    };

    /// <summary>The value of goods that carries a world through a stage: twenty thousand,
    /// growing fifty per cent each stage.</summary>
    public static double StageBill(Stage s)
    {
        var value = 20_000.0;
        // Stage value n gives 20,000 × 1.5^(n−1). For example, n = 3 gives 45,000. Values of 1 or
        // less leave 20,000.
        for (var i = 1; i < (int)s; i++) value *= 1.5;
        return value;
    }

    /// <summary>How much of the way one donation moves a world through its stage, capped at
    /// <see cref="MaxDonationProgress"/>.</summary>
    public static double DonationProgress(Stage s, double value) => Math.Min(MaxDonationProgress, value / StageBill(s));

    /// <summary>Patrons multiply a world's development pace: half again for each full place.</summary>
    public static double PatronPace(int patrons) => 1.0 + 0.5 * Math.Clamp(patrons, 0, PatronPlaces);

    /// <summary>The prosperity a world has for its stage alone, up to one half.</summary>
    public static double BaseProsperity(Stage s) => Math.Clamp(((int)s - 1) / 6.0, 0.0, 1.0) * 0.5;

    /// <summary>
    /// Six a day per stage value, so the seven-day cap is 42 times it. Stage value 3 accrues 18 a
    /// day, up to 126.
    /// </summary>
    public static double TributePerDay(Stage s) => 6.0 * (int)s;

    /// <summary>What a world hands its patrons as a gift.</summary>
    public static string GiftItem(Stage s) => s switch
    {
        <= Stage.Farming => "good.textiles",
        Stage.PreIndustrial => "good.spirits",
        _ => "good.household_goods",
    };

    /// <summary>The gift's value: a quarter of an hour's wage at this tier, up to the whole of it
    /// with prosperity.</summary>
    public static double GiftValue(int tier, double prosperity)
        => Rates.Nph[Math.Clamp(tier, 0, 6)] * (0.25 + 0.75 * Math.Clamp(prosperity, 0.0, 1.0));

    /// <summary>Capped at five per cent of the appraised estate and at thirty hours of wage.</summary>
    public static long LiberationReward(double appraisal, int topTier)
        => (long)Math.Round(Math.Min(LiberationShare * Math.Max(0.0, appraisal),
            LiberationNphHours * Rates.Nph[Math.Clamp(topTier, 0, 6)]));

    /// <summary>For the acceptance dialog; one source of the wording.</summary>
    public static IReadOnlyList<string> DominationWarnings(string people, string world) =>
    [
        $"You are enslaving the population of {world} ({people}). They will worship you as a god and work for you.",
        "You must defend it: you pay for its defenses, and anyone may come to free it.",
        "If it is ever liberated you become permanently kill-on-sight in this system. No reputation work or later reconquest clears it.",
        "You receive the world's mining output, and as it develops its technology (as blueprints once you reach Working comprehension of its language).",
        "Patron benefits here pause while the world is enslaved. You may freeze it (withhold technology) at no cost to keep it primitive.",
    ];

    /// <summary>For the donation dialog; one source of the wording.</summary>
    public static IReadOnlyList<string> DonationPreview(string world, Stage s, double value, bool earnsPlace) =>
    [
        $"Give goods worth {value:N0} cr to the people of {world} ({StageName(s)}).",
        $"It moves them {DonationProgress(s, value):P0} of the way through their stage"
            + (earnsPlace ? ", and earns you a patron place: they develop faster while they have patrons." : "."),
        "Favor brings no title and no routine income: occasional gifts on return visits, growing with their prosperity. Your place lapses after 60 days without a visit.",
        "This is your one donation to this world.",
    ];

    /// <summary>Drops patrons who have not visited for <see cref="LapseDays"/>; returns how many.</summary>
    public static int Lapse(WorldTies w, long nowMs)
        => w.Patrons.RemoveAll(p => nowMs - Math.Max(p.SinceMs, p.LastVisitMs) > LapseDays * DayMs);

    /// <summary>
    /// &amp;&amp; binds tighter than ||. A free full place admits any hull; the novice place admits
    /// only small hulls.
    /// </summary>
    public static bool HasPlace(WorldTies w, int hullTier)
    {
        var full = w.Patrons.Count(p => !p.Novice);
        var novices = w.Patrons.Count(p => p.Novice);
        return full < PatronPlaces || hullTier <= NoviceHullTier && novices < NovicePlaces;
    }

    /// <summary>
    /// The order decides which refusal is reported. A kill-on-sight account hears that first, even
    /// on an enslaved or non-primitive world, and an unneeded good is NotNeeded whatever its value.
    /// </summary>
    public static WorldRefusal CanDonate(WorldTies w, Guid account, Stage stage, string item, double value)
    {
        if (w.KillOnSight.Contains(account)) return WorldRefusal.KillOnSight;
        if (!Primitive(stage)) return WorldRefusal.NotPrimitive;
        if (w.Ruled) return WorldRefusal.Enslaved;
        if (w.Donors.Contains(account)) return WorldRefusal.AlreadyDonated;
        if (!Needs(stage).Contains(item)) return WorldRefusal.NotNeeded;
        if (value < MinDonation) return WorldRefusal.TooSmall;
        return WorldRefusal.None;
    }

    /// <summary>Records the donation and raises prosperity; returns the new patron place, or null
    /// when none is held.</summary>
    public static Patron? Donate(WorldTies w, Guid account, string name, Stage stage, double value, int hullTier, long nowMs,
        bool mayHold = true)
    {
        // The donor is recorded even when no place follows, so this account cannot give here
        // again. None of the CanDonate refusals are re-tested here.
        w.Donors.Add(account);
        // Prosperity first rises to the stage's base, then gains half the donation's share of the
        // bill. Example: prosperity 0 at stage value 3 (base 1/6), and 4,500 against 45,000, gives
        // 0.1667 + 0.05 = 0.2167.
        w.Prosperity = Math.Clamp(Math.Max(w.Prosperity, BaseProsperity(stage)) + 0.5 * value / StageBill(stage), 0.0, 1.0);
        // With mayHold false the gift is recorded, but no place is granted.
        if (!mayHold || !HasPlace(w, hullTier)) return null;
        // Full places fill first. When they are all taken, HasPlace has already allowed the novice
        // place.
        var novice = w.Patrons.Count(p => !p.Novice) >= PatronPlaces;
        var patron = new Patron
        {
            Account = account,
            Name = name,
            SinceMs = nowMs,
            LastVisitMs = nowMs,
            Donated = value,
            Novice = novice,
        };
        w.Patrons.Add(patron);
        return patron;
    }

    /// <summary>
    /// A ruler asking again hears AlreadyRuled; anyone else hears Enslaved. Kill-on-sight and
    /// absorption outrank both.
    /// </summary>
    public static WorldRefusal CanDominate(WorldTies w, Guid account, Stage stage, bool absorbed, bool holdsBase)
    {
        if (w.KillOnSight.Contains(account)) return WorldRefusal.KillOnSight;
        if (absorbed) return WorldRefusal.Absorbed;
        if (w.Ruled) return w.Ruler == account ? WorldRefusal.AlreadyRuled : WorldRefusal.Enslaved;
        if (!Receptive(stage)) return WorldRefusal.NotReceptive;
        if (!holdsBase) return WorldRefusal.NoBase;
        return WorldRefusal.None;
    }

    /// <summary>
    /// CanDominate's refusals are not re-tested here. Tribute restarts from zero at nowMs, and the
    /// world starts unfrozen with nothing owed.
    /// </summary>
    public static void Dominate(WorldTies w, Guid account, string name, long nowMs)
    {
        w.Ruler = account;
        w.RulerName = name;
        w.RuledSinceMs = nowMs;
        w.Frozen = false;
        w.Tribute = 0;
        w.TributeAtMs = nowMs;
        w.TechOwed = 0;
    }

    /// <summary>Adds the tribute due since it was last counted, up to <see cref="TributeCapDays"/>.</summary>
    public static void Accrue(WorldTies w, Stage stage, long nowMs)
    {
        // Unruled worlds accrue nothing, but the clock still moves to nowMs.
        if (!w.Ruled)
        {
            w.TributeAtMs = nowMs;
            return;
        }
        // A clock earlier than TributeAtMs counts as zero days, never as negative tribute.
        var days = Math.Max(0L, nowMs - w.TributeAtMs) / (double)DayMs;
        // Example: 18 a day for 10 days would be 180, but it is held to 126. A stored 126 never
        // grows.
        w.Tribute = Math.Min(TributePerDay(stage) * TributeCapDays, w.Tribute + TributePerDay(stage) * days);
        w.TributeAtMs = nowMs;
    }

    /// <summary>Ends the rule; a liberation marks the ruler kill-on-sight.</summary>
    public static void Unseat(WorldTies w, bool liberated)
    {
        // Unseating an unruled world does nothing, so repeated calls cannot count a liberation
        // twice.
        if (!w.Ruled) return;
        if (liberated)
        {
            // Kept free of duplicates: a ruler who loses the world twice is listed once.
            if (!w.KillOnSight.Contains(w.Ruler)) w.KillOnSight.Add(w.Ruler);
            w.Liberations++;
        }
        // RuledSinceMs and TributeAtMs are left as they were; Dominate sets both afresh.
        w.Ruler = Guid.Empty;
        w.RulerName = "";
        w.Frozen = false;
        w.Tribute = 0;
        w.TechOwed = 0;
    }

    /// <summary>Each liberator is paid for a world at most once in <see cref="LiberationDays"/>.</summary>
    public static bool LiberationPays(WorldTies w, Guid liberator, long nowMs)
        => !w.LiberationPaid.TryGetValue(liberator, out var paidMs) || nowMs - paidMs >= LiberationDays * DayMs;

    /// <summary>
    /// No gifts while the world is ruled, none in the first day of patronage, and none while the
    /// account's shared wait runs.
    /// </summary>
    public static bool GiftReady(IEnumerable<WorldTies> worlds, WorldTies w, Patron p, long nowMs)
        => !w.Ruled && nowMs - p.SinceMs >= DayMs && GiftWaitMs(worlds, p.Account, nowMs) == 0;

    /// <summary>Time left before this account's next gift anywhere: one every <see cref="GiftDays"/>.</summary>
    public static long GiftWaitMs(IEnumerable<WorldTies> worlds, Guid account, long nowMs)
    {
        // Patron and liberator entries on every world count toward the one wait. Example: a last
        // gift on day 10 and now day 15 leaves 2 days.
        var last = worlds.SelectMany(w => w.Patrons.Concat(w.Liberators))
            .Where(p => p.Account == account)
            .Select(p => p.LastGiftMs)
            .DefaultIfEmpty(0L)
            .Max();
        // A zero LastGiftMs reads as never gifted and gives no wait.
        return last == 0 ? 0 : Math.Max(0L, last + GiftDays * DayMs - nowMs);
    }

    /// <summary>
    /// Stages below Farming give daily-life sessions; Farming and later give craft sessions.
    /// </summary>
    public static int InteractionTier(Stage s) => s < Stage.Farming ? 1 : 2;

    /// <summary>
    /// Always three lines: the scene, the session kind, then the petitions. Petitions need
    /// Conversant comprehension and differ for the ruler.
    /// </summary>
    public static IReadOnlyList<string> InteractionLines(string world, Stage s, bool ruler, bool conversant)
    {
        var scene = s switch
        {
            Stage.StoneAge => "families gather at the night fires; hunters bring back game and flint",
            Stage.Farming => "terraced fields, a smithy's smoke and a market day in the valley town",
            Stage.PreIndustrial => "workshops, river mills and sailing barges loading cloth",
            Stage.Industrial => "foundries, rail yards and crowded tenements",
            Stage.Electric => "lit streets, radio towers and assembly lines",
            _ => "dense cities linked by data lines and launch pads",
        };
        var lines = new List<string>
        {
            $"From your base you spend time among the people of {world}: {scene}.",
            InteractionTier(s) >= 2
                ? "They show you their crafts and how they make their tools (a craft session)."
                : "You watch their daily life (a daily-life session).",
        };
        if (conversant)
            lines.Add(ruler
                ? "Their elders petition their god for rain, safety and a good harvest."
                : "Their elders ask the visitor for help with sickness and hunger.");
        else
            lines.Add("Their petitions are too subtle to follow yet (Conversant comprehension reads them).");
        return lines;
    }

    /// <summary>
    /// Above Electric gives tier 3, above PreIndustrial gives tier 2, and anything else gives tier
    /// 1.
    /// </summary>
    public static int BlueprintTier(Stage reached) =>
        reached switch { > Stage.Electric => 3, > Stage.PreIndustrial => 2, _ => 1 };

    /// <summary>What a world hands back: one project of the greatest tier not above the reached
    /// stage's, falling back to a lower tier when none has unlocks, picked from the culture seed
    /// so the same world always hands back the same project.</summary>
    public static ResearchDef? BlueprintProject(IEnumerable<ResearchDef> projects, ulong cultureSeed, Stage reached)
    {
        var byTier = projects.ToList();
        var target = BlueprintTier(reached);
        for (var t = target; t >= 1; t--)
        {
            // Only projects with unlocks count. Ordinal Id order makes the pick independent of the
            // input order.
            var candidates = byTier.Where(p => p.Tier == t && p.Unlocks.Count > 0).OrderBy(p => p.Id, StringComparer.Ordinal).ToList();
            // Mixed from the culture seed and the reached stage only, so the same world and stage
            // always pick the same index.
            if (candidates.Count > 0) return candidates[(int)(SplitMix.Mix(cultureSeed, (byte)reached, 0xB1DEUL) % (ulong)candidates.Count)];
        }
        // Null when no tier from the target down to 1 has a project with unlocks.
        return null;
    }

    /// <summary>The stages owed to a world, counted back from the highest stage seen.</summary>
    public static IEnumerable<Stage> OwedStages(WorldTies w) => Enumerable.Range(w.StageSeen - w.TechOwed + 1, Math.Max(0, w.TechOwed))
        .Where(s => s >= (int)Stage.Farming && s <= (int)Stage.MinorPower)
        .Select(s => (Stage)s);

    /// <summary>Pickets a freed world raises, from Industrial on, up to three.</summary>
    public static int FreedPickets(Stage s) => Math.Clamp((int)s - (int)Stage.PreIndustrial, 0, 3);

    /// <summary>
    /// From 2 per cent at no prosperity to 5 per cent at full. Prosperity outside 0..1 is clamped.
    /// </summary>
    public static double PatronDiscount(double prosperity) => 0.02 + 0.03 * Math.Clamp(prosperity, 0.0, 1.0);

    /// <summary>Records a liberator once.</summary>
    public static void Honour(WorldTies w, Guid account, string name, long nowMs)
    {
        // A repeat liberator keeps the first SinceMs, so the one-day wait for favors does not
        // restart.
        if (w.LiberatorOf(account) == null)
            w.Liberators.Add(new Patron { Account = account, Name = name, SinceMs = nowMs, LastVisitMs = nowMs });
    }

    /// <summary>
    /// The same rules as GiftReady, applied to a liberator entry. Gifts and favors share the
    /// account's one wait.
    /// </summary>
    public static bool FavorReady(IEnumerable<WorldTies> worlds, WorldTies w, Patron liberator, long nowMs)
        => !w.Ruled && nowMs - liberator.SinceMs >= DayMs && GiftWaitMs(worlds, liberator.Account, nowMs) == 0;
}
