using So.Sim.Fitting;

namespace So.ClientCore;

/// <summary>
/// One installed beam in the player's words: its module and the beam's stats.
/// </summary>
public readonly record struct LightStatsView(ModuleDef Module, LightStats Beam);
