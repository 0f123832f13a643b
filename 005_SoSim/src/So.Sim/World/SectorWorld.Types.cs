/*
 * Holds SectorWorld's private nested value types and mutable state holders. The timed records pair
 * an owner id with an Until limit. ScreenState and Field are classes, so updates to their members
 * are seen by every holder of the same instance.
 */
using System.Collections.Generic;
using So.Sim.Mining;

namespace So.Sim.World;

public sealed partial class SectorWorld
{
    private readonly record struct Burn(long Until, double PerTick, uint By);

    private readonly partial record struct RockHitEntry;

    private readonly record struct TetherLine(uint By, long Until, double Top, double Break);

    private readonly record struct Latched(uint By, long Until, double PerTick, double VsArmour, double VsHull);

    private sealed class ScreenState
    {
        public long Until;
        public double Left;
        /// <summary>
        /// Starts as an empty array rather than null, so readers never meet a null before it is
        /// sized.
        /// </summary>
        public long[] ReadyAt = [];
    }

    private sealed class Field
    {
        public AsteroidFieldSpec Spec { get; }
        public SplitMix Rng;
        public List<long> Due { get; }
        public double StartTonnes { get; set; }
        public long CrackedUntil { get; set; }

        public Field(AsteroidFieldSpec spec)
        {
            Spec = spec;
            // Each field's generator is seeded from its spec's seed through
            // BeltRefill.RespawnSeed, not from the seed directly.
            Rng = new SplitMix(BeltRefill.RespawnSeed(spec.Seed));
            Due = new List<long>();
        }
    }
}
