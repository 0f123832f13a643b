using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Languages;

/// <summary>
/// Lexicon discs: a phrase record per word rank, imported into the
/// player's ledger, priced at the office, and turned into DATA and
/// research savings by coverage of the next band. Completion ceiling 89.
/// </summary>
public static class LexiconRules
{
    /// <summary>
    /// Item-id convention: "lexicon:" plus the disc's id in "N" format.
    /// </summary>
    public const string ItemPrefix = "lexicon:";

    /// <summary>
    /// "N" gives 32 hex digits with no hyphens, which is the only form TryItemId accepts back.
    /// </summary>
    public static string ItemId(Guid id) => ItemPrefix + id.ToString("N");

    public static bool TryItemId(string item, out Guid id)
    {
        id = default;
        // On any failure id is left as default. The suffix must be exactly the 32-digit form, so a
        // hyphenated guid is rejected.
        return item.StartsWith(ItemPrefix, StringComparison.Ordinal)
            && Guid.TryParseExact(item.AsSpan(ItemPrefix.Length), "N", out id);
    }

    /// <summary>
    /// Ledger rows never exceed this value.
    /// </summary>
    public const double QualityCeiling = 89;

    /// <summary>
    /// The data divisor: 25 entries per unit of DATA.
    /// </summary>
    public const int EntriesPerDataUnit = 25;

    /// <summary>The contact factor's absolute ceiling.</summary>
    public const double MaxContactFactor = 2.0;

    /// <summary>
    /// Research's complement: maximum work reduction from full coverage
    /// of the current target band.
    /// </summary>
    public const double ResearchCut = 0.5;

    /// <summary>Per-account DATA settlement cap per UTC day.</summary>
    public const long OfficeDailyPerAccount = 40_000;

    /// <summary>Per-cluster partition of the same cap.</summary>
    public const long OfficeDailyPerCluster = 80_000;

    /// <summary>
    /// Office price per phrase, by the phrase's band: Unintelligible 0,
    /// then 30, 60, 140, 320, 600.
    /// </summary>
    public static readonly long[] OfficePricePerEntry = { 0, 30, 60, 140, 320, 600 };

    /// <summary>
    /// The band just above the given value's own, at most Mastery.
    /// </summary>
    public static LanguageBand TargetBand(double value) =>
        (LanguageBand)Math.Min((int)LanguageBand.Mastery, (int)Comprehension.Band(value) + 1);

    /// <summary>
    /// Coverage: of the words carried whose rank is built for the
    /// <i>target</i> band, the fraction held above the boundary value.
    /// No relevant entry gives 0.
    /// </summary>
    public static double Coverage(
        IReadOnlyDictionary<ushort, double> held,
        IEnumerable<(ushort Rank, LanguageBand Band)> bandOf,
        double against)
    {
        // Once against is in Mastery, the target stays Mastery rather than moving past it.
        var target = TargetBand(against);
        var relevant = 0;
        var above = 0;
        foreach (var (rank, band) in bandOf)
        {
            if (band != target) continue;
            relevant++;
            // Strictly above, with an epsilon: a word held exactly at the boundary does not count.
            // Example: 3 of 4 relevant words above gives 0.75, so DataFactor is 1.75 and
            // ResearchWork is 0.625.
            if (held.TryGetValue(rank, out var v) && v > against + 1e-9) above++;
        }
        return relevant == 0 ? 0 : (double)above / relevant;
    }

    /// <summary>
    /// DATA amount factor: 1.0 plus coverage, capped at the ceiling.
    /// </summary>
    public static double DataFactor(double coverage) =>
        Math.Min(MaxContactFactor, 1.0 + Math.Clamp(coverage, 0, 1));

    /// <summary>
    /// Research work multiplier: 1 − 0.5 × coverage.
    /// </summary>
    public static double ResearchWork(double coverage) =>
        1.0 - ResearchCut * Math.Clamp(coverage, 0, 1);

    /// <summary>
    /// Ledger import: each incoming row, capped at the 89 ceiling, is
    /// written only where it exceeds the held value (monotone, never
    /// lowers). Returns how many rows changed.
    /// </summary>
    public static int Merge(IDictionary<ushort, double> ledger, IReadOnlyDictionary<ushort, double> entries)
    {
        var gained = 0;
        foreach (var (rank, value) in entries)
        {
            var ceiling = Math.Min(QualityCeiling, value);
            // Written as a negated >= so that a NaN held value is also overwritten. Example: held
            // 80 with incoming 95 writes 89, while held 89 with incoming 95 changes nothing.
            if (!ledger.TryGetValue(rank, out var held) || !(held >= ceiling - 1e-9)) { ledger[rank] = ceiling; gained++; }
        }
        return gained;
    }

    /// <summary>Preview-deterministic count: rows the scope does not yet hold.</summary>
    public static int NewEntries(IReadOnlyDictionary<ushort, double> ledger, IReadOnlyDictionary<ushort, double> entries) =>
        entries.Count(kv => !ledger.TryGetValue(kv.Key, out var held) || held < Math.Min(QualityCeiling, kv.Value) - 1e-9);

    /// <summary>
    /// Office purchase pricing over the phrases not yet bought (a bought
    /// phrase is skipped). The caller still verifies balance — this
    /// returns the offered ranks and the total due.
    /// </summary>
    public static (List<ushort> Offered, long Total) OfficeOffer(
        IReadOnlyDictionary<ushort, double> entries, IReadOnlySet<ushort> boughtBefore, Func<ushort, LanguageBand> bandOf)
    {
        var offered = new List<ushort>();
        long total = 0;
        foreach (var rank in entries.Keys)
        {
            if (boughtBefore.Contains(rank)) continue;
            // The enum value is used directly as the index, so a band outside 0..5 throws here.
            var price = OfficePricePerEntry[(int)bandOf(rank)];
            // Zero-priced phrases, the Unintelligible ones, are left out of the offer entirely
            // rather than offered free.
            if (price <= 0) continue;
            offered.Add(rank);
            total += price;
        }
        return (offered, total);
    }
}
