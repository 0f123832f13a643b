namespace So.Sim.Social;

/// <summary>Who a kill's loot comes from.</summary>
public enum LootSource { Pirate }

/// <summary>What a kill's prize roll gave: nothing, a mod item, a high-end item one tier up, or a body mod.</summary>
public enum LootPrize { None, Item, HighEnd, BodyMod }

/// <summary>A kill's loot profile: its source, the system's tier, the gang's combat grade and the risk it rolled at.</summary>
public readonly record struct LootProfile(LootSource Source, int Tier, int Grade, double KRisk);

/// <summary>The chance of each prize on one kill.</summary>
public readonly record struct LootChances(double Item, double HighEnd, double BodyMod);

/// <summary>
/// A kill's prize: the source's base chances scaled by the gang's level and difficulty, each under its cap,
/// rolled once from the kill's own seed.
/// </summary>
public static class LootTable
{
    /// <summary>The chances a profile gives: each base chance times the level and the difficulty, capped.</summary>
    public static LootChances ChancesFor(LootProfile p)
    {
        var scale = PirateLoot.Level(p.Grade) * PirateLoot.Difficulty(p.KRisk);
        return new LootChances(
            Math.Min(PirateLoot.ItemCap, PirateLoot.ItemChance * scale),
            Math.Min(PirateLoot.HighEndCap, PirateLoot.HighEndChance * scale),
            Math.Min(PirateLoot.BodyModCap, PirateLoot.BodyModChance * scale));
    }

    /// <summary>The prize one seed rolls: the chance draw is the seed's first, the rarest prize taken first.</summary>
    public static LootPrize Roll(ulong seed, LootProfile p)
    {
        var c = ChancesFor(p);
        var u = new SplitMix(seed).NextDouble();
        if (u < c.BodyMod) return LootPrize.BodyMod;
        if (u < c.BodyMod + c.HighEnd) return LootPrize.HighEnd;
        return u < c.BodyMod + c.HighEnd + c.Item ? LootPrize.Item : LootPrize.None;
    }
}
