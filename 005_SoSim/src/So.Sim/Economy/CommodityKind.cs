/*
 * Commodity categories stored in a byte; Ore is zero, the default value.
 */
namespace So.Sim.Economy;

public enum CommodityKind : byte { Ore, Ice, Scrap, Good, CorePart, ShipPart, Fuel }
