namespace So.Sim.World;

/// <summary>What a stable throat end lets through: hulls up to a mass set by the danger at
/// the end, never past the throat's own limit (<see cref="Throat.MaxHullTonnes"/>), and none
/// whose hull and money come to <see cref="BlockCost"/> or more. What is not passed survives.</summary>
public static class Stability
{
    /// <summary>The worth, in credits, of potential hull and money at which a stable end holds a ship back.</summary>
    public const long BlockCost = 10_000_000L;

    /// <summary>The heaviest hull a stable end passes at its danger tier (0-6), in tonnes: the
    /// throat's whole limit at tier 6, a seventh of it less for each tier below.</summary>
    public static double PassLimit(int tier) => Throat.MaxHullTonnes * (Math.Clamp(tier, 0, 6) + 1) / 7;
}
