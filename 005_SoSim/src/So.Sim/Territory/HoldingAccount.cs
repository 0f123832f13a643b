namespace So.Sim.Territory;

using So.Sim.Science;
using So.Sim.Social;

/// Where the recruiter's money is, per holding: one planet bill for the
/// whole holding, funded out of the recruiter's account. `Budget` is its
/// ledger standing, not physical currency: draws come out of the bank at
/// billing time — a player spending their own cash to keep what they hold.
public sealed record HoldingAccount
{
    public Guid Owner { get; init; }
    /// The pinned ask.
    public SaleOffer Offer { get; init; } = SaleOffer.None;
    public double Budget { get; init; }
    /// The unpaid bill, capped at four weeks of the rate.
    public double Arrears { get; init; }
    /// Moment the holding was last billed through.
    public double BilledTo { get; init; }
    /// Lifetime paid.
    public double UpkeepPaid { get; init; }
    /// The low-budget warning's edge: cleared once the budget is no longer low.
    public bool LowWarned { get; init; }
    /// Whether lost assets are rebought automatically.
    public bool Reinforce { get; init; }
    /// Fund order. Null is the default stance; a set value is a standing order.
    public bool? PlatformsFirst { get; init; }
    /// Rebuys waiting to be funded, in order.
    public Reinforcement[] Queue { get; init; } = [];
    /// Planning figure handed to the rebuy queue.
    public int MaintenancePlanning { get; init; }
    public ScienceSite? Science { get; init; }
    public BarSite? Bar { get; init; }
}

/// What holding the account costs and how the budget ledger moves.
public static class PlanetBudget
{
    /// Seconds between bills — the billing clock.
    public const double BillSeconds = 86400;
    /// The arrears cap in weeks.
    public const long TopUpPlaceholderUnused = 0;
    public const double ArrearsCapWeeks = 4;
    /// The top-up credit, applied by the caller.
    public const long TopUp = 5000;
    public const long MaxBudget = 10_000_000_000;

    /// Whether a bill is owed at `now`.
    public static bool Due(HoldingAccount a, double now) =>
        a.BilledTo <= 0 || now - a.BilledTo >= BillSeconds;

    /// One bill: upkeep for the elapsed time plus the extra per week, drawn
    /// from the budget as far as the bank covers it; the rest goes into
    /// arrears, capped at four weeks of the rate. Returns the held cash
    /// drawn for the bill alone — the TopUp credit is separate, sourced by
    /// the caller.
    public static (HoldingAccount Account, long Drawn) Bill(
        HoldingAccount a, int blocPlanets, double now, double bank,
        double extraPerWeek = 0)
    {
        // An account never billed only gets its clock started at now and pays nothing. A now at or
        // before the last bill leaves the account untouched. Both cases return zero drawn.
        if (a.BilledTo <= 0 || now <= a.BilledTo)
            return (a.BilledTo <= 0 ? a with { BilledTo = now } : a, 0);
        // Extra is prorated by the week: 700 per week over one 86400-second bill gives 700 × 86400
        // / 604800 = 100. A negative rate counts as zero.
        double extra = Math.Max(0, extraPerWeek)
            * Math.Max(0, now - a.BilledTo) / 604800;
        double due = HoldingsUpkeep.Owed(blocPlanets, now - a.BilledTo) + extra;
        double owed = a.Arrears + due;
        // Draws the least of budget, bank and owed, floored to whole units. The 1e-9 lets a sum
        // like 99.9999999999 count as 100. Budget 500, bank 300 and owed 420.5 draw 300.
        long drawn = (long)Math.Floor(
            Math.Min(Math.Max(0, Math.Min(a.Budget, bank)), owed) + 1e-9);
        // Arrears above four weeks of the rate plus extra are dropped, not carried into the next
        // bill.
        double cap = (HoldingsUpkeep.PerPlanet(blocPlanets)
            + Math.Max(0, extraPerWeek)) * ArrearsCapWeeks;
        return (a with
        {
            Budget = a.Budget - drawn,
            Arrears = Math.Min(cap, Math.Max(0, owed - drawn)),
            BilledTo = now,
            UpkeepPaid = a.UpkeepPaid + drawn,
        }, drawn);
    }

    /// Whether any arrears stand.
    public static bool InArrears(HoldingAccount a) => a.Arrears >= 1;

    /// The budget is running low against the next bill.
    public static bool Low(HoldingAccount a, int blocPlanets) =>
        a.Budget < HoldingsUpkeep.PerPlanet(blocPlanets);

    /// <summary>
    /// The warning flag is cleared only when the new budget is at or above the low mark, so the
    /// warning can fire again on the next drop.
    /// </summary>
    public static HoldingAccount SetBudget(HoldingAccount a, double budget, int blocPlanets)
    {
        var next = a with { Budget = Math.Clamp(budget, 0, MaxBudget) };
        return Low(next, blocPlanets) ? next : next with { LowWarned = false };
    }

    /// Auto-rebuy: a loss is queued unless auto-rebuy is off or the asset
    /// is already queued (platform entries may queue more than once). The
    /// account changes only when the queue actually grew.
    public static HoldingAccount Enqueue(HoldingAccount a, Reinforcement lost)
    {
        if (!a.Reinforce || (!lost.Platform &&
            a.Queue.Any(r => r.Asset == lost.Asset))) return a;
        var q = Reinforcements.Enqueue(a.Queue, lost, a.MaintenancePlanning);
        // Reinforcements.Enqueue may decline the entry. When the count is unchanged, the same
        // account is returned.
        return q.Count != a.Queue.Length ? a with { Queue = q.ToArray() } : a;
    }

    /// Rebuys funded while the budget lasts. Returns the schedule, the
    /// updated account, and the amount spent for the caller to settle
    /// from the bank (this takes no credit reference) — rounded up,
    /// less 1e-9.
    public static (IReadOnlyList<Reinforcement> Now, HoldingAccount A, long Spent)
        Fund(HoldingAccount a, double bank)
    {
        double available = Math.Max(0, Math.Min(a.Budget, bank));
        var (raid, keep, left) = Reinforcements.Fund(
            a.Queue, available, a.Reinforce, InArrears(a), a.PlatformsFirst);
        if (raid.Count == 0) return ([], a, 0);
        // Rounded up: available 1000 with 699.5 left spends 301. The 1e-9 keeps float noise such
        // as 300.0000000001 from becoming 301.
        long spent = (long)Math.Ceiling(available - left - 1e-9);
        return (raid, a with
        {
            Queue = keep.ToArray(),
            Budget = Math.Max(0, a.Budget - spent),
        }, spent);
    }
}
