/*
 * Holds the throat-anchor constants, maps anchor lines to a reserved block of ids and back, and
 * gates work on skill levels, a per-plan cap and the throat's kind.
 */
using So.Sim.World;

namespace So.Sim.Territory;

public static class ThroatAnchors
{
    public const uint IdBase = 939_524_096u;
    public const string Holder = "throat";
    public const string Item = "item.throat_anchor";
    public const string ResearchId = "res.throat_anchor";
    public const string WormholeTransitId = "flight.wormhole";
    public const string GateEngineeringId = "manufacturing.gate_engineering";
    public const string AnomalyId = "survey.anomaly";
    public const int ProjectsPerSide = 1;
    public const long Credits = 29_400_000L;
    public const double Reach = 3000d;

    /// <summary>
    /// The range is half-open, so IdBase + 1_048_576 falls outside.
    /// </summary>
    public static bool IsAnchorId(uint id) =>
        id >= IdBase && id < IdBase + 1_048_576u;

    public static uint IdOf(int line) => (uint)(IdBase + line);
    public static int LineOf(uint id) => (int)(id - IdBase);

    /// <summary>
    /// All three thresholds must hold; anomaly 3 fails even with the other two skills at 5.
    /// </summary>
    public static bool Skilled(int transit, int gateEngineering, int anomaly) =>
        transit >= 3 && gateEngineering >= 3 && anomaly >= 4;

    /// <summary>
    /// The returned value is rounded, then floored at 1, so 0.4 rounds to 0 and becomes 1.
    /// </summary>
    public static int Cap(GalaxyPlan plan) =>
        Math.Max(1, (int)Math.Round(ThroatBook.L(plan, 6.0)));

    public static GateBuild NewBuild() => new()
    {
        MaterialFactor = 1.0,
        TimeFactor     = 1.0,
    };

    /// <summary>Only a wandering throat can be stabilized.</summary>
    public static bool Stabilizable(ThroatKind placed) => placed == ThroatKind.Wandering;
}
