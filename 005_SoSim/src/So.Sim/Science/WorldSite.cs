namespace So.Sim.Science;

/// <summary>One science site on a generated world.</summary>
public sealed record WorldSite(int Index, WorldSiteKind Kind);
