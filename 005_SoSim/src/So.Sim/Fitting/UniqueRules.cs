using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Fitting;

public sealed record UniqueStats
{
    /// <summary>
    /// Must be the id of a non-unique module in the same set Problems checks.
    /// </summary>
    public string Family { get; init; } = "";
    public string Arc { get; init; } = "";
    public UniqueRarity Rarity { get; init; }
    /// <summary>
    /// Problems requires a positive run for a Rare and 0 for every other rarity.
    /// </summary>
    public int Run { get; init; }
    /// <summary>
    /// Problems needs at least one option and one drawback, with drawbacks refunding at most
    /// RefundMax.
    /// </summary>
    public IReadOnlyList<DbpLine> Options { get; init; } = Array.Empty<DbpLine>();
    public IReadOnlyList<DbpLine> Drawbacks { get; init; } = Array.Empty<DbpLine>();
    public string Strength { get; init; } = "";
    public string Cost { get; init; } = "";
    public int SpoolTicks { get; init; }
    public int DudAfterIdleTicks { get; init; }
    public int RampTicks { get; init; }
    public double RampFrom { get; init; }
    public double RampTo { get; init; }
    public int PullAngle { get; init; }
    public double HeatPerShot { get; init; }
    public int VeilTicks { get; init; }
    public int VeilCooldownTicks { get; init; }
    public double VeilShieldReturn { get; init; }
    public double TrophyPerKill { get; init; }
    public double TrophyMax { get; init; }
    public int CryEveryTicks { get; init; }
    public double CryMetres { get; init; }
    public bool HearsCalcine { get; init; }
    public double ScanReach { get; init; }
    public double HoldEatenPerMinute { get; init; }
    public double LienShare { get; init; }
    public int RefusalReadyTicks { get; init; }
    public int RefusalWeakTicks { get; init; }
    public double RefusalArmourTaken { get; init; }
    public double HoldLoss { get; init; }
    public double ArmourLoss { get; init; }
    public double GridGain { get; init; }
    public double TurnLoss { get; init; }
    public double BurstShieldShare { get; init; }
    public double SpentHullLoss { get; init; }
}

/// <summary>The rules every unique is made under. Server generation checks every authored
/// unique against them. Same constants, one place.</summary>
public static class UniqueRules
{
    /// <summary>
    /// The free 100 plus at most 12 DBP of net options.
    /// </summary>
    public const double BudgetMax = 112;
    public const double RefundMax = 25;
    /// <summary>
    /// Each unique past the first adds 0.25 to the price factor, so three uniques price at 1.5x.
    /// </summary>
    public const double SecondUniquePenalty = 0.25;

    /// <summary>Rare uniques ship in numbered runs of this size by default.</summary>
    public const int RareRunDefault = 12;

    public const double SaleLow = 0.90;
    public const double SaleHigh = 1.10;

    /// <summary>The share of a repair that is maker fee + nanite.</summary>
    public const double RepairShare = 0.15;

    /// <summary>A unique's DBP spend: the free 100 plus what its options cost minus what
    /// its drawbacks refund; over 112 is refused.</summary>
    public static double Budget(UniqueStats u) =>
        100 + u.Options.Sum(o => o.Dbp) - u.Drawbacks.Sum(d => d.Dbp);

    /// <summary>The price factor for carrying more than one unique.</summary>
    public static double Penalty(int uniques) => uniques > 1 ? 1 + SecondUniquePenalty * (uniques - 1) : 1;

    /// <summary>Whether a unique binds to its finder's account: every rarity but Rare does.</summary>
    public static bool Personal(UniqueStats u) => u.Rarity != UniqueRarity.Rare;

    /// <summary>
    /// Drops the first "core:module/".Length characters without checking what they are, so
    /// "core:module/x" gives "unique.x"; an id shorter than that prefix throws.
    /// </summary>
    public static string RunRecord(string moduleId) => "unique." + moduleId["core:module/".Length..];

    /// <summary>The stat a unique is compared on, defined once so Problems and the fitting
    /// view always read the same number: the main output of the module's own kind.</summary>
    public static double MainStat(ModuleDef m) =>
        m.Beam is { } beam ? beam.Dps
        : m.Driver is { } driver ? driver.Damage * SimConstants.SimulationTickHz / System.Math.Max(1, driver.CooldownTicks)
        : m.Mining is { } mining ? mining.TonnesPerMinute
        : m.Collector is { } collector ? collector.UnitsPerHour
        : m.ShieldBoost > 0 ? m.ShieldBoost
        : m.ArmourBoost > 0 ? m.ArmourBoost
        : m.CloakStrength > 0 ? m.CloakStrength
        : m.Tractor is { } tractor ? tractor.PullKn
        : m.DetectionKm > 0 ? m.DetectionKm
        : m.ThrustKn > 0 ? m.ThrustKn
        : 0;

    /// <summary>Every rule a unique is checked against at server generation, in one place.</summary>
    public static IReadOnlyList<string> Problems(IReadOnlyList<ModuleDef> shared)
    {
        var problems = new List<string>();
        // Ids must be unique in the set: ToDictionary throws on a duplicate id, and ids are
        // compared ordinally.
        var byId = shared.ToDictionary(m => m.Id, StringComparer.Ordinal);
        foreach (var unique in shared)
        {
            if (unique.Unique is null) continue;
            var u = unique.Unique;
            // Later checks compare against the family, so a missing or unique family ends this
            // module's checks here.
            if (!byId.TryGetValue(u.Family, out var family) || family.Unique is not null)
            {
                problems.Add(unique.Id + ": family " + u.Family + " is not a standard module");
                continue;
            }
            // Differing types pass when kind and size both match; only a socket of another kind or
            // size is reported.
            if (family.Type != unique.Type && (family.Type.Kind != unique.Type.Kind || family.Type.Size != unique.Type.Size))
                problems.Add($"{unique.Id}: socket {unique.Type.Code} differs from its family's {family.Type.Code}");
            var spend = Budget(u);
            // The 1e-9 slack keeps float error in the DBP sums from refusing an exact 112, e.g.
            // options 15 + 5 and drawback 8 give 100 + 20 - 8 = 112.
            if (spend > BudgetMax + 1e-9) problems.Add($"{unique.Id}: spends {spend:0.#} DBP, over the relic {BudgetMax:0}");
            if (u.Drawbacks.Sum(d => d.Dbp) > RefundMax + 1e-9) problems.Add(unique.Id + ": refunds over 25 DBP");
            if (u.Options.Count == 0 || u.Drawbacks.Count == 0)
                problems.Add(unique.Id + ": a unique buys a strength and pays with a drawback (fairness rule 1)");
            // A family draw of 0 skips this check; for a family draw of 10 the allowed range is 7
            // to 15.
            if (family.DrawPu > 0 && (unique.DrawPu < family.DrawPu * 0.7 - 1e-9 || unique.DrawPu > family.DrawPu * 1.5 + 1e-9))
                problems.Add(unique.Id + ": draw outside 0.7-1.5x its family");
            if (family.MassTonnes > 0 && (unique.MassTonnes < family.MassTonnes * 0.7 - 1e-9 || unique.MassTonnes > family.MassTonnes * 1.6 + 1e-9))
                problems.Add(unique.Id + ": mass outside 0.7-1.6x its family");
            var (stat, base_) = (MainStat(unique), MainStat(family));
            // A family main stat of 0 skips the ratio rather than divide by zero.
            if (base_ > 0 && !ModuleBudget.WithinStatLimits(stat / base_, true))
                problems.Add($"{unique.Id}: main stat {stat / base_:0.00}x its family (limits 0.6-1.5)");
            if (u.Rarity == UniqueRarity.Rare && u.Run <= 0) problems.Add(unique.Id + ": a rare unique needs a numbered run");
            if (u.Rarity != UniqueRarity.Rare && u.Run != 0) problems.Add(unique.Id + ": only a rare unique has a run");
            if (string.IsNullOrWhiteSpace(u.Strength) || string.IsNullOrWhiteSpace(u.Cost) || string.IsNullOrWhiteSpace(u.Arc))
                problems.Add(unique.Id + ": names no strength, cost or arc");
            if (unique.ThrustKn > 0) problems.Add(unique.Id + ": engines are built into hulls; there are no engine uniques");
        }
        return problems;
    }

    /// <summary>A unique's estate value: its family's standard value, scaled by the unique's
    /// budget.</summary>
    public static long Value(ModuleDef m, System.Func<ModuleDef, long> standardValue) =>
        m.Unique is { } u && Modules.Find(u.Family) is { } family
            ? (long)System.Math.Round(standardValue(family) * Budget(u) / 100)
            : standardValue(m);
}

/// <summary>What a unique remembers about how it was won.</summary>
public sealed class UniqueProvenance
{
    public string Module { get; set; } = "";
    public string Finder { get; set; } = "";
    public string Arc { get; set; } = "";
    public int Number { get; set; }
    public long Found { get; set; }
    public int Kills { get; set; }
    public bool Damaged { get; set; }

    /// <summary>The most provenance lines kept.</summary>
    public const int HistoryMax = 8;

    public List<string> History { get; set; } = new();

    /// <summary>
    /// A line noted when History is already full evicts the second-oldest, so with HistoryMax 8,
    /// after ten notes the list holds note 1 and notes 4 to 10.
    /// </summary>
    public void Note(string line)
    {
        History.Add(line);
        // Keep the first entry and the most recent HistoryMax-1.
        while (History.Count > HistoryMax) History.RemoveAt(1);
    }
}
