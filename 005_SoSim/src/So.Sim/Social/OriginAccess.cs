using System;
using System.Linq;
using So.Sim.Crafting;
using So.Sim.Economy;
using So.Sim.Fitting;
using So.Sim.Fleet;
using So.Sim.History;
using So.Sim.Languages;
using So.Sim.Licences;

namespace So.Sim.Social;

/// <summary>How a foreign origin's own people trade and forbid.</summary>
public static class OriginAccess
{
    /// <summary>
    /// Origin pools sit below FamilyLanguageBase. Family languages take FamilyLanguageBase+1
    /// through +15, so no new pool may fall in that range.
    /// </summary>
    public const uint EvenProtocol = 900001;
    public const uint Brine = 900002;
    public const uint SolStandard = 900003;
    public const uint StraysCant = 900011;
    public const uint LeesCant = 900012;
    public const double CantSimilarity = 0.85;
    public const uint FamilyLanguageBase = 900100;
    public const LanguageBand HullBand = LanguageBand.Working;
    public const StandingLevel RecipeLevel = StandingLevel.Bonded;
    public const StandingLevel BiohackLevel = StandingLevel.Trusted;
    public const long BiohackRecipePrice = 50000;
    public const int StallMaxTier = 4;
    public const string UnsharedItem = "unshared.growth";
    public const double RecipePriceFactor = 2.0;
    public const double PositiveOnlyShare = 0.60;
    public const double ForeignFormOutput = 0.85;
    public const StandingLevel ForeignFormLevel = StandingLevel.Bonded;
    public const LanguageBand ForeignFormBand = LanguageBand.Technical;

    /// <summary>
    /// Unlike NativeLanguageOf, "sol" maps to no language here.
    /// </summary>
    public static uint? LanguageOf(string origin) => origin switch
    {
        "ai" => EvenProtocol,
        "organic" => Brine,
        _ => null,
    };

    /// <summary>A system's hull family.</summary>
    public static string FamilyAtPort(ulong galaxySeed, uint systemId) =>
        HullFamilies[(int)(SplitMix.Mix(galaxySeed, systemId, 64017) % (ulong)HullFamilies.Length)];
    /// <summary>All hull families, in language order.</summary>
    public static readonly string[] HullFamilies =
        { "abyssal", "bellows", "cometherds", "glasshouse", "glints", "hundred_eyes", "hush",
          "kepporan", "kitefliers", "longpause", "murmuration", "raptor", "reedcallers", "steamers", "tithers" };
    /// <summary>The five families with a station.</summary>
    public static readonly string[] StationFamilies = { "abyssal", "glints", "hush", "raptor", "tithers" };
    /// <summary>Whether station hulls are sold there.</summary>
    public static bool HasStation(string family) => System.Array.IndexOf(StationFamilies, family) >= 0;

    /// <summary>Which hull family a system's station style makes and the yard sells.</summary>
    public static string? FamilyOfStyle(string style)
    {
        string? f = HistoricSites.StationFamily(style);
        // A style with no family, an empty one, or one missing from HullFamilies gives null.
        return f is { Length: > 0 } && FamilyLanguageOf(f) is not null ? f : null;
    }

    /// <summary>A system's family when that family has no station; null otherwise.</summary>
    public static string? FallbackFamilyAtPort(ulong galaxySeed, uint systemId)
    {
        string family = FamilyAtPort(galaxySeed, systemId);
        return HasStation(family) ? null : family;
    }

    /// <summary>A family's hull language.</summary>
    public static uint? FamilyLanguageOf(string family)
    {
        int i = System.Array.IndexOf(HullFamilies, family);
        return i < 0 ? null : FamilyLanguageBase + 1 + (uint)i;
    }

    /// <summary>A family's name.</summary>
    public static string? FamilyOfLanguage(uint language) =>
        language > FamilyLanguageBase && language <= FamilyLanguageBase + (uint)HullFamilies.Length
            ? HullFamilies[language - FamilyLanguageBase - 1]
            : null;

    /// <summary>The pool an origin's players speak natively.</summary>
    public static uint? NativeLanguageOf(string origin) => origin switch
    {
        "ai" => EvenProtocol,
        "organic" => Brine,
        "sol" => SolStandard,
        _ => null,
    };

    /// <summary>The origin a pool belongs to.</summary>
    public static string? OriginOfLanguage(uint language) => language switch
    {
        EvenProtocol or StraysCant => "ai",
        Brine or LeesCant => "organic",
        SolStandard => "sol",
        _ => null,
    };

    /// <summary>A native pool's cant variant.</summary>
    public static uint CantOf(uint native) => native switch { EvenProtocol => StraysCant, Brine => LeesCant, _ => 0 };

    /// <summary>
    /// Null means no gate. Joining one's own origin, a faction with no native pool, or speaking at
    /// Working or above passes. Otherwise the gate is named "language".
    /// </summary>
    public static string? JoinGate(string faction, string characterOrigin, LanguageBand band) =>
        faction == characterOrigin || NativeLanguageOf(faction) is null || band >= LanguageBand.Working
            ? null
            : "language";

    /// <summary>
    /// The arms are tried in order, so Mastery and above take 0.40 before the Technical arm can
    /// match.
    /// </summary>
    public static double AdapterCut(LanguageBand band) => band switch
    {
        >= LanguageBand.Mastery => 0.40,
        >= LanguageBand.Technical => 0.25,
        _ => 0,
    };

    public static bool AdaptationAllowed(string people, string characterOrigin, StandingLevel withThem) =>
        people != characterOrigin && withThem >= StandingLevel.Trusted;

    /// <summary>
    /// Any size outside S through XL counts as tier 5.
    /// </summary>
    public static int TierOf(ModuleDef m) => m.Type.Size switch
    {
        ModuleSize.S => 1, ModuleSize.M => 2, ModuleSize.L => 3, ModuleSize.XL => 4, _ => 5,
    };

    /// <summary>The standing a Hall's line needs at a tier.</summary>
    public static StandingLevel HallLevel(int tier) => Licensing.BuyLevel(tier);

    /// <summary>The share of a module's value a stall pays.</summary>
    public static double ExportFactor => EconomyCatalog.Default.Makers.ExportFactor;

    /// <summary>The market class that buys origin growth: Unshared's, or 2.</summary>
    public static int UnsharedClass
    {
        get
        {
            int c = EconomyCatalog.ClassNumber(EconomyCatalog.Default.ClassOf(UnsharedItem, "organic"));
            // A class number of zero or less falls back to class 2.
            return c > 0 ? c : 2;
        }
    }

    /// <summary>The standing to buy a tier's hull.</summary>
    public static StandingLevel HallHullLevel(int tier) => HallLevel(tier);

    /// <summary>The hulls, and their recipes, a Hall sells in a market class.</summary>
    public static System.Collections.Generic.IReadOnlyList<HallLine> HallHulls(
        StandingLevel level, MarketClass cls, System.Func<HullDef, long> feeDue, System.Func<HullDef, bool> papersHeld)
    {
        var lines = new System.Collections.Generic.List<HallLine>();
        foreach (HullDef d in Shipyards.Stock("tasting_hall", cls))
        {
            var n = HallHullLevel(d.Tier);
            // Tier 5 and up also need papers. NeedsPapers is set only when standing already
            // suffices, so it marks papers as the one thing missing.
            bool fencedFrame = d.Tier >= 5 && !papersHeld(d);
            lines.Add(new HallLine(d.Id, d.Name, d.Tier, d.Price + feeDue(d), level < n || fencedFrame, n,
                fencedFrame && level >= n));
            long pattern = IndustryRules.PatternPrice(d);
            // A recipe line appears only when the pattern has a positive price and a hull recipe
            // exists.
            if (pattern > 0)
            {
                RecipeDef? rec = CraftingCatalog.Default.HullRecipe(d.Id);
                if (rec != null)
                {
                    // The recipe needs the higher of RecipeLevel and the hull's own level.
                    StandingLevel rn = RecipeLevel > n ? RecipeLevel : n;
                    lines.Add(new HallLine(CraftingCatalog.BlueprintOf(rec.Id), "Recipe: " + d.Name,
                        d.Tier, pattern, level < rn, rn));
                }
            }
        }
        return lines;
    }

    /// <summary>A Hall's goods at a standing.</summary>
    public static System.Collections.Generic.IReadOnlyList<HallLine> Hall(
        StandingLevel level, bool stall,
        System.Func<string, string?>? recipeFor = null,
        System.Collections.Generic.IEnumerable<(string Pattern, string Hull, long Price)>? biohacks = null)
    {
        // A stall buys from the pilot, so the standing discount applies only to Hall sales.
        double discount = stall ? 0 : StandingRules.Discount(level);
        var lines = new System.Collections.Generic.List<HallLine>();
        foreach (ModuleDef m in Modules.All
                                       .Where(m => m.Standard == SocketStandard.Organic)
                                       .OrderBy(TierOf).ThenBy(m => m.Name, System.StringComparer.Ordinal))
        {
            int tier = TierOf(m);
            // Stalls never take modules above StallMaxTier.
            if (stall && tier > StallMaxTier)
            {
                continue;
            }
            // A stall is the local economy buying what you grew off you: the value market it sits in.
            long price = stall
                ? (long)Math.Round(Shipyards.ModuleValue(m) * ExportFactor)
                : (long)Math.Round(Shipyards.ModuleValue(m) * (1 - discount));
            // A stall line is locked only below Wanted.
            StandingLevel need = stall ? StandingLevel.Wanted : HallLevel(tier);
            lines.Add(new HallLine(m.Id, m.Name, tier, price, level < need, need));
            if (!stall)
            {
                // A module's pattern is sold beside it, at the recipe factor of its price.
                string? pattern = recipeFor?.Invoke(m.Id);
                if (pattern != null)
                {
                    // Priced off the already discounted module price. A 1000 module at 10%
                    // discount sells for 900, and its recipe for 1800.
                    lines.Add(new HallLine(pattern, "Recipe: " + m.Name, tier, (long)Math.Round(price * RecipePriceFactor),
                        level < RecipeLevel || level < need, RecipeLevel > need ? RecipeLevel : need));
                }
            }
        }
        if (!stall && biohacks != null)
        {
            // Biohack patterns are always listed as tier 3. They take the standing discount and
            // need Trusted.
            foreach ((string pattern, string hull, long price) in biohacks)
                lines.Add(new HallLine(pattern, "Recipe: " + hull, 3, (long)Math.Round(price * (1 - discount)),
                    level < BiohackLevel, BiohackLevel));
        }
        return lines;
    }

    /// <summary>
    /// Both a Known standing and Working Brine are needed.
    /// </summary>
    public static bool EarnsMark(StandingLevel level, LanguageBand brine) => level >= StandingLevel.Known && brine >= LanguageBand.Working;

    /// <summary>Whether the origin will keep your Ossari marks.</summary>
    public static bool KeepsMarks(StandingLevel level) => level >= StandingLevel.Listed;

    /// <summary>
    /// For example system 12, body 3 gives "12:3". Both parts are numeric, so the colon cannot
    /// clash.
    /// </summary>
    public static string MarkKey(uint system, uint body) => $"{system}:{body}";

    public static string FormOrigin(TranslatorForm f)
    {
        // Every origin other than Ai and Organic, unknown ones included, reads as "sol".
        return Translators.OriginOf(f) switch
        {
            TranslatorOrigin.Ai => "ai",
            TranslatorOrigin.Organic => "organic",
            _ => "sol",
        };
    }

    /// <summary>The standing, and the language band, the form's origin needs in order to sell it at all.</summary>
    public static bool ForeignFormAllowed(StandingLevel withThem, LanguageBand theirLanguage) =>
        withThem >= ForeignFormLevel && theirLanguage >= ForeignFormBand;

    /// <summary>The form a milestone pays.</summary>
    public static string MilestoneForm(string origin) => origin switch
    {
        "ai" => "Core Expansion",
        "organic" => "Memory Bloom",
        _ => "Neural Lattice",
    };

    /// <summary>One line at a Hall.</summary>
    public sealed record HallLine(string Item, string Name, int Tier, long Price, bool Locked,
        StandingLevel Needs, bool NeedsPapers = false);
}
