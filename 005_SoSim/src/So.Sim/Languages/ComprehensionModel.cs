using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Languages;

/// <summary>
/// Comprehension scale: points 0..100 in bands, bought with learning
/// points (LP) at a per-band price, plus the multipliers that feed it.
/// </summary>
public static class Comprehension
{
    /// <summary>
    /// HourCap is a hard ceiling per rolling hour. DaySoftCap only quarters awards once the day's
    /// total has reached it.
    /// </summary>
    public const double HourCap = 833;
    public const double DaySoftCap = 3333;
    public const double SoftCapShare = 0.25;
    public const double MaxMultiplier = 3;
    /// <summary>
    /// Derived comprehension stops at 29, one point short of the Working floor. DialectCeiling
    /// stops at 74, one point short of Technical.
    /// </summary>
    public const double DerivedCap = 29;
    public const double CalibrationRate = 1.6;
    public const double EverydayTextCeiling = 55;
    public const double EverydayTextLp = 300;
    public const double DialectCeiling = 74;
    public const string ComparativeLinguistics = "survey.language_families";
    public const double WeakModality = 0.75;

    /// <summary>Lowest comprehension of each band, Unintelligible through Mastery.</summary>
    public static readonly double[] BandFloor = { 0, 10, 30, 55, 75, 90 };

    /// <summary>LP per comprehension point within each band.</summary>
    public static readonly double[] PointCost = { 50, 75, 240, 850, 2500, 8250 };

    public static LanguageBand Band(double e)
    {
        // The search runs from the top band down, so it returns the highest floor reached.
        // Anything below 10, negatives included, is Unintelligible.
        for (var i = BandFloor.Length - 1; i > 0; i--)
            if (e >= BandFloor[i]) return (LanguageBand)i;
        return LanguageBand.Unintelligible;
    }

    /// <summary>Comprehension points bought by the given LP.</summary>
    public static double Points(double lp)
    {
        if (lp <= 0) return 0;
        var points = 0.0;
        for (var b = 0; b < BandFloor.Length; b++)
        {
            // LP is spent band by band at each band's price. Example: 1000 LP buys band 0's 10
            // points for 500, then 500 / 75 ≈ 6.67 more, giving 16.67 points.
            var top = b + 1 < BandFloor.Length ? BandFloor[b + 1] : 100;
            var span = (top - BandFloor[b]) * PointCost[b];
            if (lp < span) return points + lp / PointCost[b];
            lp -= span;
            points = top;
        }
        // This is reached only when LP exceeds the whole scale's cost of 145,000 LP, so points
        // never pass 100.
        return 100;
    }

    /// <summary>LP needed to reach the given comprehension points.</summary>
    public static double PointsCost(double p)
    {
        var cost = 0.0;
        // This is the inverse of Points. A zero or negative target costs nothing, and a target
        // above 100 costs the same as 100.
        for (var b = 0; b < BandFloor.Length && p > BandFloor[b]; b++)
        {
            var top = b + 1 < BandFloor.Length ? BandFloor[b + 1] : 100;
            cost += (Math.Min(p, top) - BandFloor[b]) * PointCost[b];
        }
        return cost;
    }

    /// <summary>Contact pays in full up to the tier, a share one band above, nothing beyond.</summary>
    public static double Falloff(double permanent, int tier)
    {
        // The tier is compared with the band index. Example: permanent 40 is Working (2), so tier
        // 2 pays 1, tier 1 pays 0.25 and tier 0 pays nothing.
        var band = (int)Band(permanent);
        if (band <= tier) return 1;
        return band == tier + 1 ? SoftCapShare : 0;
    }

    public static double RankXpShare(int currentRank, int tier)
    {
        var next = currentRank + 1;
        if (next > 5) return 0;
        // Ranks 1 and 2 need tier 1, rank 3 needs tier 2, and ranks 4 and 5 need tier 3. At rank 5
        // nothing more is paid.
        var needed = next <= 2 ? 1 : next == 3 ? 2 : 3;
        if (tier >= needed) return 1;
        return tier == needed - 1 ? SoftCapShare : 0;
    }

    /// <summary>Learning multiplier from the best related language: 1..3.</summary>
    public static double Relation(IEnumerable<(double, double)> related)
    {
        var best = 0.0;
        foreach (var (share, known) in related)
            best = Math.Max(best, Math.Clamp(share, 0, 1) * Math.Clamp(known, 0, 100) / 100);
        // Example: a share of 0.5 in a language known at 80 gives 0.4, so the multiplier is 1.8.
        // With no related languages it is 1.
        return 1 + 2 * best;
    }

    /// <summary>Comprehension carried over from related languages, capped.</summary>
    public static double Derived(IEnumerable<(double, double)> related)
    {
        var best = 0.0;
        foreach (var (share, known) in related)
            best = Math.Max(best, Math.Clamp(share, 0, 1) * Math.Clamp(known, 0, 100));
        // Example: a share of 0.5 in a language known at 80 carries 40, which is held to 29.
        return Math.Min(DerivedCap, best);
    }

    /// <summary>A dialect carries to just below its source's band floor, at most 74.</summary>
    public static double DialectCap(double sourcePermanent)
    {
        var band = (int)Band(sourcePermanent);
        // Example: a source at 60 (floor 55) carries 54. A source at 95 would carry 89 but is held
        // to 74. A source below 10 carries nothing.
        return band == 0 ? 0 : Math.Min(DialectCeiling, BandFloor[band] - 1);
    }

    public static double Derived(IEnumerable<(double, double, bool)> related)
    {
        var best = 0.0;
        foreach (var (share, known, dialect) in related)
        {
            var carried = Math.Clamp(share, 0, 1) * Math.Clamp(known, 0, 100);
            // A dialect row uses its source's dialect cap in place of 29. An empty list yields 0.
            best = Math.Max(best, Math.Min(carried, dialect ? DialectCap(known) : DerivedCap));
        }
        return best;
    }

    public static double Training(int xenolinguisticsRank) =>
        1 + 0.1 * Math.Clamp(xenolinguisticsRank, 0, 5);

    /// <summary>
    /// The comparative bonus, up to 1.2, applies only when a related language already lifts the
    /// relation above 1.
    /// </summary>
    public static double FamilyLearning(int comparativeRank, double relation) =>
        relation > 1 ? 1 + 0.1 * Math.Clamp(comparativeRank, 0, 2) : 1;

    /// <summary>
    /// The origin bonus counts inside the 3× cap, but the weak-modality factor is applied after it.
    /// Example: relation 2, training 1.5 and data 1.5 give 4.5, held to 3; a 0.75 weak modality
    /// then gives 2.25.
    /// </summary>
    public static double Multiplier(double relation, double training, double data = 1,
        (double, double)? affinity = null) =>
        Math.Min(MaxMultiplier, relation * training * data * (affinity?.Item1 ?? 1)) * (affinity?.Item2 ?? 1);

    /// <summary>Origin affinity: a learning bonus and a weak-modality factor.</summary>
    public static (double, double) Affinity(string origin, Modality m) => origin switch
    {
        "ai" => (m == Modality.EmProtocol ? 1.5 : 1.0, m == Modality.Chemical ? WeakModality : 1.0),
        "organic" => (m == Modality.Chemical ? 1.5 : 1.0, m == Modality.EmProtocol ? WeakModality : 1.0),
        _ => (m <= Modality.Written ? 1.25 : 1.0, m == Modality.Chemical ? WeakModality : 1.0),
    };

    public static double Effective(double permanent, double gear, double derived) =>
        Math.Max(permanent, Math.Max(gear, derived));

    /// <summary>Like Effective, but gear stays just below its own band floor.</summary>
    public static double Combat(double permanent, double gear, double derived)
    {
        var band = (int)Band(gear);
        // Gear is held just under its own band's floor, so it counts as the band below. Example:
        // gear 60 becomes 54.999999, which is Working rather than Conversant. Gear under 10 is
        // left unchanged.
        var capped = band == 0 ? gear : Math.Min(gear, BandFloor[band] - 1e-6);
        return Math.Max(permanent, Math.Max(capped, derived));
    }

    /// <summary>
    /// Mastery has nothing further to unlock, so Mastery and any out-of-range band return an empty
    /// string.
    /// </summary>
    public static string NextUnlock(LanguageBand band) => band switch
    {
        LanguageBand.Unintelligible => "Fragments: names, numbers, core trade words",
        LanguageBand.Fragments => "Working: their missions, better prices, blueprints",
        LanguageBand.Working => "Conversant: story missions, logs and route news",
        LanguageBand.Conversant => "Technical: technical texts and contracts",
        LanguageBand.Technical => "Mastery: ritual texts, top diplomacy",
        _ => "",
    };

    public static string BandName(LanguageBand band) => band switch
    {
        LanguageBand.Unintelligible => "Unintelligible",
        LanguageBand.Fragments => "Fragments",
        LanguageBand.Working => "Working",
        LanguageBand.Conversant => "Conversant",
        LanguageBand.Technical => "Technical",
        _ => "Mastery",
    };

    /// <summary>How many of the lowest-ranked words the comprehension covers.</summary>
    public static int Vocabulary(double e)
    {
        var steps = (int)Math.Floor(Math.Clamp(e, 0, 100) / 5);
        // Example: 10 gives 2 steps, so (2 − 1)(2 + 2) = 4 words. 100 gives 19 × 22 = 418 words.
        // Below 10 covers none.
        return steps >= 2 ? (steps - 1) * (steps + 2) : 0;
    }

    public static bool Decodes(int rank, LanguageBand band, double e) =>
        band <= Band(e) && rank < Vocabulary(e);
}

/// <summary>
/// One (player, language) row: what the player has learned about a
/// language.
/// </summary>
public sealed class LanguageRecord
{
    public LanguageState State { get; set; } = LanguageState.Heard;
    public uint LanguageId { get; set; }
    public uint Handle { get; set; }
    public long FirstHeardMs { get; set; }
    public uint FirstHeardSystem { get; set; }
    // The learning-points ledger. LearnedLp is earned by contact, capped
    // by the hourly and daily budgets.
    public double LearnedLp { get; set; }
    /// <summary>
    /// Legacy calibration not tied to a device; see AdoptLegacyCalibration.
    /// </summary>
    public double CalibrationLp { get; set; }
    // Gear is not stored: it is derived from calibration and the cap.
    public double ResearchedLp { get; set; }

    /// <summary>Contact receipts by key, with the time each was taken.</summary>
    public SortedDictionary<string, long> Receipts { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Texts already researched or under study.</summary>
    public SortedSet<uint> Studied { get; set; } = new();
    /// <summary>
    /// Holds calibration LP per device key. Keys compare ordinally, so keys that differ only in
    /// case stay apart.
    /// </summary>
    public SortedDictionary<string, double> Calibration { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Imported lexicon rows, by word rank.</summary>
    public SortedDictionary<ushort, double> LexiconLedger { get; set; } = new();
    /// <summary>The player's own lexicon recording, by word rank.</summary>
    public SortedDictionary<ushort, double> Recording { get; set; } = new();
    /// <summary>Studies still running.</summary>
    public List<PendingStudy> Pending { get; set; } = new();
    public double HourLp { get; set; }
    public long HourStartMs { get; set; }
    public double DayLp { get; set; }
    public long DayStartMs { get; set; }

    /// <summary>
    /// Moves legacy calibration onto a device row. Call once before any
    /// gear read on a loaded record.
    /// </summary>
    public void AdoptLegacyCalibration(string deviceKey)
    {
        if (CalibrationLp <= 0) return;
        // Max keeps a device row that is already above the legacy value, and zeroing the legacy
        // value makes a second call do nothing.
        Calibration[deviceKey] = Math.Max(Calibration.GetValueOrDefault(deviceKey), CalibrationLp);
        CalibrationLp = 0;
    }

    /// <summary>
    /// A device's gear: its calibration in points, capped by the cap the
    /// caller computes.
    /// </summary>
    public double GearOf(string deviceKey, double cap) =>
        cap <= 0 ? 0 : Math.Min(cap, Comprehension.Points(Calibration.GetValueOrDefault(deviceKey)));

    /// <summary>
    /// Write a device's calibration import (monotone, never past the cap's
    /// cost). Returns the LP actually added.
    /// </summary>
    public double CalibrateDevice(string deviceKey, double baseLp, double factor, double cap)
    {
        var before = Calibration.GetValueOrDefault(deviceKey);
        var cost = Comprehension.PointsCost(cap);
        // A row already at the cap's cost gains nothing. Lowering the cap never takes back LP
        // already stored.
        if (cap <= 0 || before >= cost - 1e-9) return 0;
        var awarded = baseLp * Comprehension.CalibrationRate * Math.Clamp(factor, 0, Comprehension.MaxMultiplier);
        Calibration[deviceKey] = Math.Min(before + awarded, cost);
        // Returns the actual increase, which is less than the award when the cost clamps it.
        // Example: a cap of 29 costs 500 + 19 × 75 = 1925 LP.
        return Calibration[deviceKey] - before;
    }

    /// <summary>
    /// Starts studying a text; its LP is banked by FinishStudies once
    /// doneMs has passed.
    /// </summary>
    public double StartStudy(uint textId, double multiplier, long doneMs, string label,
        TextRegister register = TextRegister.Everyday)
    {
        // The ceiling is checked before Studied.Add, so a text refused at the ceiling is not
        // marked studied. The LP is fixed here, not when it is banked.
        if (Permanent >= Registers.Ceiling(register)) return 0;
        if (!Studied.Add(textId)) return 0;
        var awarded = Registers.TextLp(register) * Math.Max(0, multiplier);
        Pending.Add(new PendingStudy { TextId = textId, DoneMs = doneMs, Lp = awarded, Label = label });
        return awarded;
    }

    /// <summary>Banks studies whose real-time work has completed.</summary>
    public double FinishStudies(long nowMs)
    {
        var banked = 0.0;
        // Walking backwards stops RemoveAt from skipping the next entry. A study due exactly at
        // nowMs is banked.
        for (var i = Pending.Count - 1; i >= 0; i--)
            if (Pending[i].DoneMs <= nowMs)
            {
                banked += Pending[i].Lp;
                Pending.RemoveAt(i);
            }
        ResearchedLp += banked;
        return banked;
    }

    /// <summary>Permanent comprehension: contact plus research only.</summary>
    public double Permanent => Comprehension.Points(LearnedLp + ResearchedLp);

    /// <summary>
    /// Attribution: permanent comprehension split by origin. Both parts
    /// sum to Permanent.
    /// </summary>
    public (double Contact, double Researched) Shares()
    {
        var total = LearnedLp + ResearchedLp;
        // The split follows LP, not points. Example: 500 learned LP and 500 researched LP make 10
        // points, shared 5 and 5.
        if (total <= 0) return (0, 0);
        var p = Permanent;
        return (p * LearnedLp / total, p * ResearchedLp / total);
    }

    /// <summary>Legacy gear: calibration points, capped.</summary>
    public double Gear(double cap) => cap <= 0 ? 0 : Math.Min(cap, Comprehension.Points(CalibrationLp));

    /// <summary>
    /// Contact: band falloff, then the hourly cap and the daily soft cap.
    /// </summary>
    public double AwardContact(double baseLp, int tier, double multiplier, long nowMs)
    {
        // Falloff reads Permanent before this award is added. The soft cap checks DayLp before
        // adding, so one award can cross 3333, but the hour cap is hard. Example: with HourLp at
        // 800, at most 33 more is allowed.
        RollBudget(nowMs);
        var award = baseLp * Comprehension.Falloff(Permanent, tier) * Math.Max(0, multiplier);
        if (DayLp >= Comprehension.DaySoftCap) award *= Comprehension.SoftCapShare;
        award = Math.Max(0, Math.Min(award, Comprehension.HourCap - HourLp));
        LearnedLp += award;
        HourLp += award;
        DayLp += award;
        return award;
    }

    /// <summary>Calibrate with a candidate relation multiplier; returns the awarded base LP.</summary>
    public double Calibrate(double baseLp, double relation, double cap)
    {
        var points = Comprehension.Points(CalibrationLp);
        if (cap <= 0 || points >= cap) return 0;
        var awarded = baseLp * Comprehension.CalibrationRate * Math.Min(Comprehension.MaxMultiplier, relation);
        CalibrationLp = Math.Min(CalibrationLp + awarded, Comprehension.PointsCost(cap));
        return awarded;
    }

    /// <summary>A safe sample text researched to completion.</summary>
    public double Research(uint textId, double multiplier,
        TextRegister register = TextRegister.Everyday)
    {
        // Uses the same gates as StartStudy, but the LP is banked at once.
        if (Permanent >= Registers.Ceiling(register)) return 0;
        if (!Studied.Add(textId)) return 0;
        var awarded = Registers.TextLp(register) * Math.Max(0, multiplier);
        ResearchedLp += awarded;
        return awarded;
    }

    /// <summary>
    /// Takes a receipt unless the key was taken within windowMs. Past 256
    /// receipts, expired entries are pruned.
    /// </summary>
    public bool TakeReceipt(string key, long nowMs, long windowMs)
    {
        if (Receipts.TryGetValue(key, out var at) && nowMs - at < windowMs) return false;
        Receipts[key] = nowMs;
        // Pruning runs only past 256 entries. The key just written is 0 ms old, so it survives for
        // any positive window.
        if (Receipts.Count > 256)
            foreach (var stale in Receipts.Where(kv => nowMs - kv.Value >= windowMs).Select(kv => kv.Key).ToList())
                Receipts.Remove(stale);
        return true;
    }

    private void RollBudget(long nowMs)
    {
        // Windows start at the first award after expiry, not on clock hours. A clock that steps
        // backwards also resets them.
        if (nowMs - HourStartMs >= 3_600_000 || nowMs < HourStartMs)
        {
            HourStartMs = nowMs;
            HourLp = 0;
        }
        if (nowMs - DayStartMs >= 86_400_000 || nowMs < DayStartMs)
        {
            DayStartMs = nowMs;
            DayLp = 0;
        }
    }
}

/// <summary>A text under study, banked once its work is done.</summary>
public sealed class PendingStudy
{
    public uint TextId { get; set; }
    public long DoneMs { get; set; }
    public double Lp { get; set; }
    public string Label { get; set; } = "";
}
