namespace So.Sim.Strategy;

/// <summary>
/// Every tunable strategic-layer number: the tick cadence, the catch-up bound, the scoring weights
/// and mint target, the superpower and war thresholds, the war / truce / rebellion durations, and
/// how much news is kept.
/// </summary>
public sealed record StrategicConfig
{
  /// <summary>Simulation minutes per strategic tick.</summary>
  public int TickMinutes { get; init; } = 10;

  /// <summary>Most ticks one dispatched advance may cover: 2016 = one in-game week.</summary>
  public int MaxCatchUpTicks { get; init; } = 2016;

  /// <summary>Origin-civ slot of the player's civ.</summary>
  public int PlayerOriginCiv { get; init; }

  /// <summary>The weight on a civ's true score within its relation weights.</summary>
  public double ProtectedWeight { get; init; } = 0.2;

  /// <summary>The per-capita mint scale.</summary>
  public double MintScale { get; init; } = 1.0;

  /// <summary>The per-capita mint tuning target.</summary>
  public double MintTarget { get; init; }

  /// <summary>The live tuning: the defaults with the calibrated mint target.</summary>
  public static StrategicConfig Live => new StrategicConfig { MintTarget = 32066.666666666664 };

  /// <summary>The true-score leader's share of the summed positive scores that earns a superpower flag.</summary>
  public double SuperpowerShare { get; init; } = 0.08;

  /// <summary>Equilibrium score-share a defensive war fights toward, in <c>[0, 1]</c>.</summary>
  public double WarThreshold { get; init; } = 0.15;

  /// <summary>Whether the win-driven truce extension is active.</summary>
  public bool ThreatMemory { get; init; } = true;

  /// <summary>Most defensive wars one civ may carry at once.</summary>
  public int MaxWarsPerCiv { get; init; } = 3;

  /// <summary>Shortest a starting war runs, in ticks (one day).</summary>
  public int MinWarTicks { get; init; } = 144;

  /// <summary>Longest a starting war runs, in ticks (one week).</summary>
  public int MaxWarTicks { get; init; } = 2016;

  /// <summary>Ticks of peace after a war closes before the same pair may fight again.</summary>
  public int TruceTicks { get; init; } = 432;

  /// <summary>Shortest a lost city holds out before its province can rise, in ticks.</summary>
  public int MinRebellionTicks { get; init; } = 36;

  /// <summary>Longest a lost city holds out before its province may rise, in ticks (three days).</summary>
  public int MaxRebellionTicks { get; init; } = 432;

  /// <summary>Unrest a lost city must be carrying before it may rise.</summary>
  public double RebellionUnrest { get; init; } = 0.8;

  /// <summary>How many of the newest news entries stay visible.</summary>
  public int NewsKept { get; init; } = 200;
}
