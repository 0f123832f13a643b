using So.Sim.Economy;

namespace So.Sim.Crafting;

// Station crafting facilities. `MinClass` is the market class a station must have for this facility
// to be fittable.
public sealed record FacilityDef(string Id, string Name, MarketClass MinClass);
