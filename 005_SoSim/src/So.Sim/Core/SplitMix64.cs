namespace So.Sim.World;

/// <summary>
/// The galaxy generator's seeded stream: the SplitMix64 sequence of
/// <see cref="SplitMix"/>, so one seed always lays out the same galaxy and
/// another seed another one.
/// </summary>
public struct SplitMix64(ulong seed)
{
    private SplitMix _stream = new(seed);

    /// <summary>Next 64-bit value in the stream.</summary>
    public ulong Next() => _stream.Next();

    /// <summary>Uniform double in [0, 1).</summary>
    public double NextDouble() => _stream.NextDouble();
}
