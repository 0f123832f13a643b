using System;
using So.Sim.History;

namespace So.Sim.World;

/// <summary>
/// Holds one plan for the whole process; Use replaces it for every caller, and every query answers
/// null until a plan is set.
/// </summary>
public static class RegionTag
{
    static GalaxyPlan _plan;

    /// <summary>
    /// Passing null switches every lookup back to its no-plan answer.
    /// </summary>
    public static void Use(GalaxyPlan plan) => _plan = plan;

    public static bool Active => _plan != null;
    public static GalaxyPlan Plan => _plan;

    /// <summary>The theme key a system is dressed in — or null with no plan.</summary>
    public static string ThemeOf(uint systemId) =>
        _plan == null || systemId >= (uint)_plan.Count ? null : KeyOf(_plan.Theme[systemId]);

    /// <summary>The danger tier a system is generated with, when there is a plan.</summary>
    public static int? DangerTierOf(uint systemId) =>
        _plan == null || systemId >= (uint)_plan.Count ? null : _plan.Danger[systemId] / 100;

    /// <summary>The accessibility edge a system is generated with — its neighbour's theme, the edge's crossing tier, and whether it is off its own theme.</summary>
    public static (string Theme, int Crossing, bool OffBand)? EdgeOf(uint systemId) =>
        _plan == null || systemId >= (uint)_plan.Count ? null :
        (KeyOf(_plan.NeighbourTheme[systemId]), _plan.Edge[systemId] & 0b11, _plan.OffTheme((int)systemId));

    /// <summary>The depth down the rim a system was written with — or null with no plan.</summary>
    public static int? RimDepthOf(uint systemId) =>
        _plan == null || systemId >= (uint)_plan.Count ? null : _plan.RimDepth((int)systemId);

    /// <summary>
    /// The band, danger and rim depth the plan wrote for <paramref name="system"/> — or null where there is no plan,
    /// the id is outside it, or the system does not stand where the plan put it.
    /// </summary>
    public static (int Band, int Danger, int Depth)? PlaceOf(StarSystem system)
    {
        if (_plan == null || system.Id >= (uint)_plan.Count) return null;
        // A foreign id can carry our index: reject any whose place is not the one the
        // plan had here — every coordinate was divided by 1000 exactly once.
        int i = (int)system.Id;
        // Plan coordinates are in thousandths, so the 0.001 tolerance is one plan unit.
        if (Math.Abs(system.MapPosition.X - _plan.X[i] / 1000d) > 0.001 || Math.Abs(system.MapPosition.Y - _plan.Y[i] / 1000d) > 0.001) return null;

        // Band and danger come back as the plan's raw values; danger is not reduced to a tier
        // here, unlike DangerTierOf.
        return ((int)_plan.Band[system.Id], (int)_plan.Danger[system.Id], _plan.RimDepth(i));
    }

    /// <summary>
    /// Keys are short names, not the enum names (DustyReaches → dusty, ColdLattice → lattice); any
    /// value not listed reads as plain.
    /// </summary>
    public static string KeyOf(PlanTheme t) => t switch
    {
        PlanTheme.Plain => "plain", PlanTheme.DustyReaches => "dusty", PlanTheme.Quiet => "quiet",
        PlanTheme.Rookery => "rookery", PlanTheme.Orchard => "orchard", PlanTheme.Saltflats => "saltflats",
        PlanTheme.Tidewater => "tidewater", PlanTheme.Furnace => "furnace", PlanTheme.Cinderfield => "cinderfield",
        PlanTheme.Graveyard => "graveyard", PlanTheme.Strongbox => "strongbox", PlanTheme.LanternCountry => "lantern",
        PlanTheme.Crowd => "crowd", PlanTheme.Weave => "weave", PlanTheme.Veilfall => "veilfall",
        PlanTheme.Ringlands => "ringlands", PlanTheme.HomeReaches => "home", PlanTheme.ColdLattice => "lattice",
        PlanTheme.OldReef => "reef",
        _ => "plain",
    };
}
