/*
 * Holds belt refill constants, derives a respawn seed from a field's seed, and carries a belt
 * reading whose Share guards zero Cap.
 */
namespace So.Sim.Mining;

public static class BeltRefill
{
    public const double ClearOfShips = 450;

    public const int RetryTicks = 30;

    public static ulong RespawnSeed(ulong fieldSeed) => SplitMix.Mix(fieldSeed, 0x52_45_46_49_4C_4CUL, 0);
}

public readonly record struct BeltReading(uint System, int Belt, double Tonnes, double Cap, long HalfSeconds)
{
    public double Share => Cap > 0 ? Tonnes / Cap : 0;
}
