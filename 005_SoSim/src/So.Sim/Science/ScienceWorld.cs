namespace So.Sim.Science;

/// <summary>Generated science-relevant sites for one body.</summary>
public sealed record ScienceWorld(uint System, uint Body, IReadOnlyList<WorldSite> Sites);
