using System.Runtime.CompilerServices;

namespace So.Sim;

/// <summary>
/// Deterministic pseudo-random streams for procedural galaxies.
///
/// Any seed — including 0 — yields a well-mixed 64-bit stream, so
/// seed/id relationships produce reproducible components everywhere.
/// Consecutive states are run through the SplitMix64 finalizer.
/// </summary>
public struct SplitMix(ulong seed)
{
    private ulong _state = seed;

    /// <summary>
    /// new SplitMix(State) continues the same stream from this point.
    /// </summary>
    public readonly ulong State => _state;

    /// <summary>Next 64-bit value in the stream.</summary>
    public ulong Next()
    {
        // Wraparound on add and multiply is part of the algorithm, so a checked build must not
        // trap here.
        unchecked
        {
            // The state advances by a fixed odd constant before mixing, so seed 0 still yields
            // well-mixed output.
            ulong z = _state += 0x9E3779B97F4A7C15;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
            return z ^ (z >> 31);
        }
    }

    /// <summary>Uniform double in [0, 1).</summary>
    public double NextDouble() => (Next() >> 11) * (1.0 / (1ul << 53));

    /// <summary>Uniform angle fraction: an integer in [0, 65536).</summary>
    public int NextAngle() => (int)(Next() & 0xFFFF);

    /// <summary>Mix up to three components into a stream seed through the
    /// SplitMix64 finalizer.</summary>
    public static ulong Mix(ulong a, ulong b = 0, ulong c = 0)
    {
        unchecked
        {
            // Changing any constant or offset here changes every seed derived from Mix, and so
            // every generated galaxy.
            ulong z = a * 0x9E3779B97F4A7C15 ^
                      (b + 7146057691288625177UL) * 0xBF58476D1CE4E5B9 ^
                      (c + 10140184033053478359UL) * 0x94D049BB133111EB;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
            return z ^ (z >> 31);
        }
    }
}
