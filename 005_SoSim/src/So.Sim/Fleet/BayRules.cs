namespace So.Sim.Fleet;

// Flight-craft timings and budgets.
public static class BayRules {
    // The bay launches one ready craft per ten ticks.
    public const int LaunchIntervalTicks = 10;

    public const int LaunchTicks = 30;

    // No command for this long and the craft works its own way home.
    public const int BingoGraceTicks = 1800;

    /// <summary>
    /// Half of ClaimWindowTicks: 18000 against 36000 ticks.
    /// </summary>
    public const int OwnerWindowTicks = 18000;

    public const int ClaimWindowTicks = 36000;

    // Reaching the friendly parent's work range means coming within this many metres.
    public const double LandingReach = 40d;

    /// <summary>
    /// At 150 metres this is almost four times LandingReach of 40.
    /// </summary>
    public const double PickupReach = 150d;

    /// <summary>
    /// Same number as PickupReach, 150, but this one is a speed, not a distance.
    /// </summary>
    public const double LandingSpeed = 150d;

    public const int UnloadTicks = 180;

    // A cargo craft loads or unloads at 75% of its work speed.
    public const double WorkSpeedShare = 0.75;

    public const int WreckTicks = 90;

    public const double OrbitGap = 160d;

    public const int OrbitTicks = 1800;
}
