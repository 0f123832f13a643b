namespace So.Sim.Economy;

/// <summary>An offer's location, for the geography alias.</summary>
public sealed record OfferPoint(uint System, uint Body, int Web, string Kind);
