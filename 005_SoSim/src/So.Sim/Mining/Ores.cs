namespace So.Sim.Mining;

/// <summary>
/// The 22 ore-type facts: tiers [0/1/2 = M0/M1/M2], reference prices, element families,
/// processing matrix, crystal flags, hardness and ice flags.
/// </summary>
public static class Ores
{
    /// <summary>22</summary>
    public const int Count = 22;
    /// <summary>11</summary>
    public const int M0Count = 11;

    /// <summary>The plain country rock a cut below full grade breaks out as.</summary>
    public const OreType Basalt = OreType.SilicaSand;

    /// <summary>0 = M0, 1 = M1, 2 = M2.</summary>
    public static int Tier(OreType ore) =>
        (int)ore < 16 ? ((int)ore < M0Count ? 0 : 1) : 2;

    /// <summary>True for the crystal-flagged ores.</summary>
    public static bool IsCrystal(OreType ore) =>
        ore is OreType.RareEarth or OreType.SingingQuartz;

    /// <summary>The matrix ingredient of an M2 ore, or the ore itself for all
    /// others.</summary>
    public static OreType Matrix(OreType ore) => ore switch
    {
        OreType.Platinum => OreType.Titanium,
        OreType.Iridium => OreType.Tungsten,
        OreType.RareEarth => OreType.Cobalt,
        OreType.SingingQuartz => OreType.SilicaSand,
        OreType.ShiverRock => OreType.WaterIce,
        OreType.EmberSalt => OreType.LithiumSalt,
        _ => ore,
    };

    /// <summary>Display name.</summary>
    public static string Name(OreType ore) => ore switch
    {
        OreType.Iron => "Iron Ore",
        OreType.NickelIron => "Nickel-Iron Ore",
        OreType.Copper => "Copper Ore",
        OreType.WaterIce => "Water Ice",
        OreType.RepairScrap => "Repair Scrap",
        OreType.Bauxite => "Bauxite",
        OreType.SilicaSand => "Silica Sand",
        OreType.CarbonRock => "Carbon Rock",
        OreType.NitrogenIce => "Nitrogen Ice",
        OreType.Sulphur => "Sulphur",
        OreType.PhosphateRock => "Phosphate Rock",
        OreType.Titanium => "Titanium Ore",
        OreType.Cobalt => "Cobalt Ore",
        OreType.Tungsten => "Tungsten Ore",
        OreType.Uranium => "Uranium Ore",
        OreType.LithiumSalt => "Lithium Salt",
        OreType.Platinum => "Platinum Ore",
        OreType.Iridium => "Iridium Ore",
        OreType.RareEarth => "Rare Earth Ore",
        OreType.SingingQuartz => "Singing Quartz",
        OreType.ShiverRock => "Shiver Rock",
        OreType.EmberSalt => "Ember Salt",
        _ => "Ore",
    };

    /// <summary>Reference price of an ore; 0 for an unknown ore.</summary>
    public static double ReferencePrice(OreType ore) => ore switch
    {
        OreType.Iron => 60,
        OreType.NickelIron => 75,
        OreType.Copper => 95,
        OreType.WaterIce => 40,
        OreType.RepairScrap => 110,
        OreType.Bauxite => 55,
        OreType.SilicaSand => 30,
        OreType.CarbonRock => 45,
        OreType.NitrogenIce => 50,
        OreType.Sulphur => 65,
        OreType.PhosphateRock => 70,
        OreType.Titanium => 180,
        OreType.Cobalt => 200,
        OreType.Tungsten => 240,
        OreType.Uranium => 260,
        OreType.LithiumSalt => 140,
        OreType.Platinum => 1300,
        OreType.Iridium => 1400,
        OreType.RareEarth => 900,
        OreType.SingingQuartz => 1100,
        OreType.ShiverRock => 800,
        OreType.EmberSalt => 1000,
        _ => 0d,
    };

    /// <summary>The ore family.</summary>
    public static OreFamily Family(OreType ore) => ore switch
    {
        OreType.Iron or OreType.NickelIron or OreType.Bauxite or OreType.CarbonRock
            or OreType.Titanium or OreType.Tungsten or OreType.Iridium => OreFamily.Structure,
        OreType.Copper or OreType.SilicaSand or OreType.Cobalt or OreType.Platinum
            or OreType.RareEarth or OreType.SingingQuartz => OreFamily.Circuit,
        OreType.Uranium or OreType.LithiumSalt or OreType.EmberSalt => OreFamily.Energy,
        OreType.WaterIce or OreType.NitrogenIce or OreType.Sulphur or OreType.ShiverRock => OreFamily.Volatile,
        OreType.PhosphateRock => OreFamily.Life,
        _ => OreFamily.Scrap,
    };

    /// <summary>Per-ore hardness multiplier: water ice, nitrogen ice and silica sand
    /// ×1.5, all else by tier.</summary>
    public static double Hardness(OreType ore) =>
        ore is OreType.SilicaSand or OreType.WaterIce or OreType.NitrogenIce
            ? 1.5 : (Tier(ore) == 2 ? 0.2 : Tier(ore) == 1 ? 0.45 : 1.0);

    /// <summary>Ice ore.</summary>
    public static bool IsIce(OreType ore) =>
        ore is OreType.WaterIce or OreType.NitrogenIce or OreType.ShiverRock;

}
