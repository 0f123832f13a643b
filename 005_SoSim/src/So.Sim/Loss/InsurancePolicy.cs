using System;
using System.Collections.Generic;

namespace So.Sim.Loss;

/// <summary>Instant insurance: units of cover bought at the appraisal, with optional
/// player-vs-player cover at a surcharge. No deductible.</summary>
public sealed class InsurancePolicy
{
    public bool KeepInsured { get; set; }
    public bool ReplaceIfUninsured { get; set; }
    /// <summary>Units whose cover includes player-vs-player loss (+15% priced in, never refused).</summary>
    public int PvpUnits { get; set; }

    /// <summary>Held units whose cover excludes player-vs-player loss.</summary>
    public int Units { get; set; }
    public int TotalUnits => Units + PvpUnits;
    /// <summary>Which pool a newly added unit joins.</summary>
    public bool PvpCover { get; set; } = true;
    /// <summary>Per-unit coverage: each claim pays min(unit loss, covered amount).</summary>
    public long Covered { get; set; }
}

public static class InsuranceRules
{
    public const double PvpSurcharge = 0.15;
    /// <summary>PvP insurance pays only when this share of the damage was dealt by the player.</summary>
    public const double PvpPlayerShare = 0.75;

    public static long UnitPrice(long appraisal, bool pvpCover)
        => pvpCover ? (long)Math.Round(appraisal * (1 + PvpSurcharge)) : appraisal;

    /// <summary>Share of a loss dealt by players.</summary>
    public static double PlayerShare(IReadOnlyList<(uint Attacker, double Damage)> dealt,
        Func<uint, bool> isPlayer)
    {
        double total = 0, mine = 0;
        foreach (var (attacker, d) in dealt)
        {
            total += d;
            if (isPlayer(attacker)) mine += d;
        }
        // With no recorded damage the share is 0, so the loss is PvP only if captured by a player.
        return total > 0 ? mine / total : 0;
    }

    public static bool IsPvp(IReadOnlyList<(uint Attacker, double Damage)> dealt,
        Func<uint, bool> isPlayer, bool capturedByPlayer = false)
    {
        if (capturedByPlayer) return true;
        // 75 of 100 damage must qualify even if the division lands a hair under 0.75.
        return PlayerShare(dealt, isPlayer) >= 0.749999999; // exact 0.75 must pay
    }

    /// <summary>Consume one unit for a loss: a PvP loss needs PvP cover; any other loss
    /// spends plain cover first. Coverage resets once no unit is left.</summary>
    public static ClaimResult Claim(InsurancePolicy p, bool pvp)
    {
        if (p.TotalUnits == 0) return ClaimResult.NoUnit;
        if (pvp)
        {
            if (p.PvpUnits == 0) return ClaimResult.NotPvpCovered;
            p.PvpUnits -= 1;
        }
        else if (p.Units > 0) p.Units -= 1;
        else p.PvpUnits -= 1;
        // With no units left, coverage drops to 0, matching how BuyTarget and TopUpCost ignore
        // Covered on an empty policy.
        if (p.TotalUnits == 0) p.Covered = 0;
        return ClaimResult.Paid;
    }

    /// <summary>Per-unit payout: the insured amount covers the hull.</summary>
    public static long Payout(long coveredBeforeClaim, long appraisal)
        => Math.Max(0, Math.Min(appraisal, coveredBeforeClaim));

    /// <summary>What bringing every held unit to cover the given appraisal costs.</summary>
    public static long TopUpCost(InsurancePolicy p, long appraisal)
    {
        long delta = appraisal - p.Covered;
        if (delta <= 0 || p.TotalUnits == 0) return 0;
        // With Covered 100, appraisal 150, 2 plain units and 1 PvP unit: 2×50 + round(57.5)=58
        // gives 158.
        return p.Units * delta + UnitPrice(delta, true) * p.PvpUnits;
    }

    /// <summary>Raise coverage to the appraisal while units are held; coverage never goes down.</summary>
    public static void TopUp(InsurancePolicy p, long appraisal)
    {
        // An empty policy keeps its coverage unchanged.
        if (p.TotalUnits > 0 && appraisal > p.Covered) p.Covered = appraisal;
    }

    /// <summary>A buy's effective coverage: the appraisal, never below what is already
    /// covered.</summary>
    public static long BuyTarget(InsurancePolicy p, long appraisal)
        => Math.Max(appraisal, p.TotalUnits > 0 ? p.Covered : 0);

    /// <summary>Total price of a buy: one premium plus the top-up of every held unit,
    /// PvP units' top-up carrying their surcharge.</summary>
    public static long BuyCost(InsurancePolicy p, long appraisal, bool pvpCover)
    {
        long target = BuyTarget(p, appraisal);
        // The target is never below Covered, so the top-up is zero or positive.
        return UnitPrice(target, pvpCover) + TopUpCost(p, target);
    }

    /// <summary>Buy one unit and set coverage to the buy target. The caller must have paid
    /// <see cref="BuyCost"/> first.</summary>
    public static void Buy(InsurancePolicy p, long appraisal)
    {
        // The target is taken before AddUnit, so an empty policy's old coverage is ignored.
        long target = BuyTarget(p, appraisal);
        AddUnit(p);
        p.Covered = target;
    }

    /// <summary>Put a paid unit in the pool chosen by the policy's current preference.</summary>
    public static void AddUnit(InsurancePolicy p)
    {
        if (p.PvpCover) p.PvpUnits += 1;
        else p.Units += 1;
    }

    /// <summary>Merge two policies: units summed per pool, the lower coverage kept,
    /// KeepInsured never downgraded.</summary>
    public static void Merge(InsurancePolicy into, InsurancePolicy from)
    {
        if (from.KeepInsured) into.KeepInsured = true;
        // An empty source only passes on KeepInsured and leaves coverage alone.
        if (from.TotalUnits == 0) return;
        // The uninsured side adopts the other's cover rate: a unit with nothing covered
        // pays nothing, so a zero appraisal must not leak into a carried contract.
        into.Covered = into.TotalUnits == 0 ? from.Covered : Math.Min(into.Covered, from.Covered);
        into.Units += from.Units;
        into.PvpUnits += from.PvpUnits;
    }
}
