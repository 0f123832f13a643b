namespace So.Sim.Economy;

// How big / what kind of economy a body has.
public enum MarketClass : byte { Outpost, Colony, Port, Hub, Capital }
