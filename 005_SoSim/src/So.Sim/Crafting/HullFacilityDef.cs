using So.Sim.Economy;

namespace So.Sim.Crafting;

/// <summary>
/// One facility's constants: the capability and the speed.
/// </summary>
public sealed record HullFacilityDef(
    HullFacility Kind,
    string Name,
    int MaxTier,
    double Speed,
    MarketClass MinClass);
