namespace So.Sim.Science;

/// <summary>
/// The blight calling's tunable constants.
/// </summary>
public sealed record BlightNumbers
{
    /// <summary>
    /// Defence cut a deployment gives, cumulative.
    /// </summary>
    public double[] DeploymentCut { get; init; } = [0, 0.1, 0.12, 0.15];
    /// <summary>
    /// Hours a standing deployment lasts.
    /// </summary>
    public double[] DeploymentHours { get; init; } = [0, 6, 8, 10];
    /// <summary>
    /// Defence a potency fights through each hour.
    /// </summary>
    public double PotencyCut { get; init; } = 0.02;
    /// <summary>
    /// Hours before potency goes — a blight runs rampant at its birth.
    /// </summary>
    public double PotencyHours { get; init; } = 1;
    /// <summary>
    /// The limit of what one contract cuts from defence.
    /// </summary>
    public double MaxCut { get; init; } = 0.21;
    /// <summary>
    /// Hours the cuts last, defence keeping what rank restores.
    /// </summary>
    public double MaxHours { get; init; } = 13;
    /// <summary>
    /// Hours another contract till the reading clears from a surface.
    /// </summary>
    public double LockoutHours { get; init; } = 12;
    /// <summary>
    /// The lockout a launch or an axe debarks into, the cells stepping the release clock outrunning it.
    /// </summary>
    public double LockoutHoursCountermeasures { get; init; } = 24;
    /// <summary>
    /// The metres a countermeasure holds the outbreak back to.
    /// </summary>
    public double RangeMetres { get; init; } = 10000;
    /// <summary>
    /// Seconds of the canister's run, the clock a countermeasure counts down.
    /// </summary>
    public double ReleaseSeconds { get; init; } = 30;
    /// <summary>
    /// What a countermeasure holds the blight back, cumulative.
    /// </summary>
    public double[] Countermeasures { get; init; } = [0, 0.2, 0.3, 0.4];
    /// <summary>
    /// What two cleansing cells weaken the nova and the bloom by.
    /// </summary>
    public double DeconWeaker { get; init; } = 0.1;
    /// <summary>
    /// What two cleansing cells shorten the release by.
    /// </summary>
    public double DeconShorter { get; init; } = 0.1;
    /// <summary>
    /// What two containment cells weaken the nova and the bloom by.
    /// </summary>
    public double ScreenWeaker { get; init; } = 0.1;
    /// <summary>
    /// The most a steward's aim may be turned down to, so one organ cannot balk a launch by itself.
    /// </summary>
    public double DefenceCap { get; init; } = 0.6;
    /// <summary>
    /// Defence each cleansing rank wipes off the contract's limit.
    /// </summary>
    public double[] CleansingPerHour { get; init; } = [0, 0.1, 0.15, 0.2];
    /// <summary>
    /// How much defence every alarmed vessel nearby wipes from the bitten one, per rank.
    /// </summary>
    public double GuardCleansingShare { get; init; } = 0.5;
    /// <summary>
    /// The metres another connected vessel cleans from.
    /// </summary>
    public double CleanseRangeMetres { get; init; } = 10000;
    /// <summary>
    /// Hours a long with a want on it wants for.
    /// </summary>
    public double WantedHours { get; init; } = 24;
    /// <summary>
    /// Hours a docked vessel owes the OPA per want, before its sense of the reach is spent.
    /// </summary>
    public double CustomsFineHours { get; init; } = 1;
}
