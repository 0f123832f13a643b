namespace So.Sim.History;

/// <summary>Where a showcase sits: its origin and the band range it spans.</summary>
public sealed record ShowcaseRegion(string Origin, ShowcaseBand From, ShowcaseBand To, int PreferredBand);
