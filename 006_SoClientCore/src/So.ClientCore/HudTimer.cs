using So.Contracts;

namespace So.ClientCore;

/// <summary>
/// A timer that is shown, as opposed to one that is obeyed.
///
/// Counts down on the HUD for the jump charge, sovereignty capture
/// and wanted status. The server decides when every one of them
/// ends, so nothing here limits anything (a warp that drops one tick
/// early because the client divided differently is exactly the bug
/// the interdiction lines exist to prevent). Which is why this is a
/// model and not part of Avalonia, so that the rule is tested and the
/// two toolkits agree for free.
/// </summary>
/// <param name="Left">In `[0, 1]`: how much of the thing is still to go.</param>
public readonly record struct HudTimer(double Left, long Seconds);

/// <summary>
/// The Flight HUD's numbers, worked out once rather than per
/// platform - which is the whole reason this lives in ClientCore.
///
/// Every input is already on the client: the arrival ticks and the
/// wanted roster from the server, the capture clock the same way,
/// the colonies and the week's ledger from the wallet. A counter read
/// from a side table noticed only at arrival is the reason this
/// exists: the arrival sets the altitude but not the elapsed time the
/// bar is drawn against.
/// </summary>
public static class HudReadouts
{
    /// <summary>The wanted run long enough for a red target to mean it.</summary>
    public static readonly long WantedAttackSeconds = (long)So.Sim.Social.LawRules.WantedFor.TotalSeconds;
    public static readonly long WantedFleeSeconds   = (long)So.Sim.Social.LawRules.FledFor.TotalSeconds;

    /// <summary>
    /// Arrival close on. Null once there, or when the tick rate is
    /// not known.
    /// </summary>
    public static HudTimer? Arrival(long untilTick, long fromTick,
        long nowTick, int tickRate)
    {
        // Arrival is reached once the current tick hits the target, and a rate of zero or below
        // would divide by zero for the seconds.
        if (untilTick <= nowTick || tickRate <= 0) return null;
        // Counting from the earlier of start and now keeps the bar full if the start tick is ahead
        // of the clock, and the floor of 1 keeps the divisor non-zero.
        var total = Math.Max(1, untilTick - Math.Min(fromTick, nowTick));
        var left  = untilTick - nowTick;
        // Ceiling shows a part second as 1, so the count never reads 0 while still travelling. For
        // example, until 130, from 100, now 115 and rate 30 gives Left 0.5 and 1 second.
        return new(Math.Clamp(left / (double)total, 0, 1),
            (long)Math.Ceiling(left / (double)tickRate));
    }

    /// <summary>
    /// The roster can hold several factions at once (an elite party, a
    /// company of guards); the HUD shows the longest-running entry that
    /// has not yet run out.
    /// </summary>
    public static (HudTimer, string)? Wanted(IReadOnlyList<WantedInfo>? wanted, long nowUnixSeconds)
    {
        if (wanted is null) return null;
        // Strictly greater keeps the first of several entries ending together, and entries already
        // run out are skipped. An empty roster ends up as null, like a null one.
        WantedInfo? entry = null;
        foreach (var w in wanted)
            if (w.UntilUnixSeconds > nowUnixSeconds
                && (entry is null || w.UntilUnixSeconds > entry.UntilUnixSeconds))
                entry = w;
        if (entry is null) return null;
        var left    = entry.UntilUnixSeconds - nowUnixSeconds;
        // The bar is drawn against the attack run while that much or less is left. Beyond it, the
        // bar uses the longer of what is left and the flee run, so Left stays at or below 1.
        var full    = left <= WantedAttackSeconds ? WantedAttackSeconds : Math.Max(left, WantedFleeSeconds);
        return (new(Math.Clamp(left / (double)full, 0, 1), left), entry.Faction);
    }

    /// <summary>
    /// The capture clock, run forward from the server's tick at the
    /// view's rate. Null when there is no view or no clock running.
    /// </summary>
    public static HudTimer? Sovereign(SovereignView view, long nowTick)
    {
        // Seconds of zero means no clock, and the check also keeps the later division off zero.
        if (view is not { Seconds: > 0 and var full }) return null;
        // Negative elapsed ticks are held at zero so the clock never runs backwards, and the
        // result is floored at 0. For example, 100 seconds left and 60 ticks later at Rate 1
        // leaves 98.
        var left = Math.Max(0, view.SecondsLeft - Math.Max(0, nowTick - view.ServerTick) / 30.0 * view.Rate);
        return new(Math.Clamp(left / full, 0, 1), (long)Math.Ceiling(left));
    }

    /// <summary>
    /// What the colonies are worth this week and how many are in
    /// trouble. Null when there is nothing worth a line - not the
    /// account's colonies, or none of them owned.
    /// </summary>
    public const string ColonyTradeKind = "colony_trade";

    public static ColonyIncome? Colonies(ColonyView? yours, LedgerSummary? ledger)
    {
        if (yours is not { All: true } || ledger is null) return null;
        var owned = yours.Colonies.Where(c => c.YouOwn).ToArray();
        // No owned colony gives no line rather than a zero line.
        if (owned.Length == 0) return null;
        return new(ledger.Week.Where(l => l.Kind == ColonyTradeKind).Sum(l => l.Amount),
            owned.Length, owned.Count(Trouble));
    }

    /// <summary>
    /// A shortfall is trouble, and so is a colony running at part
    /// output.
    /// </summary>
    public static bool Trouble(ColonyInfo c)
        => c.ShortOf.Length > 0 || c.Output is > 0 and < 1;
}

/// <param name="Week">Credits from colony trade in this week's ledger.</param>
/// <param name="Problems">
/// Colonies in trouble, by the test in <see cref="HudReadouts.Trouble"/>.
/// </param>
public readonly record struct ColonyIncome(long Week, int Colonies, int Problems);
