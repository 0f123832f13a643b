/*
 * Ore families and ore types stored in bytes; Iron and Structure are zero.
 */
namespace So.Sim.Mining;

public enum OreFamily : byte { Structure, Circuit, Energy, Volatile, Life, Scrap }

public enum OreType : byte {
    Iron,
    NickelIron,
    Copper,
    WaterIce,
    RepairScrap,
    Bauxite,
    SilicaSand,
    CarbonRock,
    NitrogenIce,
    Sulphur,
    PhosphateRock,
    Titanium,
    Cobalt,
    Tungsten,
    Uranium,
    LithiumSalt,
    Platinum,
    Iridium,
    RareEarth,
    SingingQuartz,
    ShiverRock,
    EmberSalt,
    /// <summary>
    /// Count is 22, one past EmberSalt, so it equals the number of types only while new ores go
    /// above it.
    /// </summary>
    Count,
}
