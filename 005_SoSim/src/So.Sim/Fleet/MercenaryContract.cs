namespace So.Sim.Fleet;

/// <summary>The paid contract a hired ship flies under; a worker holding one counts among the hired fleets.</summary>
public sealed record MercenaryContract;
