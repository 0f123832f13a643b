namespace So.Sim.World;

/// <summary>How deep a point lies in a star's hazard bands, outermost first: the scanner glare,
/// the heat that burns hulls, and the no-fly disc.</summary>
public enum HeatZone : byte { None, Glare, Extreme, Critical }
