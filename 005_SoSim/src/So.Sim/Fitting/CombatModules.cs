using So.Catalog;

namespace So.Sim.Fitting;

/// <summary>Read-side shapes of the combat modules, whose values are authored in the catalog
/// (combat_module). The record shapes are the one copy of how each reads.</summary>
public sealed record PointDefenceStats(double InterceptsPerSecond, double Range, double DroneDps)
{
    /// <summary>
    /// The gap between intercepts in ticks, rounded away from zero and at least one. At a 60 Hz
    /// tick rate, 2.5 intercepts a second gives 24 ticks.
    /// </summary>
    public int IntervalTicks => System.Math.Max(1, (int)System.Math.Round(SimConstants.SimulationTickHz / InterceptsPerSecond, System.MidpointRounding.AwayFromZero));
}

public sealed record DecoyStats(int IntervalTicks, double Reach, int PerShot = 1);

public sealed record EmpStats(double Strength, double Range, int RechargeTicks);

public sealed record InterdictionStats(double Range, int MaxSizeClass, int OnTicks, int CooldownTicks, double GridShare, double RevealRange);

public sealed record DampenerStats(double TopSpeed, double Thrust, double Range);

public sealed record ShardScreenStats(double Points, int UpTicks, int CooldownTicks);

/// <summary>What a combat module announces about itself: a root module's family, which is read off
/// its id through OriginModules.FamilyOf.</summary>
public static class CombatModules
{
    /// <summary>
    /// The family is read from the root id, so every module sharing a root reports the same family
    /// and meets the same gates.
    /// </summary>
    public static string RootFamily(ModuleDef m) => OriginModules.FamilyOf(m.RootId).Family;
}
