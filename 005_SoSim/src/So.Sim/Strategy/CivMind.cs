using System.Globalization;
using System.Linq;
using System.Text;

namespace So.Sim.Strategy;

/// <summary>
/// The explainable rule core of the civilization mind.
/// Each policy is a pure, named step from labelled inputs to an answer.
///
/// The randomness is owned by one function: Score multiplies
/// the inputs' weighted product by a jitter of ±15% drawn from
/// Mix(seed, tick, civ, option).
///
/// How: add an option by writing one pure method from an
/// Input span to a decision and letting Score draw the jitter.
/// </summary>
public static class CivMind
{
  /// <summary>
  /// Name only labels the trace line; Score reads only Value.
  /// </summary>
  public readonly record struct Input(string Name, double Value);

  public const double ThreatHalfLifeDays = 30;

  public const double ConquestThreat = 1.0;

  public const double SettleThreat = 0.2;

  public const double VictimThreat = 2.0;
  public const int ThreatReach = 3;
  public const double ThreatForget = 0.05;

  public const double FearLow = 2.0;
  public const double FearHigh = 9.0;

  public const double CoalitionFear = 0.5;

  public const double CoalitionJoin = 0.7;

  public const double ThreatRelation = 1e-3;

  public const double WarThreshold = 0.15;

  public const int GoalSize = 3;
  public const double PactThreshold = 0.22;
  public const double PactAccept = 0.15;
  public const int MaxPacts = 6;
  public const double BreakTrade = -25;
  public const double BreakDefensive = -10;
  public const double FindPerExplorer = 0.03;
  public const int ExploreReach = 4;

  /// <Summary>Named plan option indices — the options enum of the policy.</Summary>
  public const int Settle = 0, Build = 1, Explore = 2, Arm = 3, Reserve = 4, Plans = 5;

  /// <summary>
  /// Indexed by the plan constants above, so its order must match Settle through Reserve.
  /// </summary>
  public static readonly string[] PlanNames = ["settle", "build", "explore", "arm", "reserve"];

  public static double Clamp01(double x) =>
    x < 0 ? 0 :
    x > 1 ? 1 :
    x;

  /// <Summary>Smoothstep of x over [lo, hi].</Summary>
  public static double Rise(double x, double lo, double hi)
  {
    // t is clamped before the cubic, so x at or beyond either bound gives exactly 0 or 1. An x a
    // quarter of the way from lo to hi gives 0.15625.
    double t = Clamp01((x - lo) / (hi - lo));
    return t * t * (3 - 2 * t);
  }

  /// <summary>
  /// Mirrors Rise: 1 at or below lo, 0 at or above hi.
  /// </summary>
  public static double Fall(double x, double lo, double hi) => 1 - Rise(x, lo, hi);

  /// <Summary>Saturating map of a quantity onto [0, 1): the half reaches .5.</Summary>
  public static double Sat(double x, double half) => x <= 0 ? 0 : x / (x + half);

  /// <Summary>A score's floor: even a dead-soft score keeps the floor.</Summary>
  public static double Soft(double v, double floor) => floor + (1 - floor) * Clamp01(v);

  /// <Summary>The only randomness: a deterministic, order-free draw in [0.85, 1.15).</Summary>
  public static double Jitter(ulong seed, long tick, int civ, ulong option) =>
    0.85 + 0.3 * ((SplitMix.Mix(seed, (ulong)tick, 0xC1A10000UL + ((ulong)civ) * 64 + option) >> 11) * 1.1102230246251565e-16);

  /// <Summary>Jitter-class draw in [0, 1) for a non-civ key.</Summary>
  public static double Draw(ulong seed, long tick, int key, ulong option) =>
    (SplitMix.Mix(seed, (ulong)tick, 0xD7A30000UL + ((ulong)key) * 64 + option) >> 11) * 1.1102230246251565e-16;

  /// <Summary>The named score: multiply the labelled inputs, draw once.</Summary>
  public static double Score(ReadOnlySpan<Input> inputs, double weight, double jitter)
  {
    // The jitter is applied once per score, not once per input. Any zero input zeroes the score:
    // weight 2, jitter 1.1 and inputs 0.5 and 0.8 give 0.88.
    double s = weight * jitter;
    foreach (var i in inputs) s *= i.Value;
    return s;
  }

  /// <Summary>Inputs, loudest first — the deterministic trace line.</Summary>
  public static string Inputs(ReadOnlySpan<Input> inputs)
  {
    var sorted = inputs.ToArray();
    // Sorts a copy, so the caller's span keeps its order; the highest value comes first.
    Array.Sort(sorted, (x, y) => y.Value.CompareTo(x.Value));
    var text = new StringBuilder();
    foreach (var x in sorted)
    {
      if (text.Length > 0) text.Append(", ");
      // Invariant culture keeps the trace the same across machine locales, with two decimals, so
      // 0.5 prints as 0.50.
      text.Append(x.Name).Append(' ').Append(x.Value.ToString("0.00", CultureInfo.InvariantCulture));
    }
    return text.ToString();
  }

  /// <Summary>A name list as prose: "a, b and c".</Summary>
  public static string Join(IReadOnlyList<string> names) => names.Count switch
  {
    0 => "",
    1 => names[0],
    _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1]
  };

  /// <Summary>A number, culture-invariant, for sentences.</Summary>
  public static string F(double v, string format = "0.0") => v.ToString(format, CultureInfo.InvariantCulture);
}

/// <summary>
/// One line of a civ's why log: what it decided, when, from what.
/// </summary>
public sealed record WhyEntry(long Tick, int Civ, string Kind, string Text, string Inputs);
