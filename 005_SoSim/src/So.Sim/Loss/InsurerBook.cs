using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Loss;

/// <summary>
/// The combat insurer's books (H72§C.2).  Premiums are pooled into the common
/// <see cref="LossMarket"/> pot and are the same currency as salvage — so the
/// reserve earns automatically when ships die and the recycle team needs refill.
///
/// <para>Reservation priority is seniority over the *same* pot: the combat
/// reserve is senior, salvage is residual (<c>LossMarket.Supply</c> reads
/// everything not held here).  The reserve does not move bodies, is paid into
/// never, retires nothing — it is an economy-conservation sink that never
/// destroys health.</para>
///
/// <para>State is (item,variant)-exact: <c>Held</c> counts particular
/// CompleteUnits; <c>Shares</c> map insurance accounts to the units they fund,
/// in tranches tagged with the gate tier they were issued at.</para>
/// </summary>
public sealed class InsurerBook
{
    /// <summary>Diegetic period per insurance tick (orchestrator-chosen; the
    /// model is per diegetic-90-day period).</summary>
    public const double ActiveHours90 = 321.0;

    /// <summary>Lapse-on-idle (p012): a policy whose account has not flown this
    /// long drops off and its units return to the pot.  180 days is below every
    /// policy tier's horizon (5–20y estimate), so ships stay insured.</summary>
    public const long LapseSeconds = 180L * 24 * 3600;

    /// <summary>
    /// Indexed by hull tier 1–6; slot 0 is unused. λ×321: tiers 1–4 reach at least 1 and cap at
    /// 1.0. Tier 5 gives about 0.535 and tier 6 about 0.214.
    /// </summary>
    private static readonly double[] Lambda = { 0, 10.0/300, 5.0/300, 2.5/300, 1.0/300, 0.5/300, 0.2/300 };

    /// <summary>Named-marginal expected claims in the ⅓-period for a hull tier.
    /// The insurer holds the 90th-percentile count (H72§C.2;p011): the
    /// probability one named hull is destroyed in the ⅓-period, with
    /// destruction hazard rising in proficiency.  E[claims] ≈ λ×321,
    /// capped at "every fated hull pops" once λ×321 ≥ 1; N dissolves in ln N
    /// (λ scales with population), so it does not enter.</summary>
    public static double ExpectedClaims(int hullTier)
        => hullTier is < 1 or > 6 ? 0.0 : Math.Min(1.0, Lambda[hullTier] * ActiveHours90);

    /// <summary>Units the insurer should hold for one gate tier.</summary>
    public double Target(int gateTier)
        => Shares.Where(s => s.GateTier == gateTier).Sum(s => s.Units);

    /// <summary>Units held of a given (item,variant) set.</summary>
    public double HeldOf(IEnumerable<string> items)
        => items.Sum(i => Held.GetValueOrDefault(i));

    /// <summary>Issue or top up a policy.</summary>
    public void Hold(Guid account, uint fleetId, int gateTier, double units, long now)
    {
        // Any existing policy for this account and fleet is replaced, including its gate tier and
        // flown stamp. Units of 1e-9 or less remove the policy outright.
        Shares.RemoveAll(s => s.Account == account && s.FleetId == fleetId);
        if (units > 1e-9) Shares.Add(new(account, fleetId, gateTier, units, now));
    }

    /// <summary>Lapse a policy; its units return to the pot.  No payout is
    /// due to a departing account (H72§C.2).</summary>
    public bool Lapse(Guid account, uint fleetId)
        => Shares.RemoveAll(s => s.Account == account && s.FleetId == fleetId) > 0;

    /// <summary>A diegetic stamp left at a port (driver
    /// <c>fleet_register_presence</c>): this serviceman flew in, so his
    /// policies on that account are ticking again.</summary>
    public void Touch(Guid account, long now)
    {
        // An indexed loop is used because the with-expression builds a new record that must be
        // written back into the list.
        for (var i = 0; i < Shares.Count; i++)
            if (Shares[i].Account == account) Shares[i] = Shares[i] with { LastFlownUnix = now };
    }

    /// <summary>The lapse rule: the orchestrator calls this once per insurance
    /// tick.  Returns the number of policies that lapsed.</summary>
    public int LapseIdle(long now)
        => Shares.RemoveAll(s => now - s.LastFlownUnix >= LapseSeconds);

    /// <summary>Drain the insurer side of the pot in the given item order — payment-time
    /// adjudication and the shortfall split (p008§market: claim pays first).</summary>
    public double Take(IEnumerable<string> items, double units)
    {
        // Items are drained in the order given. For example, wanting 5 with A holding 3 and B
        // holding 4 takes 3 from A and 2 from B. The result is less than asked when holdings run
        // short.
        double got = 0;
        foreach (var k in items)
        {
            var have = Held.GetValueOrDefault(k);
            var take = Math.Min(units - got, have);
            // Near-empty entries are skipped so dust never counts as a take.
            if (take <= 1e-9) continue;
            Add(k, -take);
            got += take;
            if (units - got <= 1e-9) break;
        }
        return got;
    }

    /// <summary>Direct hold adjustment dispatching on sign.</summary>
    public void Add(string item, double units)
    {
        // Totals of 1e-9 or less, including overdraws, remove the entry, so Held never keeps dust
        // or negative amounts.
        var have = Held.GetValueOrDefault(item) + units;
        if (have <= 1e-9) Held.Remove(item); else Held[item] = have;
    }

    /// <summary>Units held beyond the target horizon-count — the recycle
    /// team's sweep basis (p011 redirect 1/2): one mechanical check, never a
    /// dice roll.</summary>
    public double Surplus(IReadOnlyList<string> items, int gateTier)
        => Math.Max(0, HeldOf(items) - Target(gateTier));

    /// <summary>(item,variant) → units held — the insurer's claim on the
    /// pot's contents.</summary>
    public Dictionary<string, double> Held { get; init; } = new(StringComparer.Ordinal);

    /// <summary>Active policies.</summary>
    public List<ReserveShare> Shares { get; init; } = new();

    /// <summary>Reserve-out queue: losses-to-date past their deadline pull from
    /// the pot, priority over new refill (p010, p011 redirect 2).</summary>
    public List<QueuedClaim> Queue { get; init; } = new();
}
