namespace So.Sim.Logistics;

using So.Sim.Economy;

/// <summary>What the pilot has already spent at this board: the planner hours of accepted, undelivered posters, decayed by when they were accepted.</summary>
public sealed record BoardUse(double Spent, long AtUnix, double Dockings, long DockingsAtUnix)
{
    /// <summary>
    /// All zero. With nothing spent, SpentNow is 0 whatever AtUnix holds, and with no dockings the
    /// traffic factor is 1. So a fresh outpost board off the core offers its bare pool of 4 × 12 /
    /// (24 × ln 2) ≈ 2.89 planner hours, and a core one 1.5 times that, about 4.33.
    /// </summary>
    public static BoardUse Fresh { get; } = new(0, 0, 0, 0);
}

/// <summary>
/// Posting budgets: a board keeps only as many of its live offers as its market
/// class can write planner hours for in a day. Pilot traffic raises the budget;
/// a pilot's own accepted work spends it down and it refills at the desk's reset.
/// </summary>
public static class BoardBudgets
{
    /// <summary>Headroom for an empire's core patch; the rim says no.</summary>
    public const double CoreFactor = 1.5;

    /// <summary>Traffic can at most quadruple a board's writing hours.</summary>
    public const double TrafficCap = 4;

    /// <summary>Docks an hour that double the writing hours.</summary>
    public const double TrafficPilots = 40;

    /// <summary>How long a dock stays in the traffic reading.</summary>
    public const double TrafficWindowHours = 7 * 24;

    /// <summary>The planner hours a board's market chain can write in a day.</summary>
    public static double PlannerHoursPerDay(MarketClass c) => c switch
    {
        MarketClass.Outpost => 4,
        MarketClass.Colony => 10,
        MarketClass.Port => 24,
        MarketClass.Hub => 60,
        _ => 150, // mega
    };

    /// <summary>How fast a board's writing hours come back, in hours: markets trade faster than outposts.</summary>
    public static double HalfLifeHours(MarketClass c) => c switch
    {
        MarketClass.Outpost => 12,
        MarketClass.Colony => 10,
        MarketClass.Port => 8,
        MarketClass.Hub => 6,
        _ => 4,
    };

    /// <summary>Docks per hour this week: a week of dockings over its hours, so a busy station reads busy and a week away leaves a lull.</summary>
    public static double DockingsPerHour(BoardUse use, long nowUnix)
        => DockingsNow(use, nowUnix) / TrafficWindowHours;

    /// <summary>
    /// Dockings fade by a factor of e per window, not by half: one TrafficWindowHours later the
    /// reading is about 0.37 of itself. A clock behind DockingsAtUnix counts as no time passed, so
    /// the reading never grows on its own. A steady 40 docks an hour settles near 40 × 168 = 6720,
    /// which reads as 40 an hour and doubles the budget. The cap of 4 needs 120 an hour.
    /// </summary>
    static double DockingsNow(BoardUse use, long nowUnix)
        => use.Dockings * Math.Exp(-Math.Max(0, nowUnix - use.DockingsAtUnix) / 3600.0 / TrafficWindowHours);

    /// <summary>Budget multiplier from pilot traffic: a probe's few docks is nothing, a hub's thousands is near the cap.</summary>
    public static double TrafficFactor(double dockingsPerHour)
        => Math.Min(TrafficCap, 1 + Math.Max(0, dockingsPerHour) / TrafficPilots);

    /// <summary>Planner hours a board may carry in a day; same pilot, same day.</summary>
    public static double Daily(MarketClass c, bool core, double dockingsPerHour)
        => PlannerHoursPerDay(c) * (core ? CoreFactor : 1) * TrafficFactor(dockingsPerHour);

    /// <summary>Stock of planner hours: the decay equilibrium of <see cref="Daily"/>, so a daily-budget board sits at its writing rate once the pilot has drifted around.</summary>
    public static double Pool(MarketClass c, bool core, double dockingsPerHour)
        => Daily(c, core, dockingsPerHour) * HalfLifeHours(c) / (24 * Math.Log(2));

    /// <summary>What the pilot still carries from here, after decay since they accepted.</summary>
    public static double SpentNow(BoardUse use, MarketClass c, long nowUnix)
        => use.Spent <= 0
            ? 0
            : use.Spent * Math.Pow(2, -Math.Max(0, nowUnix - use.AtUnix) / 3600.0 / HalfLifeHours(c));

    /// <summary>Planner hours a pilot may still take from this board.</summary>
    public static double Available(BoardUse use, MarketClass c, bool core, long nowUnix)
        => Math.Max(0, Pool(c, core, DockingsPerHour(use, nowUnix)) - SpentNow(use, c, nowUnix));

    /// <summary>The board after the pilot accepts a poster, worth this many planner hours.</summary>
    public static BoardUse Spend(BoardUse use, MarketClass c, long nowUnix, double plannerMinutes)
        => use with { Spent = SpentNow(use, c, nowUnix) + Math.Max(0, plannerMinutes) / 60, AtUnix = nowUnix };

    /// <summary>The board after a dock: the decayed traffic reading plus one.</summary>
    public static BoardUse Docked(BoardUse use, long nowUnix)
        => use with { Dockings = DockingsNow(use, nowUnix) + 1, DockingsAtUnix = nowUnix };

    /// <summary>The offers a pilot with <paramref name="availableHours"/> left still sees: those whose writing hours fit, the rest held over.</summary>
    public static IReadOnlyList<JobOffer> Posted(IReadOnlyList<JobOffer> live, double availableHours)
        => live.Where(o => o.PlannerMinutes / 60 <= availableHours + 1e-9).ToArray();
}
